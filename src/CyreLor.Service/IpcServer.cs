/*
 * Serves local control commands over a named pipe: RunAsync creates a pipe instance restricted to
 * Administrators and LocalSystem, waits for a client, and hands the connection to a background
 * task before looping to accept the next one. Each connection carries one UTF-8 JSON request line
 * and gets one JSON response line back, and then the pipe is closed. ExecuteAsync maps the command
 * onto the shared engine, config store or state store, and turns exceptions into a failed response
 * instead of a dropped connection.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CyreLor.Core;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;
using CyreLor.Core.Ipc;
using CyreLor.Core.State;

namespace CyreLor.Service;

public sealed class IpcServer
{
    private readonly AgentEngine _engine;
    private readonly ConfigStore _cfg;
    private readonly StateStore _state;

    public IpcServer(AgentEngine engine, ConfigStore cfg, StateStore state)
    {
        _engine = engine;
        _cfg = cfg;
        _state = state;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreateServer();
                await server.WaitForConnectionAsync(ct);
                // Ownership passes to the handler here; clearing server keeps the catch block from
                // disposing a connection the background task is still using.
                var conn = server;
                server = null;
                // Not awaited, so the loop immediately creates the next instance and several
                // clients can be served at once, up to the four instances allowed in CreateServer.
                _ = XuLyRoiDongAsync(conn, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                server?.Dispose();
                AppLog.Debug("IPC lỗi: " + e.Message, "ipc");
                // After CreateServer or WaitForConnectionAsync throws, waiting one second keeps a
                // persistent error from spinning the loop; cancellation during the wait ends the
                // loop.
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Xử lý một kết nối nền rồi giải phóng; tách khỏi vòng nhận để nhiều kết nối cùng lúc.</summary>
    private async Task XuLyRoiDongAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Catching here keeps a failing connection from surfacing as an unobserved exception of
        // the fire-and-forget task started in RunAsync.
        try { await HandleAsync(server, ct); }
        catch (Exception e) { AppLog.Debug("IPC xử lý lệnh lỗi: " + e.Message, "ipc"); }
        finally { try { server.Dispose(); } catch { } }
    }

    private static NamedPipeServerStream CreateServer()
    {
        // Only these two groups are granted rights: Administrators can read and write, and
        // LocalSystem has full control.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Four is the maximum number of concurrent instances; zero buffer sizes leave the sizing
        // to the system.
        return NamedPipeServerStreamAcl.Create(AppPaths.PipeName, PipeDirection.InOut, 4,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            // leaveOpen stops the reader's disposal from closing the pipe, which is still needed
            // for the response; the finally block disposes it.
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            var dong = await reader.ReadLineAsync(ct);
            // An empty or whitespace line, or a client that disconnects before sending a line,
            // gets no reply.
            if (string.IsNullOrWhiteSpace(dong)) return;

            // A JSON literal null deserializes to null and is treated as PING; malformed JSON
            // throws and is only logged, with no reply sent.
            var req = JsonSerializer.Deserialize<IpcRequest>(dong) ?? new IpcRequest("PING");
            var resp = await ExecuteAsync(req, ct);
            // The trailing newline frames the response so the client can read it with a single
            // line read.
            var noi = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(resp) + "\n");
            await pipe.WriteAsync(noi, ct);
            await pipe.FlushAsync(ct);
        }
        catch (Exception e)
        {
            AppLog.Debug("IPC xử lý lỗi: " + e.Message, "ipc");
        }
        finally { try { pipe.Dispose(); } catch { } }
    }

    private async Task<IpcResponse> ExecuteAsync(IpcRequest req, CancellationToken ct)
    {
        try
        {
            // Matching is case-insensitive, so "status" and "STATUS" reach the same branch.
            switch (req.Command.ToUpperInvariant())
            {
                case "PING":
                    return new IpcResponse(true, "Dịch vụ đang chạy");
                case "STATUS":
                {
                    // Returns the last scan and daily-run times as text, plus a JSON detail with
                    // those two timestamps and the number of orders.
                    var s = _state.Current;
                    return new IpcResponse(true,
                        $"Quét lần cuối: {s.LastScan:dd/MM/yyyy HH:mm} · Kiểm tra hàng ngày: {s.LastDailyRun:dd/MM/yyyy HH:mm}",
                        JsonSerializer.Serialize(new
                        {
                            s.LastScan,
                            s.LastDailyRun,
                            Orders = s.Orders.Count
                        }));
                }
                case "RELOAD":
                    _cfg.Load();
                    return new IpcResponse(true, "Đã nạp lại cấu hình");
                case "REFRESH":
                    await _engine.RefreshAsync(ct);
                    return new IpcResponse(true, "Đã quét lại danh sách đơn");
                case "DAILY":
                    await _engine.RunDailyAsync(ct);
                    return new IpcResponse(true, "Đã chạy kiểm tra hàng ngày");
                case "REISSUE":
                {
                    // A missing argument is passed as an empty string; the engine's result
                    // supplies both the success flag and the message.
                    var r = await _engine.ReissueAsync(req.Argument ?? "", ct: ct);
                    return new IpcResponse(r.Success, r.Message);
                }
                case "INSTALL":
                {
                    var r = await _engine.InstallAsync(req.Argument ?? "", ct);
                    return new IpcResponse(r.Success, r.Message);
                }
                case "VALIDATE":
                {
                    var r = await _engine.ValidateAsync(req.Argument ?? "", ct);
                    // This is the only command that forwards the engine's detail payload to the
                    // client.
                    return new IpcResponse(r.Success, r.Message, r.Detail);
                }
                default:
                    return new IpcResponse(false, "Lệnh không hiểu: " + req.Command);
            }
        }
        catch (Exception e)
        {
            // Any exception from the engine or the config reload becomes a failed response
            // carrying its message.
            return new IpcResponse(false, e.Message);
        }
    }
}
