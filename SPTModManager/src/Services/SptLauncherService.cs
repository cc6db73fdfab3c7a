/*
 * Runs a game launcher against an HTTP backend: it keeps a launcher config file in sync, calls the
 * server's launcher endpoints, tracks the logged-in profile, and starts the game executable with
 * that profile's token. The constructor loads the config, and SaveConfig rewrites it; SetAutoLogin
 * and RefreshServerRoutingAsync both save through it. Every server call goes through
 * ApiRequestAsync, which compresses the JSON body, sends the account id as session headers, and
 * passes the reply to DecodeValue to inflate it and unwrap a small envelope. LoginAsync fills
 * CurrentLogin, which the remove, wipe, metrics and launch methods require or read. ConnectAsync
 * sets BackendUrl and Editions. The remaining methods reset, back up or read local registry, temp
 * and log files.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Each instance keeps its own in-memory Config, BackendUrl, Editions and CurrentLogin; two
/// instances would share the config file on disk but not this state.
/// </summary>
public sealed class SptLauncherService
{
    /// <summary>
    /// A null naming policy keeps C# property names unchanged, so keys in the config file and in
    /// registry rewrites match the property casing exactly.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = null };
    /// <summary>
    /// Only RefreshServerRoutingAsync uses this, to ask which server URL an environment should use.
    /// </summary>
    private readonly LauncherRoutingService _routing = new();

    /// <summary>
    /// Property initializers run before this body, so the DefaultConfig() value assigned to Config
    /// below is immediately replaced by whatever LoadConfig settles on.
    /// </summary>
    public SptLauncherService() => LoadConfig();

    public LauncherConfig Config { get; private set; } = DefaultConfig();
    /// <summary>
    /// Replaced by ConnectAsync or RefreshServerRoutingAsync. LaunchGame passes this value to the
    /// game, so before any connect the game receives this default.
    /// </summary>
    public string BackendUrl { get; private set; } = "https://127.0.0.1:6969";
    public LauncherLoginResult? CurrentLogin { get; private set; }
    /// <summary>
    /// ConnectAsync replaces this list only with a non-empty "editions" array; otherwise these
    /// defaults remain.
    /// </summary>
    public List<string> Editions { get; private set; } =
        ["Standard", "Left Behind", "Prepare To Escape", "Edge Of Darkness", "Unheard"];

    /// <summary>
    /// Starts from a default and replaces it only when the file exists and deserializes to a
    /// non-null object. A read or parse error is logged and the default is kept instead of being
    /// thrown, so construction never fails here.
    /// </summary>
    public LauncherConfig LoadConfig()
    {
        var loaded = DefaultConfig();
        try
        {
            if (File.Exists(AppPaths.LauncherConfigFile))
            {
                var parsed = JsonSerializer.Deserialize<LauncherConfig>(
                    File.ReadAllText(AppPaths.LauncherConfigFile, Encoding.UTF8), _json);
                if (parsed != null)
                {
                    loaded = parsed;
                    // A file may omit the server block or leave fields blank; filling them here
                    // lets later code read Server.Url and Server.Name without null checks.
                    loaded.Server ??= new LauncherServerConfig();
                    if (string.IsNullOrWhiteSpace(loaded.Server.Url)) loaded.Server.Url = "https://127.0.0.1:6969";
                    if (string.IsNullOrWhiteSpace(loaded.Server.Name)) loaded.Server.Name = "SPT";
                    // GamePath is forced to the install root whatever the file says, matching the
                    // default and SaveConfig.
                    loaded.GamePath = AppPaths.InstallRoot;
                }
            }
        }
        catch (Exception ex) { AppLog.Write("Could not read SPT launcher config: " + ex.Message); }

        Config = loaded;
        return loaded;
    }

    public void SaveConfig(bool markFirstRunComplete = true)
    {
        // RefreshServerRoutingAsync passes false so an automatic URL change does not mark the
        // first run as finished.
        if (markFirstRunComplete) Config.FirstRun = false;
        Config.GamePath = AppPaths.InstallRoot;
        Config.Server ??= new LauncherServerConfig();
        Config.Server.Url = string.IsNullOrWhiteSpace(Config.Server.Url) ? "https://127.0.0.1:6969" : Config.Server.Url.Trim().TrimEnd('/');
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LauncherConfigFile)!);
        // The JSON goes to a .tmp sibling and is then moved over the real file, so a failed write
        // leaves the previous config in place.
        var temp = AppPaths.LauncherConfigFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(Config, _json), new UTF8Encoding(false));
        File.Move(temp, AppPaths.LauncherConfigFile, true);
    }

    /// <summary>
    /// Clears the session and restores the default endpoint and editions before reloading. A
    /// different environment's settings appear only if AppPaths.LauncherConfigFile now resolves to
    /// another file.
    /// </summary>
    public void ResetForActiveEnvironment()
    {
        CurrentLogin = null;
        BackendUrl = "https://127.0.0.1:6969";
        Editions = new List<string> { "Standard", "Left Behind", "Prepare To Escape", "Edge Of Darkness", "Unheard" };
        // Environment switches must display only the selected environment's launcher
        // endpoint and must never reuse the previous environment's credentials.
        LoadConfig();
    }
    /// <summary>
    /// Empty when any link in the chain is missing; TryAutoLoginAsync treats empty as "no saved
    /// profile".
    /// </summary>
    public string SavedUsername => Config.Server?.AutoLoginCreds?.Username?.Trim() ?? "";
    public string ServerUrl => (Config.Server?.Url ?? "https://127.0.0.1:6969").Trim().TrimEnd('/');

    /// <summary>
    /// Queries the remote configuration service and replaces this
    /// environment's launcher URL only when a valid server is advertised.
    /// Local-only targets and non-fatal remote failures preserve the saved URL.
    /// </summary>
    public async Task<LauncherRoutingRefreshResult> RefreshServerRoutingAsync(EvrivoEnvironmentKind kind, CancellationToken ct = default)
    {
        var resolution = await _routing.ResolveAsync(kind, ct);
        // When no remote route or no URL is returned, the result is (false, false, reason) and
        // config, session and BackendUrl stay untouched.
        if (!resolution.HasRemoteRoute || string.IsNullOrWhiteSpace(resolution.ServerUrl))
            return new LauncherRoutingRefreshResult(false, false, resolution.Reason);

        Config.Server ??= new LauncherServerConfig();
        // Only the saved URL is trimmed and stripped of its trailing slash before this
        // case-insensitive comparison; the resolved URL is compared as received.
        if (string.Equals(
                Config.Server.Url?.Trim().TrimEnd('/') ?? "",
                resolution.ServerUrl,
                StringComparison.OrdinalIgnoreCase))
        {
            return new LauncherRoutingRefreshResult(true, false, "already-current");
        }

        // The new URL is saved immediately, so it also survives restarts; FirstRun is left as it
        // was.
        Config.Server.Url = resolution.ServerUrl;
        SaveConfig(markFirstRunComplete: false);

        // The active launcher HTTP session is tied to the previous endpoint.
        // Clearing it forces an explicit reconnect/login against the received URL.
        CurrentLogin = null;
        // ServerUrl re-reads the just-saved URL in normalized form, so BackendUrl matches the
        // endpoint used for requests.
        BackendUrl = ServerUrl;
        AppLog.Write($"{EnvironmentService.DisplayName(kind)} launcher routing updated from remote configuration.");
        return new LauncherRoutingRefreshResult(true, true, "updated");
    }

    /// <summary>
    /// Sends a GET to the connect endpoint with no session. If the reply is a JSON object, the
    /// first non-blank string among backendUrl, backendURL and url becomes BackendUrl, with a
    /// trailing slash dropped; otherwise ServerUrl is used. The decoded result is returned as well,
    /// so DownloadBackgroundAsync can look for image URLs in it.
    /// </summary>
    public async Task<(object? Result, string BackendUrl)> ConnectAsync(CancellationToken ct = default)
    {
        var result = await ApiRequestAsync("/launcher/server/connect", null, null, HttpMethod.Get, ct);
        var url = ServerUrl;
        if (result is JsonElement root && root.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "backendUrl", "backendURL", "url" })
                if (root.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
                { url = p.GetString()!.TrimEnd('/'); break; }
            if (root.TryGetProperty("editions", out var ed) && ed.ValueKind == JsonValueKind.Array)
            {
                // Elements are converted with ToString, so numeric editions become text and blank
                // ones are dropped before the count check.
                var list = ed.EnumerateArray().Select(x => x.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                if (list.Count > 0) Editions = list;
            }
        }
        BackendUrl = url;
        return (result, url);
    }

    /// <summary>
    /// The reply may be a bare array, or an object holding a "profiles" or "data" array; any other
    /// shape yields an empty list. Blank usernames are dropped, and names that differ only in case
    /// collapse to the first one seen.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetProfilesAsync(CancellationToken ct = default)
    {
        var value = ToElement(await ApiRequestAsync("/launcher/profiles", null, null, HttpMethod.Get, ct));
        if (value.ValueKind == JsonValueKind.Object)
            foreach (var key in new[] { "profiles", "data" })
                if (value.TryGetProperty(key, out var child) && child.ValueKind == JsonValueKind.Array)
                { value = child; break; }
        if (value.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        return value.EnumerateArray().Select(ProfileUsername).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Makes three calls in order. Login returns an id. Get fetches the account using that id as
    /// the session. Info fetches profile details with the resolved account id. Only the missing-id
    /// case raises ProfileNotFoundException, which TryAutoLoginAsync relies on; network and HTTP
    /// errors propagate as InvalidOperationException.
    /// </summary>
    public async Task<LauncherLoginResult> LoginAsync(string username, CancellationToken ct = default)
    {
        username = username.Trim();
        if (username.Length == 0) throw new ArgumentException("Enter a profile name.");
        var payload = new Dictionary<string, string> { ["username"] = username };
        var idRaw = await ApiRequestAsync("/launcher/profile/login", payload, null, HttpMethod.Post, ct);
        var id = ExtractAccountId(ToElement(idRaw));
        // A reply of "FAILED" or an empty body both become an empty id through ValidateSession and
        // ExtractAccountId, and so land here.
        if (id.Length == 0) throw new ProfileNotFoundException($"SPT profile '{username}' was not found.");
        var accountJson = await ApiRequestAsync("/launcher/profile/get", payload, id, HttpMethod.Post, ct);
        var account = ElementToDictionary(ToElement(accountJson));
        var accountId = ExtractAccountId(ToElement(accountJson));
        // An id found in the account reply takes precedence; the login id is the fallback.
        if (accountId.Length == 0) accountId = id;
        var infoJson = await ApiRequestAsync("/launcher/profile/info", payload, accountId, HttpMethod.Post, ct);
        var info = ElementToDictionary(ToElement(infoJson));
        // The first non-null of these keys wins; with none present the edition is "Standard".
        var edition = GetString(account, "edition", "Edition", "wipe", "Wipe") ?? "Standard";
        CurrentLogin = new LauncherLoginResult(accountId, username, edition, account, info);
        // Success also persists the username for auto-login, which writes the config file.
        SetAutoLogin(username);
        return CurrentLogin;
    }

    /// <summary>
    /// Counts as a rejection only a JSON false, a JSON null, or the string "FAILED". An empty body
    /// gives an Undefined element, passes this check and goes on to login. The name is not checked
    /// here, so a blank name is sent to the server first and then fails in LoginAsync with
    /// ArgumentException.
    /// </summary>
    public async Task<LauncherLoginResult> RegisterAsync(string username, string edition, CancellationToken ct = default)
    {
        var payload = new Dictionary<string, string> { ["username"] = username.Trim(), ["edition"] = edition.Trim() };
        var raw = ToElement(await ApiRequestAsync("/launcher/profile/register", payload, null, HttpMethod.Post, ct));
        if (raw.ValueKind is JsonValueKind.False or JsonValueKind.Null || (raw.ValueKind == JsonValueKind.String && string.Equals(raw.GetString(), "FAILED", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("SPT rejected the new profile. The name may already exist or the edition may be unavailable.");
        return await LoginAsync(username, ct);
    }

    /// <summary>
    /// Requires a logged-in profile. It accepts a JSON true, the number 1, or the string "true" or
    /// "OK" in any case as success. Then it deletes the profile's local registry keys and logs out,
    /// which also clears the saved auto-login.
    /// </summary>
    public async Task RemoveProfileAsync(CancellationToken ct = default)
    {
        var login = CurrentLogin ?? throw new InvalidOperationException("No profile is logged in.");
        var raw = ToElement(await ApiRequestAsync("/launcher/profile/remove", new { username = login.Username }, login.AccountId, HttpMethod.Post, ct));
        if (!(raw.ValueKind == JsonValueKind.True || (raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out var n) && n == 1) || (raw.ValueKind == JsonValueKind.String && new[] { "true", "OK" }.Contains(raw.GetString(), StringComparer.OrdinalIgnoreCase))))
            throw new InvalidOperationException($"SPT did not remove profile '{login.Username}'.");
        RemoveProfileRegistryKeys(login.AccountId);
        Logout();
    }

    public async Task WipeProfileAsync(CancellationToken ct = default)
    {
        var login = CurrentLogin ?? throw new InvalidOperationException("No profile is logged in.");
        var raw = ToElement(await ApiRequestAsync("/launcher/profile/change/wipe", new { username = login.Username, edition = login.Edition }, login.AccountId, HttpMethod.Post, ct));
        // ToString on a string element returns its text, and on an empty reply returns "", so only
        // a reply reading OK (any case, quotes trimmed) passes.
        if (!string.Equals(raw.ToString().Trim('"'), "OK", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SPT did not wipe profile '{login.Username}'.");
        // Logging in again refreshes CurrentLogin with the post-wipe account and info
        // dictionaries.
        await LoginAsync(login.Username, ct);
    }

    /// <summary>
    /// Handles three reply shapes. An array gives its length. An object with a "mods",
    /// "loadedMods", "serverMods" or "data" array gives that array's length. Any other object gives
    /// its property count, so {"a":{},"b":{}} counts 2. Anything else returns 0.
    /// </summary>
    public async Task<int> GetLoadedModCountAsync(CancellationToken ct = default)
    {
        var raw = ToElement(await ApiRequestAsync("/launcher/server/loadedServerMods", null, null, HttpMethod.Get, ct));
        if (raw.ValueKind == JsonValueKind.Array) return raw.GetArrayLength();
        if (raw.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "mods", "loadedMods", "serverMods", "data" })
                if (raw.TryGetProperty(key, out var child) && child.ValueKind == JsonValueKind.Array)
                    return child.GetArrayLength();
            return raw.EnumerateObject().Count();
        }
        return 0;
    }

    /// <summary>
    /// Tries URLs taken from the connect result first, then four fixed paths. Relative candidates
    /// are joined to ServerUrl, and duplicates are skipped after that resolution. Each candidate
    /// gets a fresh client, and any failure is logged before moving to the next. The first
    /// image-like body returns; otherwise the result is null.
    /// </summary>
    public async Task<byte[]?> DownloadBackgroundAsync(object? connectResult = null, CancellationToken ct = default)
    {
        var candidates = new List<string>();
        var result = ToElement(connectResult);
        if (result.ValueKind == JsonValueKind.Object)
            foreach (var key in new[] { "background", "backgroundUrl", "backgroundURL", "image", "imageUrl", "imageURL", "launcherImage" })
                if (result.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
                    candidates.Add(p.GetString()!.Trim());
        candidates.AddRange(new[] { "/files/launcher/bg", "/files/launcher/background", "/launcher/background", "/launcher/image" });

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var url = candidate.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? candidate : ServerUrl + "/" + candidate.TrimStart('/');
            if (!seen.Add(url)) continue;
            try
            {
                using var http = CreateClient();
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.UserAgent.ParseAdd("EVRIVO-SPT-Launcher/" + AppIdentity.Version);
                req.Headers.Accept.ParseAdd("image/*");
                // Reading headers first lets the Content-Length check below reject a large body
                // before it is downloaded.
                using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    AppLog.Write($"Launcher background candidate returned HTTP {(int)response.StatusCode}: {url}");
                    continue;
                }
                // The 16 MiB cap is applied three times: to the declared length, to the received
                // bytes, and to the inflated bytes, since a missing header or decompression can
                // each exceed it.
                if (response.Content.Headers.ContentLength is > 16 * 1024 * 1024)
                {
                    AppLog.Write($"Launcher background candidate is too large: {url}");
                    continue;
                }

                var rawBackground = await response.Content.ReadAsByteArrayAsync(ct);
                if (rawBackground.Length == 0 || rawBackground.Length > 16 * 1024 * 1024) continue;
                // The client does no automatic decompression, so a compressed body arrives raw and
                // is inflated here.
                var inflated = Inflate(rawBackground);
                if (inflated.Length == 0 || inflated.Length > 16 * 1024 * 1024) continue;

                var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                if (!LooksLikeImage(inflated, contentType))
                {
                    var encoding = string.Join(",", response.Content.Headers.ContentEncoding);
                    AppLog.Write($"Launcher background candidate was not an image ({contentType}; encoding={encoding}): {url}");
                    continue;
                }

                AppLog.Write($"Launcher background loaded from server: {url} ({inflated.Length:N0} bytes)");
                return inflated;
            }
            catch (Exception ex) { AppLog.Write($"Launcher background candidate failed: {url} ({ex.Message})"); }
        }
        AppLog.Write("No valid launcher background image was returned by the SPT server.");
        return null;
    }

    private static bool LooksLikeImage(byte[] bytes, string contentType)
    {
        if (!string.IsNullOrWhiteSpace(contentType) && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return true;
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return true;
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return true;
        if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) return true;
        if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D) return true;
        if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return true;
        return false;
    }

    /// <summary>
    /// Reads the logged-in profile's info, or an empty dictionary when no one is logged in. Each
    /// number takes the first key present, and a missing or non-numeric value becomes 0. When no
    /// next-level value is found, NextExp copies CurrentExp: currexp "1500" with no nextlvl gives
    /// NextExp 1500.
    /// </summary>
    public LauncherMetrics Metrics()
    {
        var info = CurrentLogin?.ProfileInfo ?? new Dictionary<string, object?>();
        long ReadLong(params string[] keys) => long.TryParse(GetString(info, keys), out var v) ? v : 0L;
        var exp = ReadLong("currexp", "experience", "Experience");
        var prev = ReadLong("prevexp", "previousLevelExperience");
        var next = ReadLong("nextlvl", "nextLevelExperience");
        if (next == 0) next = exp;
        return new LauncherMetrics
        {
            Username = GetString(info, "username") ?? CurrentLogin?.Username ?? "",
            Nickname = GetString(info, "nickname", "Nickname", "username") ?? CurrentLogin?.Username ?? "",
            Side = (GetString(info, "side", "Side") ?? "").ToUpperInvariant(),
            Level = (int)ReadLong("currlvl", "level", "Level"),
            CurrentExp = exp,
            PreviousExp = prev,
            NextExp = next
        };
    }

    /// <summary>
    /// Requires a login, the game executable and the mod-loader folder under the install root. It
    /// passes the backend URL and the account-id token on the command line, then starts the process
    /// without a shell or window. It throws if Process.Start returns null.
    /// </summary>
    public Process LaunchGame()
    {
        var login = CurrentLogin ?? throw new InvalidOperationException("No profile is logged in.");
        var gamePath = ResolveGamePath();
        var executable = Path.Combine(gamePath, "EscapeFromTarkov.exe");
        if (!File.Exists(executable)) throw new FileNotFoundException("EscapeFromTarkov.exe was not found.", executable);
        if (!Directory.Exists(Path.Combine(gamePath, "BepInEx"))) throw new InvalidOperationException("The selected folder does not appear to be an SPT installation:\n" + gamePath);
        // BackendUrl comes from the last ConnectAsync or routing refresh; without either it is the
        // default address.
        var config = "{'BackendUrl':'" + BackendUrl + "','MatchingVersion':'live','Version':'live'}";
        // ValidateSession throws if the id has characters outside printable ASCII, so a malformed
        // id never reaches the command line.
        var token = ValidateSession(login.AccountId);
        var args = $"-force-gfx-jobs native -token={token} -config=\"{config}\"";
        AppLog.Write("Starting SPT game for selected profile.");
        return Process.Start(new ProcessStartInfo(executable, args)
        {
            WorkingDirectory = gamePath,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("EscapeFromTarkov.exe did not start.");
    }

    /// <summary>
    /// Calls ConnectAsync first so BackendUrl and Editions are current before login. Only
    /// ProfileNotFoundException clears the saved name and returns false; connection and other
    /// errors propagate and keep the saved name.
    /// </summary>
    public async Task<bool> TryAutoLoginAsync(CancellationToken ct = default)
    {
        var username = SavedUsername;
        if (username.Length == 0) return false;
        try { await ConnectAsync(ct); await LoginAsync(username, ct); return true; }
        catch (ProfileNotFoundException) { SetAutoLogin(null); return false; }
    }

    /// <summary>
    /// Clearing auto-login saves the config, which also marks the first run complete.
    /// </summary>
    public void Logout()
    {
        CurrentLogin = null;
        SetAutoLogin(null);
    }

    public void SetAutoLogin(string? username)
    {
        // A null or whitespace name disables auto-login and removes the stored credentials; any
        // other name is stored untrimmed.
        Config.UseAutoLogin = !string.IsNullOrWhiteSpace(username);
        // Server is non-null here because LoadConfig and DefaultConfig always supply one.
        Config.Server!.AutoLoginCreds = string.IsNullOrWhiteSpace(username) ? null : new LauncherAutoLogin { Username = username };
        SaveConfig(true);
    }

    /// <summary>
    /// Reads the install root directly rather than Config.GamePath; every load and save forces
    /// GamePath to this same root anyway.
    /// </summary>
    public string ResolveGamePath() => Path.GetFullPath(AppPaths.InstallRoot);
    /// <summary>
    /// Copies the registry file to a backup stamped with local time to the second, then replaces
    /// the original with an empty object. It returns the backup path, or null with no changes when
    /// the registry does not exist. Two calls within the same second overwrite the same backup.
    /// </summary>
    public string? ClearAllGameSettings()
    {
        var registry = Path.Combine(AppPaths.SptRoot, "user", "sptRegistry", "registry.json");
        if (!File.Exists(registry)) return null;
        var backup = Path.Combine(Path.GetDirectoryName(registry)!, $"registry.backup_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        File.Copy(registry, backup, true);
        File.WriteAllText(registry, "{}\n");
        return backup;
    }

    public void CleanTempFiles()
    {
        var appdata = Path.Combine(AppPaths.SptRoot, "user", "sptappdata");
        // A recursive delete; a locked file makes it throw to the caller, which may leave the
        // folder partly removed.
        if (Directory.Exists(appdata)) Directory.Delete(appdata, true);
    }

    /// <summary>
    /// Scans five roots recursively for .log and .txt files in any case and removes duplicate paths
    /// ignoring case. This matters where "Logs" and "logs" resolve to one folder. The newest 30 by
    /// write time are concatenated, each under a header line with its path.
    /// </summary>
    public string CollectLogs()
    {
        var roots = new[] { Path.Combine(AppPaths.InstallRoot, "Logs"), Path.Combine(AppPaths.InstallRoot, "logs"), Path.Combine(AppPaths.SptRoot, "user", "logs"), Path.Combine(AppPaths.SptRoot, "logs"), AppPaths.AppDataDirectory };
        var files = roots.Where(Directory.Exists).SelectMany(r => Directory.EnumerateFiles(r, "*", SearchOption.AllDirectories))
            .Where(p => Path.GetExtension(p).Equals(".log", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(p).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(File.GetLastWriteTimeUtc).Take(30);
        var sb = new StringBuilder();
        foreach (var f in files)
        {
            // Keep support bundles and diagnostic copy/save operations responsive,
            // even if hundreds of megabytes of historical logs are present.
            if (sb.Length >= 8 * 1024 * 1024) break;
            try
            {
                var text = File.ReadAllText(f);
                if (text.Length > 2 * 1024 * 1024) text = text[..(2 * 1024 * 1024)];
                sb.AppendLine().AppendLine("===== " + f + " =====").Append(text);
            }
            catch { }
        }
        return sb.Length == 0 ? "No EVRIVO/SPT log files were found." : sb.ToString();
    }

    /// <summary>
    /// Removes only registry entries that SPT has associated with the logged-out
    /// account id. Unrelated settings and their original keys are preserved.
    /// </summary>
    private int RemoveProfileRegistryKeys(string profileId)
    {
        var path = Path.Combine(AppPaths.SptRoot, "user", "sptRegistry", "registry.json");
        if (!File.Exists(path)) return 0;
        try
        {
            var registry = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new();
            // Uses a case-insensitive substring match, so any key containing the account id
            // anywhere is removed.
            var matches = registry.Keys.Where(k => k.Contains(profileId, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var key in matches) registry.Remove(key);
            // Values stay as the parsed JsonElements, so entries that are kept are written back
            // with their content unchanged.
            File.WriteAllText(path, JsonSerializer.Serialize(registry, _json));
            return matches.Count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Every server call comes through here. An optional session is validated and sent both as a
    /// PHPSESSID cookie and as a SessionId header. A payload is serialized as JSON and
    /// zlib-compressed. A non-success status throws with the decoded body. Timeouts and transport
    /// errors become an "offline" InvalidOperationException, while cancellation by the caller's
    /// token propagates as-is.
    /// </summary>
    private async Task<object?> ApiRequestAsync(string endpoint, object? payload, string? session, HttpMethod method, CancellationToken ct)
    {
        using var client = CreateClient();
        using var request = new HttpRequestMessage(method, ServerUrl + endpoint);
        request.Headers.UserAgent.ParseAdd("EVRIVO-SPT-Launcher/" + AppIdentity.Version);
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.AcceptEncoding.ParseAdd("deflate");

        // EscapeFromTarkov PHPSESSID expects the account id here
        if (!string.IsNullOrWhiteSpace(session))
        {
            var validated = ValidateSession(session);
            request.Headers.Add("Cookie", "PHPSESSID=" + validated);
            request.Headers.Add("SessionId", validated);
        }
        if (payload != null)
        {
            var raw = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, new JsonSerializerOptions { PropertyNamingPolicy = null }));
            using var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream readable after the compressor is disposed, and that
            // disposal flushes the compressed trailer, so ToArray must come after the using block.
            using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, true)) z.Write(raw);
            request.Content = new ByteArrayContent(ms.ToArray());
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Content.Headers.ContentEncoding.Add("deflate");
        }
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var raw = await response.Content.ReadAsByteArrayAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"SPT server returned HTTP {(int)response.StatusCode}: {DecodeText(raw)}");
            return DecodeValue(raw);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("The server is offline right now.", ex); }
        catch (HttpRequestException ex) { throw new InvalidOperationException("The server is offline right now.", ex); }
    }

    /// <summary>
    /// A new client per call, with a 15-second timeout and automatic decompression off, so Inflate
    /// handles compressed replies itself.
    /// </summary>
    private static HttpClient CreateClient()
    {
        return new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Returns null for an empty or whitespace body. Otherwise it inflates, decodes UTF-8, strips a
    /// BOM and parses. Callers therefore get a JsonElement, a plain string or null.
    /// </summary>
    private static object? DecodeValue(byte[] raw)
    {
        if (raw.Length == 0) return null;
        var inflated = Inflate(raw);
        var text = Encoding.UTF8.GetString(inflated).TrimStart('\uFEFF').Trim();
        if (text.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Cloning lets the element outlive the disposed document.
            var clone = doc.RootElement.Clone();
            if (clone.ValueKind == JsonValueKind.Object)
                foreach (var envelope in new[] { "data", "response", "body" })
                    if (clone.TryGetProperty(envelope, out var data) && clone.EnumerateObject().Count() <= 4)
                        return data.Clone();
            return clone;
        }
        catch { return text.Trim('"'); }
    }

    private static string DecodeText(byte[] raw)
    {
        // Used only to build error messages, so any decoding failure yields an empty string
        // instead of throwing.
        try { return DecodeValue(raw)?.ToString() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Tries zlib, raw deflate and gzip in that order; the first that yields non-empty output wins.
    /// When every decoder throws or yields nothing, the input is returned unchanged.
    /// </summary>
    private static byte[] Inflate(byte[] raw)
    {
        foreach (var mode in new[] { 0, 1, 2 })
        {
            try
            {
                using var input = new MemoryStream(raw);
                using Stream z = mode == 0 ? new ZLibStream(input, CompressionMode.Decompress) : mode == 1 ? new DeflateStream(input, CompressionMode.Decompress) : new GZipStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                z.CopyTo(output);
                if (output.Length > 0) return output.ToArray();
            }
            catch { }
        }
        return raw;
    }

    /// <summary>
    /// A null value becomes default(JsonElement), whose kind is Undefined, so every ValueKind check
    /// in the callers is false. A string from DecodeValue's fallback becomes a JSON string element.
    /// </summary>
    private static JsonElement ToElement(object? value) => value is JsonElement e ? e : value == null ? default : JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Trims whitespace and then quotes, so "\"abc123\"" becomes abc123. Empty text or "FAILED" in
    /// any case maps to "". Any character outside 32–126 throws, because the result goes into HTTP
    /// headers and the game command line.
    /// </summary>
    private static string ValidateSession(string? value)
    {
        var text = (value ?? "").Trim().Trim('"');
        if (text.Length == 0 || text.Equals("FAILED", StringComparison.OrdinalIgnoreCase)) return "";
        if (text.Any(ch => ch < 32 || ch > 126)) throw new InvalidOperationException("SPT returned an invalid profile token.");
        return text;
    }

    /// <summary>
    /// A string element is returned as is. For an object, the first non-blank string among the name
    /// keys wins; failing that, the search recurses into account, profile or data wrappers, so
    /// {"profile":{"nickname":"x"}} gives "x". Any other shape gives "".
    /// </summary>
    private static string ProfileUsername(JsonElement p)
    {
        if (p.ValueKind == JsonValueKind.String) return p.GetString() ?? "";
        if (p.ValueKind != JsonValueKind.Object) return "";
        foreach (var key in new[] { "username", "Username", "userName", "nickname", "Nickname", "name", "Name" })
            if (p.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())) return value.GetString()!;
        foreach (var wrapper in new[] { "account", "profile", "data" })
            if (p.TryGetProperty(wrapper, out var child) && ProfileUsername(child) is { Length: > 0 } nested) return nested;
        return "";
    }

    private static string ExtractAccountId(JsonElement p)
    {
        if (p.ValueKind == JsonValueKind.String) return ValidateSession(p.GetString());
        if (p.ValueKind != JsonValueKind.Object) return "";

        foreach (var key in new[] { "id", "_id", "profileId", "profileID", "sessionId" })
            if (p.TryGetProperty(key, out var value) && ValidateSession(value.ToString()) is { Length: > 0 } id)
                return id;

        // Wrappers are searched only after no direct key matched, so {"data":{"_id":"a1"}} yields
        // "a1".
        foreach (var wrapper in new[] { "account", "profile", "data" })
            if (p.TryGetProperty(wrapper, out var child) && ExtractAccountId(child) is { Length: > 0 } nested)
                return nested;

        return "";
    }

    private static Dictionary<string, object?> ElementToDictionary(JsonElement e)
    {
        // Values deserialized into object? arrive as JsonElement, which GetString unwraps; a
        // non-object or unparsable element gives an empty dictionary.
        try { return e.ValueKind == JsonValueKind.Object ? JsonSerializer.Deserialize<Dictionary<string, object?>>(e.GetRawText()) ?? new() : new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Returns the first key with a non-null value; a JSON string element gives its text, and other
    /// elements give their JSON text, so 12 becomes "12".
    /// </summary>
    private static string? GetString(Dictionary<string, object?> dict, params string[] keys)
    {
        foreach (var key in keys)
            if (dict.TryGetValue(key, out var value) && value != null) return value is JsonElement je ? je.ToString() : value.ToString();
        return null;
    }

    /// <summary>
    /// Server is always created so code that dereferences Config.Server works even when no file was
    /// read.
    /// </summary>
    private static LauncherConfig DefaultConfig() => new() { GamePath = AppPaths.InstallRoot, Server = new LauncherServerConfig() };
}
