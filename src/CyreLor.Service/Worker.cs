/*
 * Background service that wires the engine to its command channels and drives the schedule. On
 * start it builds one AgentEngine over shared config and state stores, then starts the pipe
 * server, the Telegram command bot and a periodic engine task without awaiting them. It then loops
 * once a minute: each pass reloads config, waits while no API key is set, and runs either the
 * daily check when due or a list refresh once the scan interval has elapsed.
 */
using Microsoft.Extensions.Hosting;
using CyreLor.Core;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;
using CyreLor.Core.Notify;
using CyreLor.Core.State;

namespace CyreLor.Service;

public sealed class Worker : BackgroundService
{
    private readonly ConfigStore _cfg = new();
    private readonly StateStore _state = new();
    private AgentEngine? _engine;
    private DateTime _lastDaily = DateTime.MinValue;
    private DateTime _lastScan = DateTime.MinValue;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        AppPaths.EnsureDirectories();
        AppLog.Info($"Dịch vụ {AppPaths.ProductName} khởi động (máy {Environment.MachineName}).", "service");

        _cfg.NhapPinTuTep();
        _engine = new AgentEngine(_cfg, _state);
        // Seeding from persisted state means a daily run recorded before a restart still counts
        // toward today's schedule.
        _lastDaily = _state.Current.LastDailyRun ?? DateTime.MinValue;

        // Kênh lệnh nền qua named pipe.
        var ipc = new IpcServer(_engine, _cfg, _state);
        _ = ipc.RunAsync(stoppingToken);

        // Bot Telegram nhận lệnh (chạy nền).
        var bot = new TelegramCommandBot(_cfg, _engine, _engine.Telegram);
        _ = bot.RunAsync(stoppingToken);

        _ = _engine.CompatPeriodicAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _cfg.Load();
                if (!_engine.Api.HasApiKey)
                {
                    AppLog.Debug("Chưa cấu hình API key, chờ người dùng nhập trong giao diện.", "service");
                    // continue skips the one-minute delay below, so without a key the loop checks
                    // every two minutes.
                    await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
                    continue;
                }

                var now = DateTime.Now;
                // The daily check takes priority, and a pass that runs it skips the scan; since
                // _lastScan starts at MinValue, the first keyed pass scans unless the daily run is
                // due.
                if (DueForDaily(now))
                {
                    // Set before running, so a run that throws is not retried until the next day's
                    // check time.
                    _lastDaily = now;
                    await _engine.RunDailyAsync(stoppingToken);
                }
                else if ((now - _lastScan).TotalMinutes >= Math.Max(5, _cfg.Current.Schedule.ScanIntervalMinutes))
                {
                    // The interval has a floor of 5 minutes, and with the one-minute tick a
                    // setting of 10 refreshes on the first pass at least 10 minutes after the
                    // previous scan.
                    _lastScan = now;
                    await _engine.RefreshAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { AppLog.Error("Vòng lặp dịch vụ gặp lỗi", e, "service"); }

            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        AppLog.Info("Dịch vụ dừng.", "service");
    }

    private bool DueForDaily(DateTime now)
    {
        var hhmm = _cfg.Current.Schedule.DailyCheckAt;
        // Accepts "03:30" or "3:30"; any value that fails to parse falls back to 03:30.
        if (!TimeSpan.TryParseExact(hhmm, new[] { @"hh\:mm", @"h\:mm" }, System.Globalization.CultureInfo.InvariantCulture, out var tod))
            tod = new TimeSpan(3, 30, 0);
        var gioChay = now.Date + tod;
        // Due once per day: with a 03:30 target and the last run yesterday, a pass at 09:00
        // returns true, and once _lastDaily is 09:00 it returns false until 03:30 tomorrow.
        return now >= gioChay && _lastDaily < gioChay;
    }
}
