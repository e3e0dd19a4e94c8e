namespace JaldeNo.Services;

/// <summary>
/// Downloads web media into the recipe folder. The page the media came from is sent as Referer,
/// since some sites refuse image requests without it.
/// </summary>
public sealed class WebMediaDownloadService
{
    private static readonly HttpClient SharedHttp = new();
    private readonly HttpClient _http;
    private readonly LocalizationService _localization;

    public WebMediaDownloadService(HttpClient? http, LocalizationService localization)
    {
        _http = http ?? SharedHttp;
        _localization = localization;
    }

    /// <summary>
    /// Writes to a temporary file that is moved to targetPath only when complete, so a failed or
    /// cancelled download never leaves a partial file there.
    /// </summary>
    public async Task DownloadToFileAsync(string url, string targetPath, string refererUrl, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (Uri.TryCreate(refererUrl, UriKind.Absolute, out var referer))
            request.Headers.Referrer = referer;

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(_localization.Format("WebImport.DownloadFailed", url, (int)response.StatusCode), null, response.StatusCode);

        var temporaryPath = targetPath + ".part";
        try
        {
            await using (var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                await response.Content.CopyToAsync(output, cancellationToken);
            File.Move(temporaryPath, targetPath);
        }
        catch
        {
            File.Delete(temporaryPath);
            throw;
        }
    }
}
