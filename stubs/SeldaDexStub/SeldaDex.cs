// BẢN THAY THẾ API đại lý SeldaDex: đơn hàng, tài khoản, khách, sản phẩm, giá nằm trong tệp dữ liệu.
// Giá trị DCV tính từ CSR (MD5/SHA-256 của CSR, như CA Sectigo); kiểm lại (recheck) thật sự tải tệp HTTP
// hoặc đọc bản ghi DNS trong vùng Cloudflare thay thế; đủ tên thì ký chứng chỉ bằng CA thử nghiệm riêng.
// Là máy tính tiền: số dư trong dữ liệu phát hành là 0 nên trả tiền bị từ chối (thiếu số dư).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SeldaDexStub;

public sealed partial class SeldaDex
{
    private readonly Store store;
    private readonly string httpTo;

    /// <summary>Đơn mẫu trong dữ liệu phát hành chưa có CSR/chứng chỉ: sinh khóa + CSR, đơn đã cấp thì ký luôn (còn init_days ngày).</summary>
    public SeldaDex(Store store, string httpTo)
    {
        this.store = store; this.httpTo = httpTo;
        lock (store.Lock)
        {
            foreach (var o in Orders.OfType<JsonObject>().Where(o => string.IsNullOrEmpty((string?)o["csr"]) && Names(o).Count > 0))
            {
                using var rsa = RSA.Create(2048);
                var req = new CertificateRequest("CN=" + Names(o)[0], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var sb = new SubjectAlternativeNameBuilder();
                foreach (var n in Names(o)) sb.AddDnsName(n);
                req.CertificateExtensions.Add(sb.Build());
                var status = (string?)o["status"];
                BatDauCap(o, req.CreateSigningRequestPem(), (string?)o["dcv_method"] ?? "http", (string?)o["approver_email"] ?? "");
                o["key"] = rsa.ExportPkcs8PrivateKeyPem();
                if (status is "active" or "issued") Cap(o, (int?)o["init_days"]);
                o["order_valid_till"] ??= o["valid_till"]?.DeepClone();
                o.Remove("init_days");
            }
            store.Save();
        }
    }

    private static readonly string[] NoiBo = { "versions", "logs", "validated", "sessions" };
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(10) };

    private static Reply Ok(JsonNode data) => new(200, new JsonObject { ["success"] = 1, ["code"] = "OK", ["message"] = "", ["data"] = data });
    private static Reply Err(string code, string msg, int status = 400) => new(status, new JsonObject { ["success"] = 0, ["code"] = code, ["message"] = msg });
    private static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    private JsonObject Account => store.Section("account");
    private JsonArray Orders => store.List(store.Root, "orders");

    public Reply Handle(string action, Request q)
    {
        lock (store.Lock)
        {
            // Xác thực: API key của tài khoản, hoặc mã PIN của đơn.
            var pins = q["pin"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<JsonObject> thay;
            if (pins.Length > 0)
            {
                thay = Orders.OfType<JsonObject>().Where(o => pins.Contains((string?)o["pin"] ?? "")).ToList();
                if (thay.Count == 0) return Err("INVALID_PIN", "Mã PIN không đúng.", 401);
                if (action is "getAccount" or "createOrder" or "renewOrder" or "payOrder" or "getCustomers")
                    return Err("PIN_DENIED", "Mã PIN chỉ dùng cho đơn đã khai, không dùng cho tài khoản.", 403);
            }
            else
            {
                if (q.Header("API-KEY") != (string?)Account["api_key"] || string.IsNullOrEmpty(q.Header("API-KEY")))
                    return Err("INVALID_API_KEY", "API key không hợp lệ.", 401);
                thay = Orders.OfType<JsonObject>().ToList();
            }

            JsonObject? order = null;
            if (q["order"] != "" && action is not ("getOrders" or "getPrice" or "createOrder" or "getProducts"))
            {
                order = Orders.OfType<JsonObject>().FirstOrDefault(o => (string?)o["order_id"] == q["order"]);
                if (order is null) return Err("ORDER_NOT_FOUND", $"Không tìm thấy đơn {q["order"]}.", 404);
                if (!thay.Contains(order)) return Err("PIN_DENIED", $"Mã PIN không có quyền với đơn {q["order"]}.", 403);
            }
            var r = Action(action, q, order, thay);
            store.Save();
            return r;
        }
    }

    private Reply Action(string action, Request q, JsonObject? o, List<JsonObject> thay)
    {
        Reply CanDon() => Err("MISSING_ORDER", "Thiếu tham số order.");
        switch (action)
        {
            case "getAccount":
                return Ok(new JsonObject
                {
                    ["id"] = Account["id"]?.DeepClone(), ["name"] = Account["name"]?.DeepClone(), ["email"] = Account["email"]?.DeepClone(),
                    ["role"] = Account["role"]?.DeepClone(), ["balance"] = Account["balance"]?.DeepClone(), ["currency"] = "VND",
                    ["group"] = new JsonObject { ["name"] = Account["group"]?.DeepClone() },
                    ["customers"] = new JsonArray(store.List(store.Root, "customers").Select(c => (JsonNode?)JsonValue.Create((int)c!["id"]!)).ToArray()),
                });
            case "getOrders":
            {
                IEnumerable<JsonObject> ds = thay;
                if (q["domain"] != "") ds = ds.Where(x => Names(x).Any(n => n.Contains(q["domain"], StringComparison.OrdinalIgnoreCase)));
                if (q["status"] != "") ds = ds.Where(x => (string?)x["status"] == q["status"]);
                if (q["customer"] != "") ds = ds.Where(x => x["customer"]?.ToString() == q["customer"]);
                if (q["expiring"] != "") ds = ds.Where(x => DaysLeft(x) is int d && d <= int.Parse(q["expiring"]));
                var all = ds.ToList();
                int rows = Math.Clamp(int.TryParse(q["rows"], out var rr) ? rr : 100, 1, 100), page = Math.Max(1, int.TryParse(q["page"], out var pp) ? pp : 1);
                return Ok(new JsonObject
                {
                    ["total"] = all.Count, ["pages"] = Math.Max(1, (all.Count + rows - 1) / rows),
                    ["list"] = new JsonArray(all.Skip((page - 1) * rows).Take(rows).Select(x => (JsonNode?)Wire(x, false)).ToArray()),
                });
            }
            case "getOrderDetails" or "getOrderStatus":
                return o is null ? CanDon() : Ok(Wire(o, true));
            case "getDomainAlternative":
                if (o is null) return CanDon();
                return Ok(new JsonObject { ["domain"] = (string?)o["domain"], ["dcv"] = Dcv(o, (string?)o["csr"] ?? "", (string?)o["dcv_method"] is { Length: > 0 } m ? m : "all") });
            case "getDcvFromCsr":
            {
                var csr = q["csr"];
                var names = CsrNames(csr);
                if (q["domain"] != "" && !names.Contains(q["domain"], StringComparer.OrdinalIgnoreCase)) names.Insert(0, q["domain"]);
                var tam = new JsonObject { ["domain"] = q["domain"], ["san"] = new JsonArray(names.Skip(1).Select(n => (JsonNode?)n).ToArray()), ["unique_code"] = (string?)o?["unique_code"] ?? "" };
                var cach = q["method"] != "" ? q["method"] : (string?)o?["dcv_method"] is { Length: > 0 } mo ? mo : "all";
                return Ok(new JsonObject { ["domain"] = q["domain"], ["dcv"] = Dcv(tam, csr, cach) });
            }
            case "changeValidation":
                if (o is null) return CanDon();
                o["dcv_method"] = q["method"];
                if (q["approver_email"] != "") o["approver_email"] = q["approver_email"];
                Log(o, $"Đổi cách xác thực sang {q["method"]}");
                return Ok(new JsonObject { ["message"] = $"Đã đổi cách xác thực sang {q["method"]}." });
            case "changeValidationMethod":
                if (o is null) return CanDon();
                o["dcv_method"] = q["method"];
                return Ok(new JsonObject { ["changed"] = true, ["message"] = $"{q["san"]}: đổi sang {q["method"]}." });
            case "getCustomers":
                return Ok(new JsonObject { ["customers"] = store.List(store.Root, "customers").DeepClone() });
            case "getSanStatus":
            {
                if (o is null) return CanDon();
                var da = Validated(o);
                var san = Names(o).Select(n => (JsonNode?)new JsonObject
                {
                    ["domain"] = n, ["dcv_method"] = (string?)o["dcv_method"], ["dcv_method_raw"] = (string?)o["dcv_method"],
                    ["status"] = IsIssued(o) || da.Contains(n) ? 2 : 1, ["status_text"] = IsIssued(o) || da.Contains(n) ? "validated" : "pending", ["description"] = "",
                }).ToArray();
                return Ok(new JsonObject
                {
                    ["order_id"] = (string?)o["order_id"], ["domain"] = (string?)o["domain"], ["total"] = san.Length,
                    ["validated"] = san.Count(s => (int)s!["status"]! == 2), ["pending"] = san.Count(s => (int)s!["status"]! != 2), ["san"] = new JsonArray(san),
                });
            }
            case "getCertVersions":
            {
                if (o is null) return CanDon();
                var files = q["files"] == "1";
                var vs = store.List(o, "versions").OfType<JsonObject>().Select(v =>
                {
                    var c = (JsonObject)v.DeepClone();
                    var till = DateTime.Parse((string)v["valid_till"]!);
                    c["days_left"] = (int)Math.Floor((till - DateTime.Now).TotalDays);
                    c["expired"] = till < DateTime.Now;
                    c["current"] = (string?)v["thumbprint"] == Thumb((string?)o["crt"]);
                    if (!files) foreach (var k in new[] { "csr", "key", "crt", "ca" }) c.Remove(k);
                    return (JsonNode?)c;
                }).ToArray();
                return Ok(new JsonObject { ["versions"] = new JsonArray(vs) });
            }
            case "recheckDomain":
                return o is null ? CanDon() : Ok(Recheck(o, q["domain"]));
            case "resendValidation":
                if (o is null) return CanDon();
                // Only a log entry is written and no message goes out, unlike the service this
                // imitates, which sends the validation request again.
                Log(o, $"Gửi lại yêu cầu xác thực cho {q["san"]}");
                return Ok(new JsonObject { ["resent"] = true, ["message"] = $"Đã gửi lại yêu cầu xác thực cho {q["san"]}." });
            case "resendEmail":
                if (o is null) return CanDon();
                if ((string?)o["dcv_method"] != "email") return Ok(new JsonObject { ["resent"] = false, ["error_message"] = "Đơn không xác thực bằng email." });
                // Likewise nothing is mailed here; the entry in the order log is the only effect.
                Log(o, "Gửi lại email xác thực tới " + (string?)o["approver_email"]);
                return Ok(new JsonObject { ["resent"] = true });
            case "reissueOrder":
                return o is null ? CanDon() : Reissue(o, q);
            case "renewOrder":
            {
                if (o is null) return CanDon();
                int years = int.TryParse(q["period"], out var y) ? y : 1;
                var moi = NewOrder((int)(o["product"]?["product"] ?? 0), years, (int)(o["customer"] ?? 0));
                moi["domain"] = (string?)o["domain"]; moi["san"] = o["san"]?.DeepClone(); moi["dcv_method"] = q["dcv_method"];
                moi["renew_of"] = (string?)o["order_id"];
                Log(o, $"Tạo đơn gia hạn {(string?)moi["order_id"]}");
                return Ok(Wire(moi, true));
            }
            case "payOrder":
            {
                if (o is null) return CanDon();
                if ((bool?)o["paid"] == true) return Ok(new JsonObject { ["message"] = "Đơn đã thanh toán." });
                var err = Pay(o);
                return err ?? Ok(new JsonObject { ["message"] = $"Đã thanh toán đơn {(string?)o["order_id"]}." });
            }
            case "getCert":
                if (o is null) return CanDon();
                return IsIssued(o) ? Ok(new JsonObject { ["crt"] = (string?)o["crt"], ["ca"] = (string?)o["ca"] }) : Err("NOT_ISSUED", "Đơn chưa được cấp chứng chỉ.");
            case "getOrderLogs":
            {
                if (o is null) return CanDon();
                int rows = int.TryParse(q["rows"], out var r) ? r : 20;
                return Ok(new JsonObject { ["list"] = new JsonArray(store.List(o, "logs").Reverse().Take(rows).Select(x => x!.DeepClone()).ToArray()) });
            }
            case "getProducts":
                return Ok(new JsonObject { ["list"] = store.List(store.Root, "products").DeepClone() });
            case "getPrice":
            {
                var p = Product(int.TryParse(q["product"], out var pid) ? pid : 0);
                if (p is null) return Err("PRODUCT_NOT_FOUND", "Không có sản phẩm này.");
                long total = Price(p, int.TryParse(q["period"], out var y) ? y : 1, int.TryParse(q["san"], out var s) ? s : 0);
                return Ok(new JsonObject { ["total"] = total, ["formatted"] = total.ToString("N0") + "đ" });
            }
            case "createOrder":
            {
                var p = Product(int.TryParse(q["product"], out var pid) ? pid : 0);
                if (p is null) return Err("PRODUCT_NOT_FOUND", "Không có sản phẩm này.");
                var moi = NewOrder(pid, int.TryParse(q["period"], out var y) ? y : 1, int.TryParse(q["customer"], out var c) ? c : 0,
                    Price(p, int.TryParse(q["period"], out var y2) ? y2 : 1, int.TryParse(q["san"], out var s) ? s : 0));
                return Ok(new JsonObject { ["order_id"] = (string?)moi["order_id"] });
            }
            case "activateOrder":
            {
                if (o is null) return CanDon();
                if ((string?)o["status"] is not ("new" or "incomplete")) return Err("ORDER_ACTIVATED", "Đơn đã được kích hoạt.");
                if ((bool?)o["paid"] != true) return Err("ORDER_NOT_PAID", "Đơn chưa thanh toán (payOrder trước khi kích hoạt).", 402);
                var names = CsrNames(q["csr"]);
                if (names.Count == 0) return Err("INVALID_CSR", "CSR không hợp lệ.");
                o["domain"] = names[0];
                var san = q["san"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Concat(names.Skip(1)).Distinct().Where(n => n != names[0]);
                o["san"] = new JsonArray(san.Select(n => (JsonNode?)n).ToArray());
                BatDauCap(o, q["csr"], q["dcv_method"], q["approver_email"]);
                Log(o, "Kích hoạt đơn");
                return Ok(Wire(o, true));
            }
            case "getDomainEmails":
            {
                if (o is null) return CanDon();
                var d = q["domain"] != "" ? q["domain"] : (string?)o["domain"] ?? "";
                var root = d.StartsWith("*.") ? d[2..] : d;
                return Ok(new JsonObject { ["emails"] = new JsonArray(new[] { "admin", "administrator", "hostmaster", "postmaster", "webmaster" }.Select(m => (JsonNode?)$"{m}@{root}").ToArray()) });
            }
            default:
                return DebugAction(action, q, o) ?? Err("UNKNOWN_ACTION", $"Không có action {action}.", 404);
        }
    }

    // ---- Đơn ----
    internal static List<string> Names(JsonObject o)
    {
        var l = new List<string>();
        if ((string?)o["domain"] is { Length: > 0 } d) l.Add(d);
        foreach (var s in (o["san"] as JsonArray ?? new JsonArray()).Select(x => (string?)x ?? ""))
            if (s.Length > 0 && !l.Contains(s, StringComparer.OrdinalIgnoreCase)) l.Add(s);
        return l;
    }

    private static bool IsIssued(JsonObject o) => (string?)o["status"] is "active" or "issued" && !string.IsNullOrEmpty((string?)o["crt"]);
    private List<string> Validated(JsonObject o) => store.List(o, "validated").Select(x => (string?)x ?? "").ToList();

    private static int? DaysLeft(JsonObject o) =>
        DateTime.TryParse((string?)o["valid_till"], out var t) ? (int)Math.Floor((t - DateTime.Now).TotalDays) : null;

    private JsonObject Wire(JsonObject o, bool detail)
    {
        var c = (JsonObject)o.DeepClone();
        foreach (var k in NoiBo) c.Remove(k);
        if (DaysLeft(o) is int d) c["days_left"] = d;
        c["san_total"] = Names(o).Count;
        if (!detail) { foreach (var k in new[] { "csr", "key", "crt", "ca", "unique_code" }) c.Remove(k); return c; }
        if ((string?)o["status"] is "processing" or "pending" && (string?)o["csr"] is { Length: > 0 } csr)
            c["dcv"] = Dcv(o, csr, (string?)o["dcv_method"] ?? "http");
        return c;
    }

    private JsonObject NewOrder(int product, int years, int customer, long price = 0)
    {
        int so = Orders.OfType<JsonObject>().Select(x => (int)(x["order"] ?? 0)).DefaultIfEmpty(1000).Max() + 1;
        var p = Product(product);
        var o = new JsonObject
        {
            ["order_id"] = "M0" + so, ["order"] = so, ["domain"] = "", ["san"] = new JsonArray(), ["status"] = "new",
            ["order_type"] = "new", ["period"] = years * 12, ["paid"] = false, ["price"] = price == 0 && p != null ? Price(p, years, 0) : price,
            ["customer"] = customer, ["pin"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
            ["product"] = p is null ? null : new JsonObject { ["product"] = product, ["name"] = (string?)p["name"], ["brand"] = (string?)p["brand"], ["type"] = (string?)p["type"], ["validation"] = (string?)p["validation"] },
            ["order_valid_till"] = DateTime.Now.AddYears(years).ToString("yyyy-MM-dd HH:mm:ss"), ["date_modify"] = Now,
        };
        Orders.Add(o);
        return o;
    }

    private JsonObject? Product(int id) => store.List(store.Root, "products").OfType<JsonObject>().FirstOrDefault(p => (int)(p["product"] ?? 0) == id);

    private static long Price(JsonObject p, int years, int san)
    {
        var per = (p["prices"]?["periods"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(x => (int)x["period"]! == years);
        return (long)(per?["price"] ?? 0L) + san * (long)(p["prices"]?["san"] ?? 0L);
    }

    private Reply? Pay(JsonObject o)
    {
        long bal = (long)(Account["balance"] ?? 0L), price = (long)(o["price"] ?? 0L);
        if (bal < price) return Err("INSUFFICIENT_BALANCE", $"Số dư không đủ: cần {price:N0}đ, còn {bal:N0}đ.", 402);
        Account["balance"] = bal - price;
        o["paid"] = true;
        Log(o, $"Thanh toán {price:N0}đ từ số dư");
        return null;
    }

    private void Log(JsonObject o, string content) => store.List(o, "logs").Add(new JsonObject { ["date"] = Now, ["content"] = content, ["note"] = "" });

    private void BatDauCap(JsonObject o, string csr, string method, string approver)
    {
        o["csr"] = csr;
        o["dcv_method"] = method is "" ? "http" : method;
        if (approver != "") o["approver_email"] = approver;
        o["status"] = "processing";
        o["unique_code"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
        o["validated"] = new JsonArray();
        o["date_modify"] = Now;
    }

    private Reply Reissue(JsonObject o, Request q)
    {
        if ((string?)o["status"] is not ("active" or "issued")) return Err("ORDER_NOT_ACTIVE", "Chỉ cấp lại được đơn đã cấp.");
        string csr = q["csr"];
        if (q["generate_csr"] == "1")
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=" + (string?)o["domain"], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var sb = new SubjectAlternativeNameBuilder();
            foreach (var n in Names(o)) sb.AddDnsName(n);
            req.CertificateExtensions.Add(sb.Build());
            csr = req.CreateSigningRequestPem();
            o["key"] = rsa.ExportPkcs8PrivateKeyPem();
        }
        else o["key"] = "";
        if (CsrNames(csr).Count == 0) return Err("INVALID_CSR", "CSR không hợp lệ.");
        if (q["san"] != "") o["san"] = new JsonArray(q["san"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(n => n != (string?)o["domain"]).Select(n => (JsonNode?)n).ToArray());
        BatDauCap(o, csr, q["dcv_method"], q["approver_email"]);
        o["reissue_pending"] = true;
        o["reissue_since"] = Now;
        Log(o, "Yêu cầu cấp lại (" + o["dcv_method"] + ")");
        return Ok(Wire(o, true));
    }

    // ---- DCV ----
    private static byte[] CsrDer(string pem) => Convert.FromBase64String(string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----"))));

    private static List<string> CsrNames(string pem)
    {
        try
        {
            var req = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            var l = new List<string>();
            var cn = req.SubjectName.Name.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("CN="))?[3..];
            if (!string.IsNullOrEmpty(cn)) l.Add(cn);
            foreach (var e in req.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>())
                foreach (var n in e.EnumerateDnsNames()) if (!l.Contains(n, StringComparer.OrdinalIgnoreCase)) l.Add(n);
            return l;
        }
        catch { return new List<string>(); }
    }

    /// <summary>Giá trị DCV kiểu băm CSR: tệp &lt;MD5&gt;.txt chứa SHA-256, "sectigo.com", mã duy nhất; CNAME _&lt;md5&gt; → &lt;sha256 chia đôi&gt;.[mã].sectigo.com.</summary>
    internal static JsonArray Dcv(JsonObject o, string csr, string method)
    {
        var der = CsrDer(csr);
        var md5 = Convert.ToHexString(MD5.HashData(der));
        var sha = Convert.ToHexString(SHA256.HashData(der));
        var unique = (string?)o["unique_code"] ?? "";
        var arr = new JsonArray();
        foreach (var n in Names(o))
        {
            var root = n.StartsWith("*.") ? n[2..] : n;
            if (method is "http" or "https" or "all" && !n.StartsWith("*."))
            {
                var scheme = method == "https" ? "https" : "http";
                arr.Add(new JsonObject
                {
                    ["domain"] = n, ["method"] = scheme, ["filename"] = md5 + ".txt",
                    ["content"] = sha + "\nsectigo.com" + (unique != "" ? "\n" + unique : ""),
                    ["link"] = $"{scheme}://{root}/.well-known/pki-validation/{md5}.txt",
                });
            }
            if (method is "dns" or "cname" or "all")
                arr.Add(new JsonObject
                {
                    ["domain"] = n, ["method"] = "dns", ["type"] = "CNAME", ["name"] = $"_{md5.ToLowerInvariant()}.{root}",
                    ["value"] = $"{sha[..32]}.{sha[32..]}".ToLowerInvariant() + (unique != "" ? "." + unique : "") + ".sectigo.com",
                });
        }
        return arr;
    }

    private JsonObject Recheck(JsonObject o, string chiTen)
    {
        if ((string?)o["status"] is not ("processing" or "pending")) return new JsonObject { ["rechecked"] = false, ["message"] = "Đơn không chờ xác thực." };
        var da = store.List(o, "validated");
        var method = (string?)o["dcv_method"] ?? "http";
        var ketQua = new List<string>();
        foreach (var ch in Dcv(o, (string)o["csr"]!, method).OfType<JsonObject>())
        {
            var n = (string)ch["domain"]!;
            if (chiTen != "" && !string.Equals(n, chiTen, StringComparison.OrdinalIgnoreCase)) continue;
            if (da.Any(x => (string?)x == n)) continue;
            // DNS validation reads the CNAME straight from the stored Cloudflare zones instead of
            // querying public DNS, so a record created with any other DNS provider is never found.
            var (ok, why) = (string?)ch["method"] == "dns" ? Cloudflare.CoBanGhi(store, (string)ch["name"]!, "CNAME", (string)ch["value"]!) : KiemHttp(ch);
            if (ok) da.Add(n);
            ketQua.Add($"{n}: {(ok ? "đạt" : "chưa đạt — " + why)}");
        }
        // With the email method Dcv yields no challenges and nothing records an approval, so
        // recheckDomain never issues such an order in this stub, whereas a real CA completes
        // validation once the approver confirms.
        if (method == "email") ketQua.Add("Chờ người nhận email duyệt.");
        Log(o, "Kiểm tra lại: " + string.Join("; ", ketQua));
        if (method != "email" && Names(o).All(n => da.Any(x => (string?)x == n))) Cap(o);
        return new JsonObject { ["rechecked"] = true, ["message"] = string.Join("; ", ketQua) + (IsIssued(o) ? ". Đã cấp chứng chỉ." : "") };
    }

    private (bool, string) KiemHttp(JsonObject ch)
    {
        try
        {
            var link = (string)ch["link"]!;
            var u = new Uri(link);
            // When httpTo is set, the file is fetched from that host with the domain kept in the
            // Host header, rather than from the address the domain resolves to as a real CA would.
            var req = new HttpRequestMessage(HttpMethod.Get, httpTo != "" ? $"http://{httpTo}{u.PathAndQuery}" : link);
            req.Headers.Host = u.Host;
            using var resp = _http.Send(req);
            var body = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd().Trim();
            if (!resp.IsSuccessStatusCode) return (false, $"HTTP {(int)resp.StatusCode}");
            var want = ((string)ch["content"]!).Trim();
            return body == want || body.Split('\n')[0].Trim() == want.Split('\n')[0] ? (true, "") : (false, "nội dung tệp không khớp");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Ký chứng chỉ cho CSR của đơn bằng CA trung gian thử nghiệm, thêm bản cấp.</summary>
    private void Cap(JsonObject o, int? conNgay = null)
    {
        var (root, inter) = TestCa.Load(store);
        var req = CertificateRequest.LoadSigningRequestPem((string)o["csr"]!, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        var leafReq = new CertificateRequest(req.SubjectName, req.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var sb = new SubjectAlternativeNameBuilder();
        foreach (var n in Names(o)) sb.AddDnsName(n);
        leafReq.CertificateExtensions.Add(sb.Build());
        leafReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        leafReq.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var from = DateTime.Now.AddMinutes(-5);
        var till = conNgay is int n0 ? DateTime.Now.AddDays(n0) : DateTime.TryParse((string?)o["order_valid_till"], out var ovt) && ovt > from.AddDays(1) ? (ovt < from.AddDays(395) ? ovt : from.AddDays(395)) : from.AddYears(1);
        using var leaf = leafReq.Create(inter, from, till, RandomNumberGenerator.GetBytes(12));
        var crt = leaf.ExportCertificatePem() + "\n";
        o["crt"] = crt;
        o["ca"] = inter.ExportCertificatePem() + "\n" + root.ExportCertificatePem() + "\n";
        o["status"] = "active";
        o["valid_from"] = from.ToString("yyyy-MM-dd HH:mm:ss");
        o["valid_till"] = till.ToString("yyyy-MM-dd HH:mm:ss");
        o["first_valid_from"] ??= o["valid_from"]!.DeepClone();
        o["ca_order_id"] = "CA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        o["reissue_pending"] = false;
        o["reissue_since"] = null;
        o["date_modify"] = Now;
        var vs = store.List(o, "versions");
        vs.Add(new JsonObject
        {
            ["version"] = vs.Count + 1, ["serial"] = leaf.SerialNumber, ["thumbprint"] = leaf.Thumbprint, ["common_name"] = (string?)o["domain"],
            ["san"] = new JsonArray(Names(o).Select(n => (JsonNode?)n).ToArray()), ["issuer"] = inter.Subject,
            ["valid_from"] = o["valid_from"]!.DeepClone(), ["valid_till"] = o["valid_till"]!.DeepClone(), ["status"] = "active",
            ["ca_order_id"] = o["ca_order_id"]!.DeepClone(), ["issued"] = true, ["csr"] = (string?)o["csr"], ["key"] = (string?)o["key"] ?? "", ["crt"] = crt, ["ca"] = (string?)o["ca"],
        });
        Log(o, "Đã cấp chứng chỉ " + leaf.Thumbprint);
    }

    private static string Thumb(string? pem)
    {
        try { return string.IsNullOrEmpty(pem) ? "" : X509Certificate2.CreateFromPem(pem).Thumbprint; } catch { return ""; }
    }
}

/// <summary>CA thử nghiệm của bản thay thế: gốc + trung gian, sinh lần đầu và giữ trong tệp dữ liệu.</summary>
public static class TestCa
{
    public static (X509Certificate2 Root, X509Certificate2 Inter) Load(Store store)
    {
        var ca = store.Section("ca");
        if ((string?)ca["inter_crt"] is not { Length: > 0 })
        {
            using var rk = RSA.Create(2048);
            var rr = new CertificateRequest("CN=SeldaDex Stub Root CA, O=SeldaDex Stub", rk, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            rr.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            rr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            rr.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rr.PublicKey, false));
            using var root = rr.CreateSelfSigned(DateTime.Now.AddDays(-1), DateTime.Now.AddYears(20));
            using var ik = RSA.Create(2048);
            var ir = new CertificateRequest("CN=SeldaDex Stub Issuing CA, O=SeldaDex Stub", ik, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            ir.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            ir.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            ir.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(ir.PublicKey, false));
            using var inter = ir.Create(root, DateTime.Now.AddDays(-1), DateTime.Now.AddYears(10), RandomNumberGenerator.GetBytes(12));
            ca["root_crt"] = root.ExportCertificatePem(); ca["root_key"] = rk.ExportPkcs8PrivateKeyPem();
            ca["inter_crt"] = inter.ExportCertificatePem(); ca["inter_key"] = ik.ExportPkcs8PrivateKeyPem();
            store.Save();
        }
        return (X509Certificate2.CreateFromPem((string)ca["root_crt"]!, (string)ca["root_key"]!),
                X509Certificate2.CreateFromPem((string)ca["inter_crt"]!, (string)ca["inter_key"]!));
    }
}
