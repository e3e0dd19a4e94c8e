/*
 * Resolves recipe step video references, opens them, and derives YouTube embed and thumbnail URLs
 * from them. Absolute http and https references pass through unchanged. Every other reference goes
 * through RecipePathResolver, which accepts only relative paths that resolve strictly inside the
 * recipe folder and throws InvalidDataException for the rest. YouTube ids are read from a youtu.be
 * path, from the last segment of a youtube.com /embed/ or /shorts/ path, or from the "v" query
 * parameter.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using JaldeNo.Models;

namespace JaldeNo.Services;

public class RecipeMediaService
{
    public bool HasVideo(RecipeStep step) => !string.IsNullOrWhiteSpace(step.Video);

    /// <summary>
    /// Shell execution hands the target to the operating system's default handler, and an unsafe
    /// local path throws from the resolver before anything is started.
    /// </summary>
    public void OpenStepVideo(Recipe recipe, RecipeStep step)
    {
        if (string.IsNullOrWhiteSpace(step.Video))
        {
            return;
        }

        var videoTarget = ResolveStepVideoTarget(recipe, step);
        Process.Start(new ProcessStartInfo
        {
            FileName = videoTarget,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// A blank video yields an empty string instead of reaching the path resolver, which would
    /// reject it and throw.
    /// </summary>
    public string ResolveStepVideoTarget(Recipe recipe, RecipeStep step)
    {
        if (string.IsNullOrWhiteSpace(step.Video))
        {
            return string.Empty;
        }

        return ResolveMediaTarget(recipe, step.Video);
    }

    public bool IsWebVideoTarget(string mediaReference)
    {
        return Uri.TryCreate(mediaReference, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public string GetDisplayVideoTarget(string mediaReference)
    {
        if (!IsWebVideoTarget(mediaReference))
        {
            return mediaReference;
        }

        if (TryCreateYouTubeEmbedUrl(mediaReference, out var embedUrl))
        {
            return embedUrl;
        }

        return mediaReference;
    }

    /// <summary>
    /// Returns null for anything without a YouTube id, so callers must handle a missing thumbnail.
    /// </summary>
    public string? GetVideoThumbnailUrl(string mediaReference)
    {
        if (!TryGetYouTubeVideoId(mediaReference, out var videoId))
        {
            return null;
        }

        return $"https://img.youtube.com/vi/{videoId}/hqdefault.jpg";
    }

    /// <summary>
    /// Local references may not be rooted or climb out of the recipe folder; such references throw
    /// rather than resolve.
    /// </summary>
    private static string ResolveMediaTarget(Recipe recipe, string mediaReference)
    {
        if (RecipePathResolver.IsExternalWebUrl(mediaReference))
        {
            return mediaReference;
        }

        return RecipePathResolver.ResolveLocalPath(recipe.FolderPath, mediaReference);
    }

    private static bool TryCreateYouTubeEmbedUrl(string mediaReference, out string embedUrl)
    {
        embedUrl = string.Empty;
        if (!Uri.TryCreate(mediaReference, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!TryGetYouTubeVideoId(mediaReference, out var videoId))
        {
            return false;
        }

        embedUrl = $"https://www.youtube.com/embed/{videoId}";
        return true;
    }

    private static bool TryGetYouTubeVideoId(string mediaReference, out string videoId)
    {
        videoId = string.Empty;
        if (!Uri.TryCreate(mediaReference, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        if (host.Contains("youtu.be"))
        {
            videoId = uri.AbsolutePath.Trim('/');
        }
        else if (host.Contains("youtube.com"))
        {
            if (uri.AbsolutePath.StartsWith("/embed/", StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase))
            {
                // Empty entries are dropped, so "/shorts/xyz/" still gives "xyz".
                var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                videoId = segments.LastOrDefault() ?? string.Empty;
            }
            else
            {
                // Other youtube.com paths depend on the "v" parameter, and when it is absent the
                // id stays empty and the method returns false.
                videoId = GetQueryValue(uri.Query, "v") ?? string.Empty;
            }
        }

        return !string.IsNullOrWhiteSpace(videoId);
    }

    private static string? GetQueryValue(string? query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // Parts without '=' are skipped and the first case-insensitive match wins.
        // Uri.UnescapeDataString does not turn '+' into a space.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }

            var name = Uri.UnescapeDataString(parts[0]);
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(parts[1]);
            }
        }

        return null;
    }
}

public static class RecipePathResolver
{
    public static bool IsExternalWebUrl(string reference)
    {
        return Uri.TryCreate(reference, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Blank values, web URLs and rooted references are rejected before any path is built.
    /// </summary>
    public static bool TryResolveLocalPath(string recipeFolder, string reference, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(recipeFolder)
            || string.IsNullOrWhiteSpace(reference)
            || IsExternalWebUrl(reference)
            || Path.IsPathRooted(reference))
            return false;

        try
        {
            // Trailing separators are trimmed so the root is compared in one form however the
            // folder was written.
            var root = Path.GetFullPath(recipeFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(root, reference));
            var relative = Path.GetRelativePath(root, target);
            // With folder C:\R, "media/a.jpg" gives "media\a.jpg" and is accepted, while
            // "../x.jpg" gives "..\x.jpg" and "." gives "."; both are rejected. A target on
            // another drive comes back rooted and is rejected too.
            if (relative == "." || relative == ".." ||
                relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
                relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal) ||
                Path.IsPathRooted(relative))
                return false;
            fullPath = target;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public static string ResolveLocalPath(string recipeFolder, string reference)
    {
        if (!TryResolveLocalPath(recipeFolder, reference, out var fullPath))
            throw new InvalidDataException("Unsafe recipe media path: " + reference);
        return fullPath;
    }

    /// <summary>
    /// Returns the reference in canonical forward-slash form, so "media/../img/a.jpg" becomes
    /// "img/a.jpg", and it throws for references the resolver rejects.
    /// </summary>
    public static string NormalizeRelativeReference(string recipeFolder, string reference)
    {
        var fullPath = ResolveLocalPath(recipeFolder, reference);
        return Path.GetRelativePath(Path.GetFullPath(recipeFolder), fullPath)
            .Replace(Path.DirectorySeparatorChar, '/')
            .Replace(Path.AltDirectorySeparatorChar, '/');
    }
}
