/*
 * Checks a JSON release document for a newer version. CheckAsync downloads it, reads the version
 * from "version" or else "tag_name" and the link from "url" or else "html_url", then compares the
 * version with this assembly's Major.Minor.Build through CompareSemver. Network, timeout and JSON
 * parse failures propagate to the caller as exceptions, while a missing version yields a no-update
 * Result with a message.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AutoFlowMacro.UI.Services;

public static class UpdateCheckService
{
    public sealed record Result(bool HasUpdate, string LatestVersion, string DownloadUrl, string Message);

    /// <summary>
    /// Fetches release information from the given URL and compares its version
    /// with the version of this assembly.
    /// </summary>
    public static async Task<Result> CheckAsync(string url, CancellationToken ct = default)
    {
        // A new client is created for each call, and the 5-second timeout surfaces as an exception
        // from GetStringAsync.
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(5);
        http.DefaultRequestHeaders.Add("User-Agent", "AutoFlowMacro/1.0");

        string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        string? tag = null;
        string downloadUrl = string.Empty;

        // 1. Extract version tag
        if (root.TryGetProperty("version", out var vEl) && vEl.ValueKind == JsonValueKind.String)
        {
            tag = vEl.GetString();
        }
        else if (root.TryGetProperty("tag_name", out var tagEl) && tagEl.ValueKind == JsonValueKind.String)
        {
            tag = tagEl.GetString();
        }

        // 2. Extract download URL
        if (root.TryGetProperty("url", out var uEl) && uEl.ValueKind == JsonValueKind.String)
        {
            downloadUrl = uEl.GetString() ?? string.Empty;
        }
        else if (root.TryGetProperty("html_url", out var hurlEl) && hurlEl.ValueKind == JsonValueKind.String)
        {
            downloadUrl = hurlEl.GetString() ?? string.Empty;
        }
        // Only an https link is kept: the About dialog hands it to the shell, which would launch a
        // local file or program as readily as it opens a web page.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var link) || link.Scheme != Uri.UriSchemeHttps)
        {
            downloadUrl = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(tag))
        {
            return new Result(false, string.Empty, string.Empty, "No version field in response");
        }

        // "v1.2.3" and "V1.2.3" both become "1.2.3".
        tag = tag.TrimStart('v', 'V');
        var current = typeof(UpdateCheckService).Assembly.GetName().Version;
        // If the assembly has no version, this string is "..", and every part then compares as 0.
        string currentS = $"{current?.Major}.{current?.Minor}.{current?.Build}";
        bool newer = CompareSemver(tag, currentS) > 0;
        return new Result(newer, tag, downloadUrl,
            newer ? "Update available: v" + tag : "Up to date");
    }

    /// <summary>
    /// Compares dot-separated parts numerically and treats missing or unparsable parts as 0, so
    /// "1.2" equals "1.2.0" and "1.10.0" is newer than "1.9.5"; the result is -1, 0 or 1.
    /// </summary>
    private static int CompareSemver(string a, string b)
    {
        string[] pa = a.Split('.');
        string[] pb = b.Split('.');
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int ai = i < pa.Length && int.TryParse(SplitSuffix(pa[i]), out var va) ? va : 0;
            int bi = i < pb.Length && int.TryParse(SplitSuffix(pb[i]), out var vb) ? vb : 0;
            if (ai != bi)
            {
                return ai < bi ? -1 : 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Drops a pre-release suffix, turning "3-beta" into "3", so "1.2.3-beta" compares equal to
    /// "1.2.3".
    /// </summary>
    private static string SplitSuffix(string s)
    {
        int i = s.IndexOf('-');
        return i >= 0 ? s[..i] : s;
    }
}
