// Stand-in for the SPT server (SPT.Server.exe), for the launcher API only: it answers the launcher routes in
// zlib-compressed JSON from profiles kept in <install>/SPT/user/profiles/<id>.json, and logs logins to
// <install>/SPT/user/logs/spt/ as "[ws] player: <name> (<id>) has connected".
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

// Handles one request at a time in a single loop: it inflates any zlib body to JSON, finds the
// session profile by the id in the SessionId header or PHPSESSID cookie, builds the route's result
// and sends it back deflated, as "null" with 404 for unknown paths, while the background image
// goes out uncompressed. Every lookup rereads all profile files from disk, so edits made while it
// runs are seen. Registering and wiping accept only the listed editions and reset the characters
// to an empty pmc, and the port comes from http.json when that file exists, else 6969.
var install = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, ".."));
var spt = Path.Combine(install, "SPT");
var profiles = Path.Combine(spt, "user", "profiles");
var httpConfig = Path.Combine(spt, "SPT_Data", "configs", "http.json");
var port = File.Exists(httpConfig) && JsonNode.Parse(File.ReadAllText(httpConfig))?["port"] is JsonNode p ? (int)p : 6969;
string[] editions = ["Standard", "Left Behind", "Prepare To Escape", "Edge Of Darkness", "Unheard"];
var logDir = Directory.CreateDirectory(Path.Combine(spt, "user", "logs", "spt")).FullName;
var logFile = Path.Combine(logDir, $"spt-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
void Log(string line)
{
    File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
    Console.WriteLine(line);
}

IEnumerable<JsonObject> All() => Directory.Exists(profiles)
    ? Directory.GetFiles(profiles, "*.json").Select(f => JsonNode.Parse(File.ReadAllText(f))!.AsObject()) : [];
JsonObject? ByName(string? name) =>
    All().FirstOrDefault(x => string.Equals((string?)x["info"]?["username"], name, StringComparison.OrdinalIgnoreCase));
JsonObject? ById(string? id) => All().FirstOrDefault(x => (string?)x["info"]?["id"] == id);
string PathOf(JsonObject profile) => Path.Combine(profiles, (string)profile["info"]!["id"]! + ".json");
void Save(JsonObject profile)
{
    Directory.CreateDirectory(profiles);
    File.WriteAllText(PathOf(profile), profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}
bool Wipe(JsonObject profile, string? edition)
{
    if (!editions.Contains(edition)) return false;
    profile["info"]!["edition"] = edition;
    profile["characters"] = new JsonObject { ["pmc"] = new JsonObject() };
    Save(profile);
    return true;
}
// The launcher's view of a profile; pmc.Info is filled by the game once the character exists.
JsonObject MiniProfile(JsonObject profile)
{
    var pmc = profile["characters"]?["pmc"]?["Info"];
    return new JsonObject
    {
        ["username"] = (string?)profile["info"]!["username"],
        ["nickname"] = (string?)pmc?["Nickname"] ?? "unknown",
        ["side"] = (string?)pmc?["Side"] ?? "unknown",
        ["currlvl"] = (int?)pmc?["Level"] ?? 0,
        ["currexp"] = (long?)pmc?["Experience"] ?? 0
    };
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Log($"Server is running on http://127.0.0.1:{port} for {install}");
while (true)
{
    var ctx = listener.GetContext();
    var req = ctx.Request;
    JsonNode? body = null;
    if (req.HasEntityBody)
    {
        using var z = new ZLibStream(req.InputStream, CompressionMode.Decompress);
        body = JsonNode.Parse(z);
    }
    var username = (string?)body?["username"];
    var session = ById(req.Headers["SessionId"] ?? req.Cookies["PHPSESSID"]?.Value);
    JsonNode? result = null;
    var found = true;
    switch (req.Url!.AbsolutePath)
    {
        case "/launcher/server/connect":
            result = new JsonObject { ["backendUrl"] = $"http://127.0.0.1:{port}", ["editions"] = new JsonArray(editions.Select(e => (JsonNode?)e).ToArray()) };
            break;
        case "/launcher/profile/login":
            var login = ByName(username);
            if (login != null) Log($"[ws] player: {login["info"]!["username"]} ({login["info"]!["id"]}) has connected");
            result = (string?)login?["info"]!["id"] ?? "FAILED";
            break;
        case "/launcher/profile/register":
            var profile = new JsonObject { ["info"] = new JsonObject { ["id"] = Guid.NewGuid().ToString("N")[..24], ["username"] = username } };
            result = ByName(username) == null && !string.IsNullOrWhiteSpace(username) && Wipe(profile, (string?)body?["edition"]) ? "OK" : "FAILED";
            break;
        case "/launcher/profile/get":
            result = session?["info"]?.DeepClone();
            break;
        case "/launcher/profile/info":
            result = session == null ? null : MiniProfile(session);
            break;
        case "/launcher/profile/remove":
            if (session != null) File.Delete(PathOf(session));
            result = session != null;
            break;
        case "/launcher/profile/change/wipe":
            result = session != null && Wipe(session, (string?)body?["edition"]) ? "OK" : "FAILED";
            break;
        case "/launcher/server/loadedServerMods":
            var mods = Path.Combine(spt, "user", "mods");
            result = new JsonObject((Directory.Exists(mods) ? Directory.GetDirectories(mods) : [])
                .Select(d => KeyValuePair.Create(Path.GetFileName(d), (JsonNode?)new JsonObject { ["name"] = Path.GetFileName(d) })));
            break;
        case "/files/launcher/bg":
            var image = Path.Combine(spt, "SPT_Data", "images", "launcher", "bg.png");
            ctx.Response.StatusCode = File.Exists(image) ? 200 : 404;
            ctx.Response.ContentType = "image/png";
            ctx.Response.Close(File.Exists(image) ? File.ReadAllBytes(image) : [], false);
            continue;
        default:
            found = false;
            break;
    }
    ctx.Response.StatusCode = found ? 200 : 404;
    ctx.Response.ContentType = "application/json";
    using (var z = new ZLibStream(ctx.Response.OutputStream, CompressionLevel.Optimal, true))
        z.Write(System.Text.Encoding.UTF8.GetBytes(result?.ToJsonString() ?? "null"));
    ctx.Response.Close();
}
