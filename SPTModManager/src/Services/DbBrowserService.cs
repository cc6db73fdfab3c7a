/*
 * Lists the immediate children of a folder in a remote database. It first fetches a JSON include
 * index from the database root and derives folders and files from its path lists; that index is
 * cached per root. On a 404 or a null result, the service instead scrapes href links from the
 * server's HTML directory listing. Both paths return folders first, then files, with embedded
 * numbers compared by value.
 */
using System.Net;
using System.Text.RegularExpressions;
using SPTModManager.Models;

namespace SPTModManager.Services;

public sealed class DbBrowserService
{
    private readonly NetworkService _network = new(false);
    private string? _cachedIndexRoot;
    private DbIncludeIndex? _cachedIndex;

    public async Task<IReadOnlyList<DbEntry>> GetChildrenAsync(string relativeFolder, CancellationToken ct = default)
    {
        // The folder is normalized to end with '/', or to "" for the root, so later code can
        // append child names to it directly.
        var folder = Normalize(relativeFolder, true);
        var index = await GetIncludeIndexAsync(ct);
        if (index is not null)
            return BuildChildrenFromIndex(folder, index);

        return await GetChildrenFromDirectoryListingAsync(folder, ct);
    }

    private async Task<DbIncludeIndex?> GetIncludeIndexAsync(CancellationToken ct)
    {
        var databaseRoot = ModSyncService.DatabaseRoot;
        // Roots are compared ignoring case. A 404 or null fetch is not cached, so the index is
        // requested again on the next call.
        if (string.Equals(_cachedIndexRoot, databaseRoot, StringComparison.OrdinalIgnoreCase)
            && _cachedIndex is not null)
            return _cachedIndex;

        var url = databaseRoot + "manifests/db_include_index.json";
        DbIncludeIndex? index;
        try
        {
            index = await _network.GetJsonAsync<DbIncludeIndex>(url, "EVRIVO-DBBrowser/" + AppIdentity.Version, ct);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (index is null)
            return null;

        _cachedIndexRoot = databaseRoot;
        _cachedIndex = index;
        return index;
    }

    private static IReadOnlyList<DbEntry> BuildChildrenFromIndex(string relativeFolder, DbIncludeIndex index)
    {
        var folder = Normalize(relativeFolder, true).Trim('/');
        // With folder "mods" the prefix is "mods/". A file "mods/a/b.dll" then yields folder child
        // "a" at "mods/a/", while "mods/c.txt" yields file "c.txt".
        var prefix = folder.Length == 0 ? "" : folder + "/";
        var folders = new Dictionary<string, DbEntry>(StringComparer.OrdinalIgnoreCase);

        void AddFolderPath(string raw)
        {
            var path = Normalize(raw, true).Trim('/');
            if (path.Length == 0 || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return;

            var remainder = path[prefix.Length..];
            if (remainder.Length == 0)
                return;

            var separator = remainder.IndexOf('/');
            var childName = separator >= 0 ? remainder[..separator] : remainder;
            if (childName.Length == 0)
                return;

            var childPath = Normalize(prefix + childName, true);
            // TryAdd keeps the first entry, so a folder listed explicitly and also reached through
            // nested files appears once, whatever its letter case.
            folders.TryAdd(childPath, new DbEntry(childName, childPath, true));
        }

        var files = new Dictionary<string, DbEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in index.Folders ?? new List<string>())
            AddFolderPath(directory);

        foreach (var file in index.Files ?? new List<DbIncludeIndexFile>())
        {
            var name = Normalize(file.Name).Trim('/');
            if (name.Length == 0 || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var remainder = name[prefix.Length..];
            if (remainder.Length == 0)
                continue;

            var separator = remainder.IndexOf('/');
            if (separator >= 0)
            {
                // A file deeper than one level shows only that its top child folder exists.
                AddFolderPath(prefix + remainder[..separator]);
                continue;
            }

            var path = Normalize(prefix + remainder);
            files.TryAdd(path, new DbEntry(remainder, path, false));
        }

        return folders.Values.Concat(files.Values)
            .OrderByDescending(x => x.IsFolder)
            .ThenBy(x => NaturalKey(x.Name), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task<IReadOnlyList<DbEntry>> GetChildrenFromDirectoryListingAsync(string folder, CancellationToken ct)
    {
        var html = await _network.GetStringAsync(ModSyncService.BuildDbUrl(folder), "EVRIVO-DirBrowser/" + AppIdentity.Version, ct);
        var results = new List<DbEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in LinkRegex.Matches(html))
        {
            var raw = WebUtility.HtmlDecode(match.Groups[1].Value);
            // Only relative links are kept: parent and self links, query or fragment links, rooted
            // paths and absolute URLs are skipped.
            if (raw is "../" or "./" || raw.StartsWith('?') || raw.StartsWith('#') || raw.StartsWith('/') ||
                raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                continue;

            var decoded = Uri.UnescapeDataString(raw);
            // A trailing '/' in the decoded link marks a folder, so "Sub%20Dir/" becomes the
            // folder "Sub Dir".
            var isFolder = decoded.EndsWith('/');
            var clean = decoded.Trim('/');
            if (string.IsNullOrWhiteSpace(clean) || clean is "." or "..")
                continue;

            var entry = Normalize(string.IsNullOrEmpty(folder) ? decoded : folder + decoded, isFolder);
            // Duplicate links, compared by normalized path and ignoring case, are added only once.
            if (!seen.Add(entry))
                continue;

            results.Add(new DbEntry(clean, entry, isFolder));
        }

        return results
            .OrderByDescending(x => x.IsFolder)
            .ThenBy(x => NaturalKey(x.Name), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static readonly Regex LinkRegex = new("href=\"([^\"]+)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Converts backslashes to '/', trims whitespace, drops empty segments and adds a trailing '/'
    /// for folders, so "\a\\b\" becomes "a/b/". Any "." or ".." segment makes the whole result "",
    /// as does empty input.
    /// </summary>
    public static string Normalize(string? value, bool isFolder = false)
    {
        var text = (value ?? "").Replace('\\', '/').Trim();
        isFolder |= text.EndsWith('/');
        var parts = text.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p == "." || p == ".."))
            return "";
        var clean = string.Join('/', parts);
        return clean.Length == 0 ? "" : clean + (isFolder ? "/" : "");
    }

    /// <summary>
    /// Pads each run of digits to 16 characters so that "file2" (file0000000000000002) sorts before
    /// "file10".
    /// </summary>
    private static string NaturalKey(string value) => Regex.Replace(value, "\\d+", m => m.Value.PadLeft(16, '0'));
}
