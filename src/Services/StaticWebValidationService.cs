/*
 * Checks a generated static site for local links that lead nowhere. It reads every .html file
 * under the root and finds double-quoted href and src values. Each value is HTML-decoded, and
 * empty, anchor-only, query-only, http(s), mailto, tel and data references are skipped. The query
 * and fragment are stripped from what remains. A reference is recorded as an issue if it is empty
 * after stripping, starts with "/", cannot be resolved, resolves outside the root, or names
 * neither a file nor a directory. The result carries page count, checked count and issues, and
 * StaticWebValidationException can wrap such an issue list.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace JaldeNo.Services;

public sealed class StaticWebValidationException : Exception
{
    public StaticWebValidationException(IReadOnlyList<StaticWebValidationIssue> issues)
        : base("The generated website contains invalid local references.")
    {
        Issues = issues;
    }

    public IReadOnlyList<StaticWebValidationIssue> Issues { get; }
}

public sealed partial class StaticWebValidationService
{
    public StaticWebValidationResult Validate(string rootFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);

        // Trailing separators are trimmed so the prefix ends in exactly one, e.g. "C:\site\" gives
        // root "C:\site" and prefix "C:\site\", which keeps "C:\site2\x" from passing the prefix
        // test.
        var root = Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootPrefix = root + Path.DirectorySeparatorChar;
        var issues = new List<StaticWebValidationIssue>();
        // Counts only references that survive ShouldSkip, including those later reported as
        // issues.
        var checkedReferences = 0;
        var htmlFiles = Directory.EnumerateFiles(root, "*.html", SearchOption.AllDirectories).ToList();

        foreach (var pagePath in htmlFiles)
        {
            var html = File.ReadAllText(pagePath);
            // Gives the page as a root-relative path with forward slashes, e.g. "blog/index.html".
            var pageReference = Path.GetRelativePath(root, pagePath).Replace('\\', '/');

            foreach (Match match in LocalReferenceRegex().Matches(html))
            {
                // Attribute values are HTML-decoded before any checks, so "&amp;" in a link is
                // compared as "&".
                var rawReference = WebUtility.HtmlDecode(match.Groups[1].Value).Trim();
                if (ShouldSkip(rawReference))
                {
                    continue;
                }

                checkedReferences++;
                var reference = RemoveQueryAndFragment(rawReference);
                // Root-absolute paths are reported rather than resolved, since only page-relative
                // references are checked.
                if (string.IsNullOrWhiteSpace(reference) || reference.StartsWith('/') || !TryResolveTarget(pagePath, reference, root, rootPrefix, out var target))
                {
                    issues.Add(new StaticWebValidationIssue(pageReference, rawReference));
                    continue;
                }

                // A directory counts as a valid target, so a link to "docs/" passes if that folder
                // exists.
                if (!File.Exists(target) && !Directory.Exists(target))
                {
                    issues.Add(new StaticWebValidationIssue(pageReference, rawReference));
                }
            }
        }

        return new StaticWebValidationResult(htmlFiles.Count, checkedReferences, issues);
    }

    private static bool TryResolveTarget(string pagePath, string reference, string root, string rootPrefix, out string target)
    {
        try
        {
            // Percent-escapes are decoded first, so "my%20photo.jpg" is looked up as "my
            // photo.jpg", and GetFullPath collapses any "../" against the page's folder.
            var unescaped = Uri.UnescapeDataString(reference).Replace('/', Path.DirectorySeparatorChar);
            target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pagePath)!, unescaped));
            // Containment is compared case-insensitively; the root itself is accepted as well as
            // anything below it.
            return string.Equals(target, root, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or UriFormatException)
        {
            // A malformed path is treated as unresolvable, so the caller records it as an issue
            // instead of throwing.
            target = string.Empty;
            return false;
        }
    }

    private static bool ShouldSkip(string reference)
    {
        return string.IsNullOrWhiteSpace(reference)
            || reference.StartsWith('#')
            || reference.StartsWith('?')
            || reference.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || reference.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || reference.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            || reference.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
            || reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    private static string RemoveQueryAndFragment(string reference)
    {
        // Cuts at whichever of '?' or '#' comes first, e.g. "a.html?x=1#top" becomes "a.html".
        var queryIndex = reference.IndexOfAny(['?', '#']);
        return queryIndex >= 0 ? reference[..queryIndex] : reference;
    }

    /// <summary>
    /// Matches only double-quoted, non-empty values; group 1 holds the raw attribute text.
    /// </summary>
    [GeneratedRegex(@"(?:href|src)\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LocalReferenceRegex();
}

/// <summary>
/// A reference on a page (path relative to the site root) that points at nothing inside the site.
/// </summary>
public sealed record StaticWebValidationIssue(string Page, string Reference);

/// <summary>
/// PageCount is the number of HTML files scanned, and CheckedReferenceCount is the number of
/// references that were not skipped.
/// </summary>
public sealed record StaticWebValidationResult(int PageCount, int CheckedReferenceCount, IReadOnlyList<StaticWebValidationIssue> Issues);
