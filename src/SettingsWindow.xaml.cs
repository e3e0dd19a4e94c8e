/*
 * Shows the application's settings in a dialog, lets the user run the built-in web server and
 * check for updates, and writes a complete new AppSettings when the user saves. The constructor
 * copies the current settings into the controls. Both the Save button and the Start button go
 * through TrySaveSettings, which checks the inputs in a fixed order and builds the new settings.
 * Values the dialog does not edit are copied over from the current settings. Turning on a server
 * that is not running first requires the recipe publication check, and _existingWebPasswordHash
 * carries the stored password hash across saves.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

public partial class SettingsWindow : Window
{
    private readonly AppSettingsService _settingsService = AppServices.Settings;
    private readonly LocalizationService _localization = AppServices.Localization;
    /// <summary>
    /// Stored password hash, kept whenever both password boxes are left empty; it is replaced after
    /// every successful save so later saves from this window keep the newest hash.
    /// </summary>
    private string _existingWebPasswordHash;

    public SettingsWindow()
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);
        // Captured before any control is filled, so an untouched password box means "keep the
        // current password" rather than "no password".
        _existingWebPasswordHash = _settingsService.Current.WebServer.PasswordHash;
        RecipesFolderTextBox.Text = _settingsService.Current.RecipesFolder;
        LoadLanguageOptions();
        LoadWebServerOptions();
        LoadUpdateOptions();
    }

    /// <summary>
    /// Set only on the Save button path; a save made by the Start button leaves this false.
    /// </summary>
    public bool SavedSuccessfully { get; private set; }

    private void LoadLanguageOptions()
    {
        var options = new System.Collections.ObjectModel.ObservableCollection<LanguageOption>
        {
            new LanguageOption
            {
                // A null Code stands for automatic language choice; string.Equals(null, null) is
                // true, so a null PreferredLanguage selects this entry.
                Code = null,
                DisplayName = _localization.Get("Common.Automatic")
            }
        };
        foreach (var option in _localization.GetLanguageOptions())
        {
            options.Add(option);
        }

        LanguageComboBox.ItemsSource = options;
        // A stored code that matches no offered language also falls back to options[0], the
        // automatic entry.
        LanguageComboBox.SelectedItem = options.FirstOrDefault(option =>
            string.Equals(option.Code, _settingsService.Current.PreferredLanguage, StringComparison.OrdinalIgnoreCase))
            ?? options[0];
    }

    private void LoadUpdateOptions()
    {
        var settings = _settingsService.Current;
        CurrentVersionTextBlock.Text = ApplicationInfoService.GetVersion();
        UpdateSourceTextBox.Text = settings.UpdateSource;
        FallbackUpdateSourceTextBox.Text = settings.FallbackUpdateSource;
        // Any channel other than "Preview", including null, selects index 0; this mapping must
        // agree with the Tag values that GetSelectedUpdateChannel reads back.
        UpdateChannelComboBox.SelectedIndex = string.Equals(settings.UpdateChannel, "Preview", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        CheckForUpdatesOnStartupCheckBox.IsChecked = settings.CheckForUpdatesOnStartup;
        UpdateLastCheckText();
    }

    private void LoadWebServerOptions()
    {
        var settings = _settingsService.Current.WebServer;
        WebServerEnabledCheckBox.IsChecked = settings.IsEnabled;
        WebServerAutoStartCheckBox.IsChecked = settings.AutoStart;
        WebServerNameTextBox.Text = settings.FriendlyName;
        WebServerPortTextBox.Text = settings.HttpPort.ToString();
        WebServerRequireAuthenticationCheckBox.IsChecked = settings.RequireAuthentication;
        WebServerUsernameTextBox.Text = settings.Username;

        // The empty Id stands for automatic interface choice and is saved as string.Empty.
        var interfaces = new System.Collections.ObjectModel.ObservableCollection<WebInterfaceChoice>
        {
            new(string.Empty, _localization.Get("Settings.WebServerInterfaceAutomatic"))
        };
        foreach (var option in NetworkAddressService.GetAvailableIpv4Interfaces())
        {
            interfaces.Add(new WebInterfaceChoice(option.Id, option.DisplayName));
        }
        WebServerInterfaceComboBox.ItemsSource = interfaces;
        // A stored interface id that is no longer among the listed IPv4 interfaces falls back to
        // the automatic entry.
        WebServerInterfaceComboBox.SelectedItem = interfaces.FirstOrDefault(option =>
            string.Equals(option.Id, settings.NetworkInterfaceId, StringComparison.OrdinalIgnoreCase))
            ?? interfaces[0];

        // Runs after the authentication checkbox has been set, so the credentials grid starts in
        // the matching enabled state.
        UpdateAuthenticationControls();
        UpdateWebServerStatus();
    }

    private void UpdateWebServerStatus()
    {
        var status = AppServices.WebServer.Status;
        WebServerStatusTextBlock.Text = status.State switch
        {
            WebServerState.Starting => _localization.Get("Settings.WebServerStarting"),
            WebServerState.Running => _localization.Format("Settings.WebServerRunning", status.Url),
            WebServerState.Error => _localization.Format("Settings.WebServerError", status.Message),
            _ => _localization.Get("Settings.WebServerStopped")
        };
        WebServerStatusTextBlock.Foreground = status.State switch
        {
            WebServerState.Running => Brushes.DarkGreen,
            WebServerState.Error => Brushes.DarkRed,
            _ => Brushes.DimGray
        };

        // Open, Copy and the QR code need a URL, so they are offered only while the server is
        // Running.
        OpenWebServerButton.IsEnabled = status.State == WebServerState.Running;
        CopyWebServerAddressButton.IsEnabled = status.State == WebServerState.Running;
        // Start is offered in the Stopped and Error states, and Stop in Starting and Running, so
        // exactly one of the two is enabled in any state.
        StartWebServerButton.IsEnabled = status.State is not WebServerState.Running and not WebServerState.Starting;
        StopWebServerButton.IsEnabled = status.State is WebServerState.Starting or WebServerState.Running;
        WebServerQrBorder.Visibility = status.State == WebServerState.Running ? Visibility.Visible : Visibility.Collapsed;
        if (status.State == WebServerState.Running)
        {
            try
            {
                // Any failure to build the QR image only hides the QR panel; the status text and
                // buttons stay as set above.
                WebServerQrImage.Source = QrCodeService.Create(status.Url);
            }
            catch
            {
                WebServerQrBorder.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void WebServerAuthenticationChanged(object sender, RoutedEventArgs e)
    {
        UpdateAuthenticationControls();
    }

    private void UpdateAuthenticationControls()
    {
        // Returns early if the grid does not exist yet, as when a checkbox event fires while
        // InitializeComponent is still building the window.
        if (WebServerCredentialsGrid is null)
        {
            return;
        }
        WebServerCredentialsGrid.IsEnabled = WebServerRequireAuthenticationCheckBox.IsChecked == true;
    }

    private async void StartWebServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Ticked before the readiness check so TrySaveSettings persists IsEnabled = true; it is
        // restored to its earlier state if the user declines, and left ticked if saving then fails.
        var wasEnabled = WebServerEnabledCheckBox.IsChecked;
        WebServerEnabledCheckBox.IsChecked = true;
        if (!ConfirmPublicationReadiness())
        {
            WebServerEnabledCheckBox.IsChecked = wasEnabled;
            return;
        }
        if (!TrySaveSettings())
        {
            return;
        }

        // Disabled while the server applies the new settings; UpdateWebServerStatus then sets
        // every button again from the resulting state.
        StartWebServerButton.IsEnabled = false;
        await AppServices.WebServer.ApplyConfigurationAsync();
        UpdateWebServerStatus();
    }

    private async void StopWebServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while stopping, so a second click cannot queue another stop before the status
        // is refreshed.
        StopWebServerButton.IsEnabled = false;
        await AppServices.WebServer.StopAsync();
        UpdateWebServerStatus();
    }

    private void OpenWebServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Reads the live server status, not the text boxes, so unsaved port or interface edits do
        // not change the address.
        var url = AppServices.WebServer.Status.Url;
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerNotRunning"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL with the default handler instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            MessageBox.Show(this, ex.Message, _localization.Get("Common.Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CopyWebServerAddressButton_Click(object sender, RoutedEventArgs e)
    {
        var url = AppServices.WebServer.Status.Url;
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerNotRunning"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, for
            // example while another process holds it.
            Clipboard.SetText(url);
            MessageBox.Show(this, _localization.Format("Settings.WebServerAddressCopied", url), _localization.Get("Common.Information"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            MessageBox.Show(this, _localization.Format("Settings.WebServerCopyFailed", ex.Message), _localization.Get("Common.Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateLastCheckText()
    {
        // "g" gives the culture's short date plus short time; a null timestamp shows the localized
        // "never" text.
        LastUpdateCheckTextBlock.Text = _settingsService.Current.LastUpdateCheck?.ToString("g") ?? _localization.Get("Common.Never");
    }

    private string GetSelectedUpdateChannel()
    {
        // A missing selection, an item that is not a ComboBoxItem, or a non-string Tag all give
        // "Stable".
        return (UpdateChannelComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Stable";
    }

    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = _localization.Get("Settings.FolderDialogTitle"),
            InitialDirectory = Directory.Exists(RecipesFolderTextBox.Text)
                ? RecipesFolderTextBox.Text
                : _settingsService.DefaultRecipesFolder,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            RecipesFolderTextBox.Text = dialog.FolderName;
        }
    }

    private void OpenRecipesFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so stray spaces around a valid path do not fail the Directory.Exists check;
        // GetFullPath then resolves a relative path against the current directory.
        var folder = (RecipesFolderTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            MessageBox.Show(this, _localization.Get("Settings.OpenFolderMissing"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.GetFullPath(folder),
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageBox.Show(this, _localization.Format("Settings.OpenFolderFailed", ex.Message), _localization.Get("Common.Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CheckUpdatesButton.IsEnabled = false;
            // Uses the trimmed, unsaved text box values and selected channel, so sources can be
            // tried before they are saved.
            await new UpdateInteractionService().CheckAndOfferUpdateAsync(
                this,
                UpdateSourceTextBox.Text.Trim(),
                FallbackUpdateSourceTextBox.Text.Trim(),
                GetSelectedUpdateChannel(),
                true);
            // Refreshes the display from the current settings after the check has run.
            UpdateLastCheckText();
        }
        finally
        {
            // In finally so the button comes back even if the update check throws.
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The readiness check applies only when the server is enabled and not already running:
        // enabled and Stopped asks, enabled and Running saves directly, and disabled never asks.
        if (WebServerEnabledCheckBox.IsChecked == true &&
            AppServices.WebServer.Status.State != WebServerState.Running &&
            !ConfirmPublicationReadiness())
        {
            return;
        }

        if (!TrySaveSettings())
        {
            return;
        }

        SavedSuccessfully = true;
        DialogResult = true;
    }

    private bool ConfirmPublicationReadiness()
    {
        // Loads recipes from the folder typed in the dialog, not the saved one, so the check
        // covers the folder about to be saved.
        var recipes = new RecipeService(_localization).LoadAllRecipes(RecipesFolderTextBox.Text.Trim()).Recipes;
        return PublicationValidationWindow.Confirm(this, recipes);
    }

    private bool TrySaveSettings()
    {
        // Checks run in a fixed order (folder, name, port, username, password match, password
        // presence); the first failure shows a warning, focuses its field where one is set, and
        // returns false with nothing saved.
        if (string.IsNullOrWhiteSpace(RecipesFolderTextBox.Text))
        {
            MessageBox.Show(_localization.Get("Settings.InvalidFolder"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(WebServerNameTextBox.Text))
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerInvalidName"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            WebServerNameTextBox.Focus();
            return false;
        }

        // Trimmed and limited to 1024 through 65535: " 8080 " passes, while "80" or "70000" is
        // rejected.
        if (!int.TryParse(WebServerPortTextBox.Text.Trim(), out var port) || port is < 1024 or > 65535)
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerInvalidPort"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            WebServerPortTextBox.Focus();
            return false;
        }

        var requiresAuthentication = WebServerRequireAuthenticationCheckBox.IsChecked == true;
        var username = WebServerUsernameTextBox.Text.Trim();
        if (requiresAuthentication && string.IsNullOrWhiteSpace(username))
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerInvalidUsername"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            WebServerUsernameTextBox.Focus();
            return false;
        }

        // Compared even when authentication is off, so mismatched boxes block saving in every
        // case.
        if (!string.Equals(WebServerPasswordBox.Password, WebServerPasswordConfirmBox.Password, StringComparison.Ordinal))
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerPasswordMismatch"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            WebServerPasswordConfirmBox.Focus();
            return false;
        }

        // An empty password box keeps the stored hash; typing a password replaces it. With
        // authentication on, no stored hash and an empty box, passwordHash is null or empty and
        // the next check rejects the save.
        var passwordHash = string.IsNullOrEmpty(WebServerPasswordBox.Password)
            ? _existingWebPasswordHash
            : WebPasswordService.Hash(WebServerPasswordBox.Password);
        if (requiresAuthentication && string.IsNullOrWhiteSpace(passwordHash))
        {
            MessageBox.Show(this, _localization.Get("Settings.WebServerPasswordRequired"), _localization.Get("Common.Warning"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            WebServerPasswordBox.Focus();
            return false;
        }

        try
        {
            var selectedLanguage = LanguageComboBox.SelectedItem as LanguageOption;
            // Builds a whole new settings object; every field the dialog does not edit is copied
            // from Current, so a property left out here would be saved with the value a new
            // AppSettings gives it.
            _settingsService.Save(new AppSettings
            {
                RecipesFolder = RecipesFolderTextBox.Text,
                PreferredLanguage = selectedLanguage?.Code,
                MainWindowLeft = _settingsService.Current.MainWindowLeft,
                MainWindowTop = _settingsService.Current.MainWindowTop,
                MainWindowWidth = _settingsService.Current.MainWindowWidth,
                MainWindowHeight = _settingsService.Current.MainWindowHeight,
                MainWindowMaximized = _settingsService.Current.MainWindowMaximized,
                TelemetryInstanceId = _settingsService.Current.TelemetryInstanceId,
                TelemetryInstallSent = _settingsService.Current.TelemetryInstallSent,
                LastTelemetryHeartbeat = _settingsService.Current.LastTelemetryHeartbeat,
                UpdateSource = UpdateSourceTextBox.Text,
                FallbackUpdateSource = FallbackUpdateSourceTextBox.Text,
                UpdateChannel = GetSelectedUpdateChannel(),
                CheckForUpdatesOnStartup = CheckForUpdatesOnStartupCheckBox.IsChecked == true,
                LastUpdateCheck = _settingsService.Current.LastUpdateCheck,
                LorvivikAccountRefreshToken = _settingsService.Current.LorvivikAccountRefreshToken,
                LorvivikAccountDisplayName = _settingsService.Current.LorvivikAccountDisplayName,
                StaticWebExportFolder = _settingsService.Current.StaticWebExportFolder,
                StaticWebSiteName = _settingsService.Current.StaticWebSiteName,
                StaticWebLanguageMode = _settingsService.Current.StaticWebLanguageMode,
                StaticWebBaseUrl = _settingsService.Current.StaticWebBaseUrl,
                StaticWebCreateZip = _settingsService.Current.StaticWebCreateZip,
                WebServer = new WebServerSettings
                {
                    IsEnabled = WebServerEnabledCheckBox.IsChecked == true,
                    AutoStart = WebServerAutoStartCheckBox.IsChecked == true,
                    FriendlyName = WebServerNameTextBox.Text.Trim(),
                    HttpPort = port,
                    NetworkInterfaceId = (WebServerInterfaceComboBox.SelectedItem as WebInterfaceChoice)?.Id ?? string.Empty,
                    RequireAuthentication = requiresAuthentication,
                    Username = username,
                    PasswordHash = passwordHash
                }
            });

            // Cleared only after a successful save, and the hash is remembered, so saving again
            // with empty boxes keeps the new password.
            WebServerPasswordBox.Clear();
            WebServerPasswordConfirmBox.Clear();
            _existingWebPasswordHash = passwordHash;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from building or saving the settings ends here; the password boxes and
            // _existingWebPasswordHash keep their earlier values.
            MessageBox.Show(_localization.Format("Settings.SaveFailed", ex.Message), _localization.Get("Common.Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Pairs a network interface id with its display label for the interface combo box; an empty Id
    /// means automatic choice.
    /// </summary>
    private sealed record WebInterfaceChoice(string Id, string DisplayName);
}
