// BẢN THAY THẾ API DNS của Cloudflare (xác minh token, tìm vùng theo tên, liệt kê/tạo/sửa bản ghi DNS)
// và của tra cứu DNS-over-HTTPS dạng JSON (/dns-query?name=&type=), trả lời từ chính các bản ghi đó.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SeldaDexStub;

public sealed class Cloudflare(Store store)
{
    private static Reply Ok(JsonNode? result) => new(200, new JsonObject { ["success"] = true, ["errors"] = new JsonArray(), ["messages"] = new JsonArray(), ["result"] = result });
    private static Reply Err(int status, int code, string msg) => new(status, new JsonObject
    {
        ["success"] = false, ["errors"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = msg }), ["messages"] = new JsonArray(), ["result"] = null,
    });

    private JsonArray Zones => store.List(store.Section("cloudflare"), "zones");

    private static string Chuan(string n) => n.Trim().TrimEnd('.').ToLowerInvariant();

    public Reply Handle(string path, Request q)
    {
        lock (store.Lock)
        {
            if (path == "/dns-query") return Doh(q);
            var auth = q.Header("Authorization");
            var tokens = store.List(store.Section("cloudflare"), "tokens").Select(t => (string?)t).ToList();
            if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth[7..].Trim())) return Err(401, 1000, "Invalid API Token");
            var parts = path["/client/v4/".Length..].Trim('/').Split('/');
            // Every accepted token verifies as the same fixed id, while Cloudflare returns the id
            // of the token actually presented.
            if (parts is ["user", "tokens", "verify"]) return Ok(new JsonObject { ["id"] = "stub-token", ["status"] = "active" });
            if (parts is ["zones"])
                return Ok(new JsonArray(Zones.OfType<JsonObject>().Where(z => q["name"] == "" || Chuan((string)z["name"]!) == Chuan(q["name"]))
                    .Select(z => (JsonNode?)new JsonObject { ["id"] = (string?)z["id"], ["name"] = (string?)z["name"], ["status"] = "active" }).ToArray()));
            var zone = parts.Length >= 3 && parts[0] == "zones" && parts[2] == "dns_records"
                ? Zones.OfType<JsonObject>().FirstOrDefault(z => (string?)z["id"] == parts[1]) : null;
            if (zone is null) return Err(404, 7003, "Could not route to " + path);
            var recs = store.List(zone, "records");
            if (parts.Length == 3 && q.Method == "GET")
                return Ok(new JsonArray(recs.OfType<JsonObject>()
                    .Where(r => (q["type"] == "" || (string?)r["type"] == q["type"]) && (q["name"] == "" || Chuan((string)r["name"]!) == Chuan(q["name"])))
                    .Select(r => r.DeepClone()).ToArray()));
            if (parts.Length == 3 && q.Method == "POST")
            {
                if (!Chuan(q["name"]).EndsWith(Chuan((string)zone["name"]!))) return Err(400, 9005, "Record name is not in the zone");
                var rec = new JsonObject
                {
                    ["id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), ["type"] = q["type"], ["name"] = Chuan(q["name"]),
                    ["content"] = Chuan(q["content"]), ["proxied"] = q["proxied"] == "true", ["ttl"] = int.TryParse(q["ttl"], out var t) ? t : 1,
                };
                recs.Add(rec);
                store.Save();
                return Ok(rec.DeepClone());
            }
            // PUT is treated as a partial update just like PATCH, and ttl is never changed,
            // whereas Cloudflare's PUT replaces the whole record and both methods accept ttl.
            if (parts.Length == 4 && q.Method is "PUT" or "PATCH")
            {
                var rec = recs.OfType<JsonObject>().FirstOrDefault(r => (string?)r["id"] == parts[3]);
                if (rec is null) return Err(404, 81044, "Record does not exist.");
                foreach (var k in new[] { "type", "name", "content" }) if (q[k] != "") rec[k] = k == "type" ? q[k] : Chuan(q[k]);
                if (q["proxied"] != "") rec["proxied"] = q["proxied"] == "true";
                store.Save();
                return Ok(rec.DeepClone());
            }
            return Err(405, 10000, "Method not allowed");
        }
    }

    /// <summary>DNS-over-HTTPS (JSON): trả các bản ghi khớp tên và loại; không có thì NXDOMAIN.</summary>
    private Reply Doh(Request q)
    {
        var type = q["type"] == "" ? "A" : q["type"].ToUpperInvariant();
        // Only records stored in these zones are answered, so any other name gets Status 3 instead
        // of being resolved publicly as Cloudflare's resolver does; TTL is fixed at 300 and types
        // other than A, CNAME and TXT get type code 0.
        var recs = TimBanGhi(store, q["name"]).Where(r => (string?)r["type"] == type).ToList();
        var answer = new JsonArray(recs.Select(r => (JsonNode?)new JsonObject
        {
            ["name"] = Chuan((string)r["name"]!) + ".", ["type"] = type switch { "CNAME" => 5, "TXT" => 16, "A" => 1, _ => 0 }, ["TTL"] = 300,
            ["data"] = type == "TXT" ? "\"" + (string?)r["content"] + "\"" : (string?)r["content"] + ".",
        }).ToArray());
        var o = new JsonObject { ["Status"] = recs.Count > 0 ? 0 : 3, ["Question"] = new JsonArray(new JsonObject { ["name"] = q["name"], ["type"] = type }) };
        if (recs.Count > 0) o["Answer"] = answer;
        return new Reply(200, o);
    }

    internal static IEnumerable<JsonObject> TimBanGhi(Store store, string name) =>
        store.List(store.Section("cloudflare"), "zones").OfType<JsonObject>()
            .SelectMany(z => store.List(z, "records").OfType<JsonObject>())
            .Where(r => Chuan((string)r["name"]!) == Chuan(name));

    /// <summary>Máy chủ SeldaDex thay thế dùng để kiểm bản ghi DNS khi recheck.</summary>
    internal static (bool, string) CoBanGhi(Store store, string name, string type, string value)
    {
        var recs = TimBanGhi(store, name).Where(r => (string?)r["type"] == type).ToList();
        if (recs.Count == 0) return (false, $"không thấy bản ghi {type} {name}");
        return recs.Any(r => Chuan((string)r["content"]!) == Chuan(value)) ? (true, "") : (false, $"{name} đang trỏ tới {(string?)recs[0]["content"]}");
    }
}
