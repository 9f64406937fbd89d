using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace CyreLor.Core.Ipc;

/// <summary>Lệnh gửi dịch vụ nền qua named pipe: một dòng JSON UTF-8.</summary>
public sealed record IpcRequest(string Command, string? Argument = null);

/// <summary>Trả lời của dịch vụ: một dòng JSON UTF-8.</summary>
public sealed record IpcResponse(bool Success, string Message, string? Detail = null);

/// <summary>Phía giao diện của kênh lệnh tới dịch vụ nền (<see cref="AppPaths.PipeName"/>).</summary>
public static class IpcProtocol
{
    public static async Task<bool> IsServiceAliveAsync()
        => (await SendAsync(new IpcRequest("PING"), 1500))?.Success == true;

    public static Task<IpcResponse?> SendAsync(IpcRequest request) => SendAsync(request, 5000);

    private static async Task<IpcResponse?> SendAsync(IpcRequest request, int connectTimeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", AppPaths.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect takes a timeout but blocks, so it runs on the thread pool to keep the
            // caller's thread free.
            await Task.Run(() => pipe.Connect(connectTimeoutMs));
            // The trailing newline ends the request, because the service reads one line.
            var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n");
            await pipe.WriteAsync(line, 0, line.Length);
            await pipe.FlushAsync();
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            // Only the first reply line is read; an empty or blank reply gives null.
            var reply = await reader.ReadLineAsync();
            return string.IsNullOrWhiteSpace(reply) ? null : JsonSerializer.Deserialize<IpcResponse>(reply!);
        }
        catch (Exception ex)
        {
            AppLog.Debug($"IPC {request.Command}: {ex.Message}", "ipc");
            return null;
        }
    }
}
