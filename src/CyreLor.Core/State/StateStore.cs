/*
 * Holds one AgentState in memory. It is loaded from a JSON file when the store is built and
 * written back by Save, with a single lock guarding both. Current hands out the live object
 * itself, so changes callers make appear in the next Save.
 */
using System.Text;
using System.Text.Json;

namespace CyreLor.Core.State;

public sealed class StateStore
{
    private readonly object _lock = new();
    private AgentState _state = new();

    public string FilePath { get; }

    public StateStore(string? path = null)
    {
        FilePath = path ?? AppPaths.StateFile;
        Load();
    }

    public AgentState Current { get { lock (_lock) return _state; } }

    public void Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(FilePath))
                    _state = JsonSerializer.Deserialize<AgentState>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new AgentState();
                else
                    _state = new AgentState();
                // Rebuilds the dictionary with a case-insensitive comparer to match
                // AgentState.Get. If the file has two ids that differ only in case, this throws
                // and falls into the catch below.
                _state.Orders = new(_state.Orders, StringComparer.OrdinalIgnoreCase); // JSON dựng Dictionary phân biệt hoa thường
            }
            catch (Exception ex)
            {
                AppLog.Error("Không đọc được state.json", ex, "state");
                // Keeps the unreadable file as .hong before resetting to an empty state, because
                // the next Save overwrites it.
                try { File.Copy(FilePath, FilePath + ".hong", overwrite: true); } catch { }   // lần Save sau sẽ ghi đè tệp: giữ bản cũ
                _state = new AgentState();
            }
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            try
            {
                AppPaths.EnsureDirectories();
                string tmp = FilePath + ".tmp";
                // Writes the whole JSON to .tmp first, so a failure during serialization or
                // writing leaves the existing state file untouched.
                File.WriteAllText(tmp, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
                File.Copy(tmp, FilePath, overwrite: true);
                File.Delete(tmp);
            }
            catch (Exception ex)
            {
                AppLog.Error("Không ghi được state.json", ex, "state");
            }
        }
    }
}
