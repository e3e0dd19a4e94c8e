/*
 * Keeps at most one RecipeWebHost running to match the current settings. ApplyConfigurationAsync
 * and StopAsync both run under one semaphore, so a reconfiguration and a stop never interleave.
 * Applying always stops the existing host before deciding whether to start a new one. Status reads
 * the live host when there is one, otherwise the status recorded at the last stop or failed start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Starts and stops the local recipe web server according to the application settings.
/// </summary>
public sealed class RecipeWebServerService : IAsyncDisposable
{
    private readonly AppSettingsService _settings;
    private readonly LocalizationService _localization;
    private RecipeWebHost? _host;
    /// <summary>
    /// A one-slot lock that serializes every start, stop and dispose of _host.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private WebServerStatus _lastStatus = WebServerStatus.Stopped;

    public RecipeWebServerService(AppSettingsService settings, LocalizationService localization)
    {
        _settings = settings;
        _localization = localization;
    }

    public WebServerStatus Status => _host?.Status ?? _lastStatus;

    public async Task ApplyConfigurationAsync(bool applicationStartup = false, CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Apply settings by replacing the current listener.
            if (_host is not null)
            {
                await _host.StopAsync().ConfigureAwait(false);
                _host = null;
            }

            var current = _settings.Current;
            // Nothing starts when the server is disabled, or at startup with AutoStart off; a call
            // with applicationStartup false starts it even when AutoStart is off.
            if (!current.WebServer.IsEnabled || (applicationStartup && !current.WebServer.AutoStart))
            {
                _lastStatus = WebServerStatus.Stopped;
                return;
            }

            _host = new RecipeWebHost(current.WebServer, current.RecipesFolder, _localization);
            try
            {
                await _host.StartAsync(cancellationToken).ConfigureAwait(false);
                _lastStatus = _host.Status;
            }
            catch
            {
                // Any exception from StartAsync, cancellation included, is not rethrown. The
                // host's status after the failure is kept for Status, then the host is disposed
                // and dropped.
                _lastStatus = _host.Status;
                await _host.DisposeAsync().ConfigureAwait(false);
                _host = null;
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_host is not null)
            {
                await _host.StopAsync().ConfigureAwait(false);
                _host = null;
            }
            _lastStatus = WebServerStatus.Stopped;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops under the lock first, then disposes the semaphore; any later call to
        // ApplyConfigurationAsync or StopAsync would then throw ObjectDisposedException.
        await StopAsync().ConfigureAwait(false);
        _lifecycleLock.Dispose();
    }
}
