using System.Windows;
using Velopack;

namespace JaldeNo.Services;

/// <summary>
/// Checks for a new release with Velopack and, when the user agrees, installs it and restarts.
/// </summary>
public class UpdateInteractionService
{
    private readonly LocalizationService _localization = AppServices.Localization;

    /// <summary>
    /// The startup check passes userInitiated false, so it stays silent unless an update is found;
    /// the Settings button passes true and is told every outcome.
    /// </summary>
    public async Task CheckAndOfferUpdateAsync(Window owner, string updateSource, string fallbackUpdateSource, string channel, bool userInitiated)
    {
        UpdateManager? manager = null;
        UpdateInfo? update;
        try
        {
            try
            {
                update = await CheckAsync(updateSource);
            }
            catch (Exception) when (!string.IsNullOrWhiteSpace(fallbackUpdateSource))
            {
                update = await CheckAsync(fallbackUpdateSource);
            }

            // A program run from a build folder rather than a Velopack install cannot update.
            if (manager is not { IsInstalled: true })
            {
                Inform(_localization.Get("Update.NotInstalled"), MessageBoxImage.Information);
                return;
            }

            var settings = AppServices.Settings;
            settings.Current.LastUpdateCheck = DateTime.Now;
            settings.Save(settings.Current);
        }
        catch (Exception ex)
        {
            Inform(_localization.Format("Update.CheckFailed", ex.Message), MessageBoxImage.Warning);
            return;
        }

        if (update is null)
        {
            Inform(_localization.Get("Update.NoUpdate"), MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(owner, _localization.Format("Update.Available", update.TargetFullRelease.Version),
                _localization.Get("Update.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await manager.DownloadUpdatesAsync(update);
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, _localization.Format("Update.InstallFailed", ex.Message), _localization.Get("Common.Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // The explicit channel lets the user switch between Stable and Preview releases.
        async Task<UpdateInfo?> CheckAsync(string source)
        {
            manager = new UpdateManager(source, new UpdateOptions { ExplicitChannel = channel });
            return manager.IsInstalled ? await manager.CheckForUpdatesAsync() : null;
        }

        void Inform(string message, MessageBoxImage image)
        {
            if (userInitiated)
                MessageBox.Show(owner, message, _localization.Get("Update.Title"), MessageBoxButton.OK, image);
        }
    }
}
