using System.Text.Json.Nodes;

namespace SeldaDexStub;

public sealed partial class SeldaDex
{
    private Reply? DebugAction(string action, Request q, JsonObject? o) => null;

    public Reply HandleStaff(string path, Request q) => new(404, new JsonObject { ["error"] = "not found" });
}
