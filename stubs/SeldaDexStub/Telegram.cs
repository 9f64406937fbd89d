// BẢN THAY THẾ Telegram Bot API (getMe, getUpdates có long-poll, sendMessage) cho các bot trong tệp dữ liệu.
// Giữ tin bot đã gửi; lối vào /_telegram/{token}/say để người chạy thử "nhắn" vào bot như một người dùng,
// /_telegram/{token}/sent?chat_id= để đọc các tin bot trả lời.
using System.Text.Json.Nodes;

namespace SeldaDexStub;

/// <summary>
/// Serves Bot API calls for bots in the store's telegram section, which are matched by the token in
/// the path. getUpdates re-checks the bot's queue under the store lock, waiting 300 ms between
/// checks or until a say call releases the semaphore. say and sent work only on the test route.
/// </summary>
public sealed class Telegram(Store store)
{
    private static Reply Ok(JsonNode? result) => new(200, new JsonObject { ["ok"] = true, ["result"] = result });
    private static Reply Err(int code, string desc) => new(code, new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = desc });
    private readonly SemaphoreSlim _moi = new(0);

    public async Task<Reply> HandleAsync(string path, Request q)
    {
        bool test = path.StartsWith("/_telegram/");
        var parts = path.Trim('/').Split('/');
        if (parts.Length != (test ? 3 : 2)) return Err(404, "Not Found");
        var token = test ? parts[1] : parts[0][3..];
        var method = parts[^1];
        JsonObject? bot;
        lock (store.Lock) bot = store.List(store.Section("telegram"), "bots").OfType<JsonObject>().FirstOrDefault(b => (string?)b["token"] == token);
        if (bot is null) return Err(401, "Unauthorized");

        if (method == "getUpdates")
        {
            // A negative offset here deletes nothing and returns updates from the start of the
            // queue. In the Bot API, a negative offset picks updates counted from the end of the
            // queue.
            long offset = long.TryParse(q["offset"], out var of) ? of : 0;
            var han = DateTime.UtcNow.AddSeconds(Math.Min(int.TryParse(q["timeout"], out var t) ? t : 0, 50));
            while (true)
            {
                lock (store.Lock)
                {
                    var ups = store.List(bot, "updates");
                    foreach (var u in ups.OfType<JsonObject>().Where(u => (long)u["update_id"]! < offset).ToList()) ups.Remove(u);
                    if (ups.Count > 0 || DateTime.UtcNow >= han)
                    {
                        store.Save();
                        int limit = int.TryParse(q["limit"], out var l) && l > 0 ? l : 100;
                        return Ok(new JsonArray(ups.Take(limit).Select(u => u!.DeepClone()).ToArray()));
                    }
                }
                await _moi.WaitAsync(TimeSpan.FromMilliseconds(300));
            }
        }
        lock (store.Lock)
        {
            switch (method)
            {
                case "getMe":
                    return Ok(new JsonObject { ["id"] = (long?)bot["id"], ["is_bot"] = true, ["first_name"] = (string?)bot["first_name"], ["username"] = (string?)bot["username"] });
                case "sendMessage":
                {
                    if (q["chat_id"] == "" || q["text"] == "") return Err(400, "Bad Request: chat_id and text are required");
                    var sent = store.List(bot, "sent");
                    var m = new JsonObject
                    {
                        ["message_id"] = sent.Count + 1, ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["chat"] = new JsonObject { ["id"] = long.Parse(q["chat_id"]) }, ["text"] = q["text"], ["parse_mode"] = q["parse_mode"],
                    };
                    sent.Add(m);
                    store.Save();
                    return Ok(m.DeepClone());
                }
                case "say" when test:
                {
                    var ups = store.List(bot, "updates");
                    long id = (long)(bot["next_update_id"] ?? 1L);
                    bot["next_update_id"] = id + 1;
                    var chat = new JsonObject { ["id"] = long.Parse(q["chat_id"]), ["type"] = q["title"] == "" ? "private" : "group" };
                    if (q["title"] != "") chat["title"] = q["title"]; else chat["first_name"] = q["name"] == "" ? "Khách" : q["name"];
                    ups.Add(new JsonObject
                    {
                        ["update_id"] = id,
                        ["message"] = new JsonObject { ["message_id"] = id, ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["chat"] = chat, ["text"] = q["text"] },
                    });
                    store.Save();
                    _moi.Release();
                    return Ok(new JsonObject { ["update_id"] = id });
                }
                case "sent" when test:
                    return Ok(new JsonArray(store.List(bot, "sent").OfType<JsonObject>()
                        .Where(m => q["chat_id"] == "" || m["chat"]!["id"]!.ToString() == q["chat_id"]).Select(m => m.DeepClone()).ToArray()));
                default:
                    return Err(404, "Not Found: method not found");
            }
        }
    }
}
