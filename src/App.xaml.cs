using System.Windows;
using JaldeNo.Services;

namespace JaldeNo;

public partial class App : Application
{
    /// <summary>
    /// Sets the language and publishes every text as the resource "Loc." + key, so XAML bound
    /// with DynamicResource follows a later language change without reopening.
    /// </summary>
    public static void ApplyLanguage(string? languageCode)
    {
        AppServices.Localization.SetLanguage(languageCode);
        foreach (var (key, text) in AppServices.Localization.GetAll())
            Current.Resources["Loc." + key] = text;
    }

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        var settings = AppServices.Settings.Current;
        ApplyLanguage(settings.PreferredLanguage);
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();

        await AppServices.WebServer.ApplyConfigurationAsync(applicationStartup: true);
        if (settings.CheckForUpdatesOnStartup)
        {
            await new UpdateInteractionService().CheckAndOfferUpdateAsync(
                mainWindow, settings.UpdateSource, settings.FallbackUpdateSource, settings.UpdateChannel, false);
        }
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        // Run on the thread pool: blocking the UI thread on a task that wants to resume on it
        // would deadlock.
        Task.Run(AppServices.WebServer.StopAsync).GetAwaiter().GetResult();
    }
}
