/*
 * Settings record with no logic of its own: it holds language, window bounds, telemetry and
 * update-check state, account fields, web server options and static web export options. Each
 * default comes from its property initializer.
 */
namespace JaldeNo.Models;

public class AppSettings
{
    /// <summary>
    /// This property has no initializer, so unlike the other string settings it starts out null.
    /// </summary>
    public string PreferredLanguage { get; set; }
    public string RecipesFolder { get; set; } = string.Empty;
    public string TelemetryInstanceId { get; set; } = string.Empty;
    /// <summary>
    /// The four bounds are nullable so that a missing value can be told apart from zero. This
    /// matches the nullable parameters of WindowLayoutService.RestoreMainWindowBounds, which skips
    /// null and non-finite values.
    /// </summary>
    public double? MainWindowLeft { get; set; }
    public double? MainWindowTop { get; set; }
    public double? MainWindowWidth { get; set; }
    public double? MainWindowHeight { get; set; }
    public bool MainWindowMaximized { get; set; }
    public bool TelemetryInstallSent { get; set; }
    public DateTime? LastTelemetryHeartbeat { get; set; }
    public bool CheckForUpdatesOnStartup { get; set; }
    public string UpdateSource { get; set; } = "http://updates.example/aktualizace/srr/";
    public string FallbackUpdateSource { get; set; } = @"\\fileserver.example\web\soft\aktualizace\srr";
    public string UpdateChannel { get; set; } = "Stable";
    public DateTime? LastUpdateCheck { get; set; }
    public string LorvivikAccountRefreshToken { get; set; } = string.Empty;
    public string LorvivikAccountDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Initialized with new(), so a freshly constructed instance has a WebServer object to read
    /// from.
    /// </summary>
    public WebServerSettings WebServer { get; set; } = new();
    public string StaticWebExportFolder { get; set; } = string.Empty;
    public string StaticWebSiteName { get; set; } = "JaldeNo";
    public string StaticWebLanguageMode { get; set; } = "Both";
    public string StaticWebBaseUrl { get; set; } = string.Empty;
    public bool StaticWebCreateZip { get; set; } = true;
}
