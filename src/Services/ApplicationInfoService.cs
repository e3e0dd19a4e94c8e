using System.Reflection;

namespace JaldeNo.Services;

/// <summary>
/// The program's version as shown in Settings.
/// </summary>
public static class ApplicationInfoService
{
    /// <summary>
    /// The informational version carries the full release version (e.g. a preview suffix) that
    /// the numeric assembly version lacks.
    /// </summary>
    public static string GetVersion()
    {
        var assembly = typeof(ApplicationInfoService).Assembly;
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? string.Empty;
    }
}
