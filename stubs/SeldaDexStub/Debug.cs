// BẢN THAY THẾ phần phiên hỗ trợ (debug) của API SeldaDex: mở phiên (mỗi cửa sổ một token, xếp hàng khi có phiên
// khác đang mở), lưu tin nhắn kèm dữ liệu, nhật ký phiên, quyền tự sửa có hạn, kết quả thao tác, đóng phiên.
// Nhân viên hỗ trợ (người chạy thử/test) trả lời và đề xuất thao tác qua /_debug/{đơn}/reply|suggest,
// đọc tin và kết quả qua /_debug/{đơn}/messages|results. "Kiểm từ bên ngoài" thật sự kết nối TLS tới tên miền.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace SeldaDexStub;

public sealed partial class SeldaDex
{
    private static string NowIso => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    private JsonObject? PhienCua(JsonObject o) => o["sessions"] as JsonObject;

    private JsonObject PhienRa(JsonObject s)
    {
        var moTruoc = Orders.OfType<JsonObject>().Select(PhienCua)
            .Count(p => p != null && p != s && (string?)p["status"] == "open" && string.CompareOrdinal((string?)p["opened_at"], (string?)s["opened_at"]) < 0);
        var q = moTruoc == 0 ? new JsonObject { ["ok"] = true, ["your_turn"] = true } : new JsonObject { ["position"] = moTruoc, ["eta_minutes"] = moTruoc * 10 };
        var r = new JsonObject { ["status"] = (string?)s["status"], ["queue"] = q, ["staff_takeover"] = false };
        if ((string?)s["apply_until"] is { } au && DateTime.Parse(au) > DateTime.Now) r["apply_until"] = au;
        return r;
    }

    private long ThemMuc(JsonObject s, string from, string type, string text, JsonNode? data = null)
    {
        var items = store.List(s, "items");
        long id = items.Count + 1;
        var it = new JsonObject { ["id"] = id, ["from"] = from, ["type"] = type, ["text"] = text, ["time"] = NowIso };
        if (data != null) it["data"] = data;
        items.Add(it);
        return id;
    }

    private Reply? DebugAction(string action, Request q, JsonObject? o)
    {
        if (!action.StartsWith("debug")) return null;
        if (o is null) return Err("MISSING_ORDER", "Thiếu tham số order.");
        var s = PhienCua(o);
        if (action == "debugOpen")
        {
            if (s != null && (string?)s["status"] == "closed") return Err("DEBUG_USED", "Đơn này đã dùng phiên hỗ trợ miễn phí.");
            if (s == null) o["sessions"] = s = new JsonObject { ["status"] = "open", ["opened_at"] = DateTime.Now.ToString("O") };
            s["token"] = Guid.NewGuid().ToString("N");   // cửa sổ mới giữ phiên, cửa sổ cũ nhận DEBUG_TOKEN
            Log(o, "Mở phiên hỗ trợ");
            return Ok(new JsonObject { ["token"] = (string?)s["token"], ["session"] = PhienRa(s) });
        }
        if (s == null) return Err("DEBUG_NOT_OPEN", "Chưa mở phiên hỗ trợ.");
        if (q["token"] != (string?)s["token"]) return Err("DEBUG_TOKEN", "Phiên đã được mở ở cửa sổ khác.");
        if ((string?)s["status"] == "closed" && action != "debugLog") return Err("DEBUG_CLOSED", "Phiên hỗ trợ đã kết thúc.");
        switch (action)
        {
            case "debugChat":
            {
                if (PhienRa(s)["queue"]!["ok"] is null) return Err("DEBUG_QUEUED", $"Chưa tới lượt: vị trí {PhienRa(s)["queue"]!["position"]}.");
                var data = q["data"] != "" ? JsonNode.Parse(q["data"]) : null;
                ThemMuc(s, "khach", "chat", q["text"], data);
                var r = new JsonObject { ["session"] = PhienRa(s), ["note"] = "Đã chuyển cho nhân viên SeldaDex; trả lời sẽ hiện trong khung trao đổi." };
                if (q["check_outside"] == "1")
                {
                    var ngoai = KiemNgoai((string?)o["domain"] ?? "");
                    ThemMuc(s, "nhanvien", "sukien", "Kiểm từ bên ngoài: " + ngoai.ToJsonString());
                }
                var deXuat = store.List(s, "actions").OfType<JsonObject>().Where(a => (bool?)a["delivered"] != true).ToList();
                if (deXuat.Count > 0)
                {
                    foreach (var a in deXuat) a["delivered"] = true;
                    r["actions"] = new JsonArray(deXuat.Select(a => { var c = (JsonObject)a.DeepClone(); c.Remove("delivered"); return (JsonNode?)c; }).ToArray());
                }
                return Ok(r);
            }
            case "debugLog":
            {
                long sau = long.TryParse(q["after"], out var x) ? x : 0;
                return Ok(new JsonObject
                {
                    ["session"] = PhienRa(s),
                    ["items"] = new JsonArray(store.List(s, "items").OfType<JsonObject>().Where(i => (long)i["id"]! > sau)
                        .Select(i => { var c = (JsonObject)i.DeepClone(); c.Remove("data"); return (JsonNode?)c; }).ToArray()),
                });
            }
            case "debugPermit":
            {
                int phut = int.TryParse(q["minutes"], out var m) ? m : 0;
                s["apply_until"] = phut > 0 ? DateTime.Now.AddMinutes(phut).ToString("yyyy-MM-dd HH:mm:ss") : null;
                ThemMuc(s, "khach", "sukien", phut > 0 ? $"Cho phép nhân viên tự sửa trong {phut} phút" : "Thu hồi quyền tự sửa");
                return Ok(new JsonObject { ["session"] = PhienRa(s) });
            }
            case "debugClose":
                s["status"] = "closed";
                s["apply_until"] = null;
                ThemMuc(s, "nhanvien", "sukien", "Phiên hỗ trợ đã kết thúc.");
                Log(o, "Đóng phiên hỗ trợ");
                return Ok(new JsonObject { ["session"] = PhienRa(s) });
            case "debugCheckOutside":
                return Ok(KiemNgoai(q["domain"]));
            case "debugResult":
            {
                var kq = new JsonObject { ["id"] = long.TryParse(q["id"], out var id) ? id : 0, ["ok"] = q["ok"] == "1", ["result"] = q["result"], ["rejected"] = q["rejected"] == "1" };
                store.List(s, "results").Add(kq);
                ThemMuc(s, "khach", "ketqua", q["rejected"] == "1" ? $"Từ chối thao tác {q["id"]}" : $"Kết quả thao tác {q["id"]}: {q["result"]}");
                return Ok(new JsonObject { ["saved"] = true });
            }
        }
        return Err("UNKNOWN_ACTION", $"Không có action {action}.", 404);
    }

    /// <summary>Lối vào cho nhân viên hỗ trợ: trả lời, đề xuất thao tác, đọc tin nhắn và kết quả của phiên.</summary>
    public Reply HandleStaff(string path, Request q)
    {
        lock (store.Lock)
        {
            var parts = path.Trim('/').Split('/');
            var o = parts.Length == 2 ? Orders.OfType<JsonObject>().FirstOrDefault(x => (string?)x["order_id"] == parts[0]) : null;
            if (o is null || PhienCua(o) is not JsonObject s) return new Reply(404, new JsonObject { ["error"] = "không có phiên" });
            switch (parts[1])
            {
                case "reply":
                    ThemMuc(s, "nhanvien", "chat", q["text"]);
                    break;
                case "suggest":
                {
                    var acts = store.List(s, "actions");
                    var a = new JsonObject
                    {
                        ["id"] = acts.Count + 1, ["code"] = q["code"], ["name"] = q["name"], ["why"] = q["why"], ["read_only"] = q["read_only"] != "0",
                        ["params"] = new JsonObject { ["ten_mien"] = q["ten_mien"] },
                    };
                    acts.Add(a);
                    ThemMuc(s, "nhanvien", "sukien", $"Đề xuất thao tác {q["code"]}: {q["name"]}");
                    break;
                }
                case "messages":
                    return new Reply(200, new JsonArray(store.List(s, "items").OfType<JsonObject>().Where(i => (string?)i["from"] == "khach").Select(i => i.DeepClone()).ToArray()));
                case "results":
                    return new Reply(200, store.List(s, "results").DeepClone());
                default:
                    return new Reply(404, new JsonObject { ["error"] = "không có lệnh" });
            }
            store.Save();
            return new Reply(200, new JsonObject { ["ok"] = true });
        }
    }

    /// <summary>Kết nối TLS thật tới tên miền (host hoặc host:cổng, mặc định 443) và kể chuỗi được phục vụ.</summary>
    private static JsonObject KiemNgoai(string domain)
    {
        var host = domain.Split(':')[0];
        int port = domain.Contains(':') && int.TryParse(domain.Split(':')[1], out var p) ? p : 443;
        var r = new JsonObject { ["domain"] = domain };
        try
        {
            using var tcp = new TcpClient();
            if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("quá thời gian kết nối");
            var chuoi = new JsonArray();
            using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, chain, errors) =>
            {
                if (chain != null) foreach (var e in chain.ChainElements) chuoi.Add(e.Certificate.Subject);
                else if (cert != null) chuoi.Add(cert.Subject);
                r["policy_errors"] = errors.ToString();
                return true;
            });
            ssl.AuthenticateAsClient(host);
            r["connected"] = true;
            r["chain"] = chuoi;
        }
        catch (Exception ex) { r["connected"] = false; r["error"] = ex.GetBaseException().Message; }
        return r;
    }
}
