/*
 * Runs as a hosted loop: ExecuteAsync initializes storage and config once, then calls TickAsync
 * every five seconds until the host stops, logging errors without ending the loop. Each tick may
 * revalidate the licence, which starts or stops the engine. It also reloads the stored config to
 * spot edits and polls Telegram commands. Engine, runner and dispatcher are created and released
 * together by StartEngineAsync and StopEngineAsync. They use the storage and config set by
 * InitializeAsync, which must run first.
 */
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.Licensing;

namespace TelsaRel.Service;

/// <summary>
/// The service's work: behind a valid licence it runs the monitoring engine on the stored config, sends every
/// alert through the notification channels, answers Telegram commands, and rebuilds the engine when the desktop
/// app saves a new config. Without a licence it monitors nothing and keeps looking for one.
/// </summary>
public sealed class MonitoringWorker : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Without an engine the licence is retried every minute; once one runs, it is revalidated only
    /// hourly.
    /// </summary>
    private static readonly TimeSpan LicenseWaitInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LicenseRecheckInterval = TimeSpan.FromHours(1);

    private readonly LicenseService _licenseService = new();
    private readonly TelegramCommandPoller _poller = new();
    private SqliteStorage _storage = null!;
    private AppConfig _config = null!;
    private NetworkCheckRunner? _runner;
    private NotificationDispatcher? _dispatcher;
    /// <summary>
    /// MinValue makes the very first tick check the licence at once.
    /// </summary>
    private DateTimeOffset _lastLicenseCheckUtc = DateTimeOffset.MinValue;

    internal MonitoringEngine? Engine { get; private set; }
    internal LicenseValidationResult LicenseState { get; private set; } = LicenseValidationResult.Invalid("Лицензия ещё не проверена.");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If InitializeAsync throws, initialized stays false, so the next pass retries it
            // instead of ticking on unset fields.
            var initialized = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (!initialized)
                    {
                        await InitializeAsync(stoppingToken);
                        initialized = true;
                    }

                    await TickAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // The filter lets a stop request reach the outer catch; any other error is
                    // logged and the loop goes on after the usual delay.
                    Serilog.Log.Error(ex, "Ошибка службы мониторинга, повтор через {Interval}", TickInterval);
                }

                await Task.Delay(TickInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit, cancellation included, so a running engine is stopped and its
            // runner and dispatcher disposed.
            await StopEngineAsync();
        }
    }

    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        AppPaths.Ensure();
        _storage = new SqliteStorage(AppPaths.DatabasePath);
        await _storage.InitializeAsync(cancellationToken);
        // A missing stored config is replaced by defaults, then normalized and saved back, so the
        // stored copy matches _config when TickAsync compares them.
        _config = await _storage.LoadConfigAsync(cancellationToken) ?? DefaultConfigFactory.Create();
        ConfigFileService.Normalize(_config);
        await _storage.SaveConfigAsync(_config, cancellationToken);
        await _storage.CleanupAsync(_config.App.LogRetentionDays, cancellationToken);
        Serilog.Log.Information("Служба мониторинга RENVETRA NetWatch запущена, данные: {Database}", AppPaths.DatabasePath);
    }

    internal async Task TickAsync(CancellationToken cancellationToken = default)
    {
        // Example: with no engine and the last check 70 s ago, 70 s ≥ 1 min, so the licence is
        // checked; with an engine running it waits the full hour.
        if (DateTimeOffset.UtcNow - _lastLicenseCheckUtc >= (Engine is null ? LicenseWaitInterval : LicenseRecheckInterval))
        {
            await CheckLicenseAsync(cancellationToken);
        }

        if (Engine is null)
        {
            return;
        }

        // A null load keeps the current config and causes no restart. Otherwise configs are
        // compared by serialized JSON, so any difference rebuilds the engine.
        var freshConfig = await _storage.LoadConfigAsync(cancellationToken) ?? _config;
        if (JsonConfigSerializer.Serialize(freshConfig) != JsonConfigSerializer.Serialize(_config))
        {
            Serilog.Log.Information("Конфигурация изменена, мониторинг перезапускается");
            _config = freshConfig;
            await StartEngineAsync(cancellationToken);
        }

        try
        {
            // Polling runs only while an engine exists, and its errors other than cancellation are
            // only logged so the tick still completes.
            await _poller.PollAsync(_config, Engine, _storage, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Serilog.Log.Warning(ex, "Telegram command polling failed");
        }
    }

    private async Task CheckLicenseAsync(CancellationToken cancellationToken)
    {
        _lastLicenseCheckUtc = DateTimeOffset.UtcNow;
        var previous = LicenseState;
        LicenseState = await _licenseService.ValidateInstalledLicenseAsync(_config.App, cancellationToken: cancellationToken);
        // _config is saved after every validation, whatever its result.
        await _storage.SaveConfigAsync(_config, cancellationToken);
        if (!LicenseState.IsValid)
        {
            // The warning is logged only when the reason changes or a running engine is being
            // stopped, so a repeated refusal every minute stays quiet.
            if (previous.Message != LicenseState.Message || Engine is not null)
            {
                Serilog.Log.Warning("Мониторинг не запущен: лицензия недействительна. {Reason}", LicenseState.Message);
            }

            await StopEngineAsync();
            return;
        }

        // A valid licence with an engine already running changes nothing.
        if (Engine is null)
        {
            Serilog.Log.Information("Лицензия действительна, мониторинг запускается");
            await StartEngineAsync(cancellationToken);
        }
    }

    internal async Task StartEngineAsync(CancellationToken cancellationToken = default)
    {
        // The old engine is stopped and disposed first, so a restart never leaves two engines
        // working on the same storage.
        await StopEngineAsync();
        _runner = new NetworkCheckRunner();
        // The dispatcher gets a delegate, not the config itself, so it reads whatever _config
        // holds at the time it is called.
        _dispatcher = new NotificationDispatcher(() => _config, _storage);
        // Active incidents are loaded so the new engine carries them on; the last argument runs
        // each action it is given directly.
        Engine = new MonitoringEngine(_config, _storage, _runner, await _storage.LoadActiveIncidentsAsync(cancellationToken), action => action());
        var dispatcher = _dispatcher;
        // The handler captures the local dispatcher rather than the field, so alerts go to the
        // dispatcher built with this engine; DispatchAsync is not awaited.
        Engine.AlertRaised += alert => _ = dispatcher.DispatchAsync(alert);
        // In Mirror mode the engine exists but StartAsync is not called, so TickAsync still treats
        // it as present and polls commands.
        if (_config.App.InstallationMode != InstallationMode.Mirror)
        {
            await Engine.StartAsync(cancellationToken);
        }
    }

    private async Task StopEngineAsync()
    {
        if (Engine is not null)
        {
            await Engine.StopAsync();
            Engine.Dispose();
            Engine = null;
        }

        // Dispatcher and runner are disposed even without an engine, and cleared so a second call
        // does nothing.
        _dispatcher?.Dispose();
        _runner?.Dispose();
        _dispatcher = null;
        _runner = null;
    }

    public override void Dispose()
    {
        // The poller outlives engine restarts, so only Dispose releases it.
        _poller.Dispose();
        base.Dispose();
    }
}
