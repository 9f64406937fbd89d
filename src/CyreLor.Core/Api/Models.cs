using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreLor.Core.Api;

/// <summary>Tóm tắt đơn hàng từ getOrders.</summary>
public sealed class OrderSummary
{
    public int Order { get; init; }
    public string OrderId { get; init; } = "";
    public string Domain { get; init; } = "";
    public List<string> San { get; init; } = new();
    public string Status { get; init; } = "";
    public string OrderType { get; init; } = "";
    public int PeriodMonths { get; init; }
    public bool Paid { get; init; }
    public string Pin { get; init; } = "";
    public long Price { get; init; }
    public DateTime? ValidFrom { get; init; }
    public DateTime? ValidTill { get; init; }
    public int? DaysLeft { get; init; }
    public int Customer { get; init; }
    public ProductInfo? Product { get; init; }
    public int SanTotal { get; init; }
    public DateTime? OrderValidTill { get; init; }
    public DateTime? FirstValidFrom { get; init; }
    public bool ReissuePending { get; init; }
    public DateTime? DateModify { get; init; }
    /// <summary>Đơn đang dùng được (đã cấp).</summary>
    public bool IsActive => string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exact, case-sensitive match, unlike IsActive.
    /// </summary>
    public bool IsPending => Status is "new" or "processing" or "pending" or "incomplete";
}

/// <summary>Challenge xác thực tên miền (DCV).</summary>
public sealed class DcvChallenge
{
    public string Domain { get; set; } = "";
    public string Method { get; set; } = ""; // http | https | dns

    // HTTP
    public string FileName { get; set; } = "";
    public string FileContent { get; set; } = "";
    public string Link { get; set; } = "";

    // DNS
    public string DnsRecord { get; set; } = "";
    public string DnsName { get; set; } = "";
    public string DnsValue { get; set; } = "";
    public string DnsType { get; set; } = "CNAME";

    public string Status { get; set; } = "";

    public bool HasHttp => !string.IsNullOrWhiteSpace(FileName) && !string.IsNullOrWhiteSpace(FileContent);
    /// <summary>
    /// Either a name+value pair or a raw record is enough.
    /// </summary>
    public bool HasDns => (!string.IsNullOrWhiteSpace(DnsName) && !string.IsNullOrWhiteSpace(DnsValue)) ||
                          !string.IsNullOrWhiteSpace(DnsRecord);
}

/// <summary>Khách hàng trong tài khoản mua.</summary>
public sealed class CustomerInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Company { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public bool IsMe { get; init; }
    /// <summary>Nhãn hiển thị trong ô chọn khách hàng.</summary>
    public string Label => IsMe ? $"{Name} (của tôi)" :
        string.IsNullOrWhiteSpace(Company) ? Name : $"{Name} — {Company}";
}

/// <summary>Trạng thái xác thực của một SAN/CN trong đơn (đã tổng hợp).</summary>
public sealed class SanStatus
{
    public string Domain { get; init; } = "";
    /// <summary>Dạng SCM: http | https | http-cname | https-cname | file.</summary>
    public string DcvMethod { get; init; } = "";
    /// <summary>Giá trị gốc API trả (VD "https_cname", "file", '-').</summary>
    public string DcvMethodRaw { get; init; } = "";
    /// <summary>Mã trạng thái API: 0 chờ chọn, 1 chờ xử lý, 2 đã validate.</summary>
    public int Status { get; init; }
    public string StatusText { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Only API status 2 counts as validated.
    /// </summary>
    public bool Validated => Status == 2;
    public bool Failed => Description.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
                          Description.Contains("reject", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Precedence: validated, then failed, then status 0. A description containing "fail" does not
    /// override status 2.
    /// </summary>
    public string TrangThai => Validated ? "Đã xác thực" :
        Failed ? "Xác thực lỗi" :
        Status == 0 ? "Chưa chọn cách xác thực" : "Đang chờ xác thực";
}

/// <summary>Kết quả xác thực đơn gộp tất cả SAN/CN.</summary>
public sealed class SanStatusList
{
    public string OrderId { get; init; } = "";
    public string Domain { get; init; } = "";
    public List<SanStatus> San { get; init; } = new();
    public int Total { get; init; }
    public int Validated { get; init; }
    public int Pending { get; init; }
}

/// <summary>Phiên bản chứng chỉ của đơn (bản cấp + các bản gia hạn).</summary>
public sealed class CertVersion
{
    /// <summary>False khi cả đơn chưa được CA cấp (không có bản CŨ để tải).</summary>
    public bool Issued { get; init; } = true;
    public int Version { get; init; }
    /// <summary>Số SN — dùng làm tên file.</summary>
    public string Serial { get; init; } = "";
    public string Thumbprint { get; init; } = "";
    public string Csr { get; init; } = "";
    public string Key { get; init; } = "";
    public string CommonName { get; init; } = "";
    public List<string> San { get; init; } = new();
    public string Issuer { get; init; } = "";
    public DateTime? ValidFrom { get; init; }
    public DateTime? ValidTill { get; init; }
    public int DaysLeft { get; init; }
    /// <summary>Gốc chuỗi đã parse trong certificate/list — khớp bản gia hạn qua ca_order_id.</summary>
    public string Crt { get; init; } = "";
    public string Ca { get; init; } = "";
    public string Status { get; init; } = "";
    public string CaOrderId { get; init; } = "";
    public bool Expired { get; init; }
    /// <summary>Bản chứng chỉ đang dùng của đơn.</summary>
    public bool Current { get; init; }

    /// <summary>
    /// Precedence: not issued, then expired, then current, then the raw Status. Unknown statuses
    /// are shown as they are.
    /// </summary>
    public string StatusText => !Issued ? "Đang cấp…" : Expired ? "Đã hết hạn" : Current ? "Đang dùng" : Status switch
    {
        "active" => "Còn hiệu lực",
        "revoked" => "Đã thu hồi",
        _ => Status
    };
}

/// <summary>Chi tiết một đơn.</summary>
public sealed class OrderDetail
{
    public int Order { get; init; }
    public string OrderId { get; init; } = "";
    public string Domain { get; init; } = "";
    public List<string> San { get; init; } = new();
    public string Status { get; init; } = "";
    public string StatusDescription { get; init; } = "";
    public string Pin { get; init; } = "";
    public ProductInfo? Product { get; init; }
    public int Customer { get; init; }
    public DateTime? ValidFrom { get; init; }
    public DateTime? ValidTill { get; init; }
    public DateTime? FirstValidFrom { get; init; }
    public DateTime? OrderValidTill { get; init; }
    public int PeriodMonths { get; init; }
    public bool Locked { get; init; }
    public string DcvMethod { get; init; } = "";
    public string ApproverEmail { get; init; } = "";
    public List<DcvChallenge> Dcv { get; init; } = new();
    public bool ReissuePending { get; init; }
    public DateTime? ReissueSince { get; init; }
    /// <summary>Các ngày cấp lại do nhà cung cấp ấn định (next_reissue_dates) — để hẹn giờ.</summary>
    public List<DateTime> NextReissueDates { get; init; } = new();
    public string Csr { get; init; } = "";
    public string Key { get; init; } = "";
    public string Crt { get; init; } = "";
    public string Ca { get; init; } = "";
    public string CaOrderId { get; init; } = "";
    public string UniqueCode { get; init; } = "";
    /// <summary>Tất cả tên (CN + SAN) đã khử trùng.</summary>
    public IEnumerable<string> AllDomains
    {
        get
        {
            // Domain comes first. Blank SAN entries and any SAN equal to Domain (ignoring case)
            // are skipped.
            if (!string.IsNullOrWhiteSpace(Domain)) yield return Domain;
            foreach (var d in San)
                if (!string.IsNullOrWhiteSpace(d) && !string.Equals(d, Domain, StringComparison.OrdinalIgnoreCase))
                    yield return d;
        }
    }
    /// <summary>
    /// Kept out of serialization; holds the JSON this detail was read from.
    /// </summary>
    [JsonIgnore] public JsonElement Raw { get; init; }
}

public sealed class CertFiles { public string Crt { get; init; } = ""; public string Ca { get; init; } = ""; public string Key { get; init; } = ""; }

/// <summary>Trích challenge DCV từ JSON chứng chỉ cấp.</summary>
public static class DcvParser
{
    /// <summary>
    /// Challenges without HTTP, DNS or link data are dropped. The rest are grouped by domain and
    /// method, ignoring case, and the one with the highest Diem wins. On a tie the first found
    /// wins, because OrderByDescending keeps input order.
    /// </summary>
    public static List<DcvChallenge> Parse(JsonElement root, string mainDomain)
    {
        var ra = new List<DcvChallenge>();
        // dcv có thể ở root.dcv hoặc root
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dcv", out var dcv))
            Walk(dcv, mainDomain, ra);
        else
            Walk(root, mainDomain, ra);

        // Khử trùng: nếu có cả challenge theo file lẫn theo link cho cùng domain, giữ bản có file
        return ra
            .Where(c => c.HasHttp || c.HasDns || !string.IsNullOrWhiteSpace(c.Link))
            .GroupBy(c => (Domain: c.Domain.ToLowerInvariant(), Method: c.Method.ToLowerInvariant()))
            .Select(g => g.OrderByDescending(Diem).First())
            .ToList();
    }

    /// <summary>Chấm điểm mức đầy đủ challenge: fqdn ghép xong + giá trị cần đổi.</summary>
    private static int Diem(DcvChallenge c)
    {
        // For example, a DNS challenge with a dotted name and a value scores 4 + 3 = 7. An HTTP
        // one with file, content and link scores 2 + 2 + 1 = 5.
        int d = 0;
        // DNS: có tên fqdn đầy đủ (vừa từ name kia vừa ghép từ domain) + giá trị → dễ chép
        if (!string.IsNullOrWhiteSpace(c.DnsName) && c.DnsName.Contains('.')) d += 4;
        if (!string.IsNullOrWhiteSpace(c.DnsValue)) d += 3;
        // HTTP: có tên file + giá trị
        if (!string.IsNullOrWhiteSpace(c.FileName)) d += 2;
        if (!string.IsNullOrWhiteSpace(c.FileContent)) d += 2;
        if (!string.IsNullOrWhiteSpace(c.Link)) d += 1;
        return d;
    }

    private static void Walk(JsonElement el, string domain, List<DcvChallenge> ra, int depth = 0)
    {
        // Depth starts at 0, so at most five nested levels are read.
        if (depth > 4) return;
        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray()) Walk(item, domain, ra, depth + 1);
            return;
        }
        if (el.ValueKind != JsonValueKind.Object) return;

        // Nếu chính object này là challenge
        var direct = ReadChallenge(el, domain);
        // The object's children are still walked, so the same challenge can be added twice. Parse
        // removes the duplicates.
        if (direct != null) ra.Add(direct);

        foreach (var p in el.EnumerateObject())
        {
            // Scalar properties are skipped here; ReadChallenge has already read them.
            if (p.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)) continue;
            var key = p.Name.ToLowerInvariant();
            // Key là tên phương thức xác thực
            if (key is "http" or "https" or "dns" or "dnsext" or "cname")
            {
                // Method is set from the key, overriding any method read from the body.
                var c = ReadChallenge(p.Value, domain) ?? new DcvChallenge { Domain = domain };
                c.Method = key;
                if (c.HasHttp || !string.IsNullOrWhiteSpace(c.Link)) ra.Add(c);
                else if (key is "dns" or "dnsext" or "cname")
                {
                    // "dnsext" and "cname" keys are stored as method "dns", and only kept if they
                    // carry DNS data.
                    var d = ReadChallenge(p.Value, domain) ?? new DcvChallenge { Domain = domain };
                    d.Method = "dns";
                    if (d.HasDns) ra.Add(d);
                }
                continue;
            }
            // Key là tên miền con → đi sâu, đổi domain nếu trông giống tên miền
            var childDomain = p.Name.Contains('.') ? p.Name : domain;
            Walk(p.Value, childDomain, ra, depth + 1);
        }
    }

    private static DcvChallenge? ReadChallenge(JsonElement el, string domain)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        // Domain falls back to the parent's domain only when none of cdomain, domain, cn or fqdn
        // has a value.
        var c = new DcvChallenge
        {
            // Tên miền của challenge: trong challenge là CDOMAIN (tên thật domain phải
            // xác thực); 'domain' ở mức cha thường chỉ là tên lưới/nhãn
            Domain = First(el, "cdomain", "domain", "cn", "fqdn") is { Length: > 0 } d ? d : domain,
            Method = First(el, "method", "type_dcv", "dcv_method"),
            FileName = First(el, "filename", "file_name", "file", "name_file"),
            FileContent = First(el, "content", "file_content", "value_file", "token"),
            Link = First(el, "link", "url", "http", "https"),
            DnsRecord = First(el, "record", "dns_record"),
            DnsName = First(el, "name", "host", "dns_name"),
            DnsValue = First(el, "value", "target", "point_to", "dns_value"),
            Status = First(el, "status", "state")
        };
        // Only CNAME or TXT replace the default CNAME. Any other type is ignored.
        var typeRaw = First(el, "type");
        if (!string.IsNullOrWhiteSpace(typeRaw) &&
            (typeRaw.Equals("CNAME", StringComparison.OrdinalIgnoreCase) ||
             typeRaw.Equals("TXT", StringComparison.OrdinalIgnoreCase)))
            c.DnsType = typeRaw.ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(c.DnsName) && !string.IsNullOrWhiteSpace(c.DnsRecord))
        {
            var parts = c.DnsRecord.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // For example, "a.example. CNAME b.example." becomes name "a.example", type "CNAME",
            // value "b.example". With fewer than three parts, the record is left unparsed.
            if (parts.Length >= 3)
            {
                c.DnsName = parts[0].TrimEnd('.');
                c.DnsType = parts[1].ToUpperInvariant();
                c.DnsValue = parts[2].TrimEnd('.');
            }
        }

        // Trimmed before the dot check below, so a trailing dot alone never counts as a full name.
        c.DnsName = c.DnsName.TrimEnd('.');   // API hay trả dạng FQDN có dấu chấm cuối
        c.DnsValue = c.DnsValue.TrimEnd('.');
        // API trả "name" dạng rút gọn (không có tên miền): ghép domain gốc cho ĐÚNG tên
        //   VD domain demo.example + name ECDSADemo → ECDSADemo.demo.example
        if (!string.IsNullOrWhiteSpace(c.DnsName) && !c.DnsName.Contains('.'))
        {
            // A wildcard's "*." is dropped first. For example, "*.shop.example" with name "abc"
            // gives "abc.shop.example". A base without a dot is not appended.
            var baseD = c.Domain.StartsWith("*.") ? c.Domain[2..] : c.Domain;
            if (!string.IsNullOrWhiteSpace(baseD) && baseD.Contains('.'))
                c.DnsName = c.DnsName + "." + baseD;
        }
        // API không trả 'record' dạng đầy đủ → dựng từ name/type/value
        // (PHẢI ngay sau khi ghép fqdn, nếu không record dùng cho hiển thị là nửa vời)
        if (c.HasDns && (string.IsNullOrWhiteSpace(c.DnsRecord) || !c.DnsRecord.Contains(' ')))
            c.DnsRecord = $"{c.DnsName} {c.DnsType} {c.DnsValue}";
        // Tên file có thể không có trường riêng → tách từ link (…/abc123.txt)
        if (string.IsNullOrWhiteSpace(c.FileName) && !string.IsNullOrWhiteSpace(c.Link) && c.Link.Contains('/'))
        {
            // The trailing slash is removed first, so ".../abc123.txt/" still gives "abc123.txt".
            // A link ending in a bare "/" yields no name.
            var u = c.Link.TrimEnd('/');
            var i = u.LastIndexOf('/');
            if (i >= 0 && i < u.Length - 1) c.FileName = u[(i + 1)..];
        }
        // Không có 'method' → suy từ dữ liệu
        if (string.IsNullOrWhiteSpace(c.Method))
        {
            if (c.HasDns) c.Method = "dns";
            else if (c.HasHttp || !string.IsNullOrWhiteSpace(c.Link))
                c.Method = c.Link.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
        }

        // Returns null when there is no HTTP, DNS or link data.
        if (!c.HasHttp && !c.HasDns && string.IsNullOrWhiteSpace(c.Link)) return null;
        return c;
    }

    /// <summary>
    /// Names are tried in the order given, ignoring case. A blank string moves on to the next name,
    /// a number is returned as its JSON text, and other kinds are ignored. Returns "" when nothing
    /// matches.
    /// </summary>
    private static string First(JsonElement el, params string[] names)
    {
        foreach (var n in names)
            foreach (var p in el.EnumerateObject())
                if (string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Value.ValueKind == JsonValueKind.String)
                    {
                        var s = p.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                    }
                    else if (p.Value.ValueKind == JsonValueKind.Number)
                        return p.Value.ToString();
                }
        return "";
    }
}
