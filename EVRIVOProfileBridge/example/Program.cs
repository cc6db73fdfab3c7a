// The profile bridge plugin's host: it does BepInEx's and Unity's part over the stand-ins in stubs/GameClient. It creates
// the plugin as BepInEx does, calls Awake, runs Update frames (advancing the stand-in clock, resuming coroutines at the
// end of each frame) while the stand-in game goes through the steps, and prints the files the plugin wrote.
// The plugin takes the folder of its process's executable as game root, so given another game folder, the host copies
// its build there and runs that copy.
// Usage: ProfileBridgeHost [<game folder> [step...]]; steps: profile menu raid leave quit (all by default).
using System.Diagnostics;
using System.Reflection;
using Comfort.Common;
using EFT;
using EFT.UI;
using EVRIVO.ProfileBridge;
using UnityEngine;

var hostFolder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
if (args.Length > 0 && Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0])) != hostFolder)
{
    var folder = Directory.CreateDirectory(args[0]).FullName;
    foreach (var file in Directory.GetFiles(hostFolder))
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
    using var game = Process.Start(Path.Combine(folder, Path.GetFileName(Environment.ProcessPath!)), args.Skip(1).Prepend(folder));
    game.WaitForExit();
    return game.ExitCode;
}

var steps = args.Length > 1 ? args[1..] : ["profile", "menu", "raid", "leave", "quit"];
var plugin = new GameObject("BepInEx_Manager").AddComponent(typeof(ProfileBridgePlugin));
var profile = new Profile
{
    ProfileId = "664f0c2a9e1b4d0012a3b4c5",
    AccountId = "1000042",
    Nickname = "Raven",
    Info = new ProfileInfo
    {
        Level = 27, Experience = 612345, Side = EPlayerSide.Usec, GameVersion = "standard",
        MemberCategory = EMemberCategory.Default, SelectedMemberCategory = EMemberCategory.Default,
    },
    Inventory = new Inventory { Items = { Roubles(500000), Roubles(23456) } },
    Customization = new() { ["Body"] = "usec_body_1", ["Head"] = "usec_head_2" },
};

Call("Awake");
Frames(3f);
foreach (var step in steps)
{
    switch (step)
    {
        case "profile":
            new GameObject("Application").AddComponent<TarkovApplication>().Session = new Session { Profile = profile };
            break;
        case "menu":
            new GameObject("Menu Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1f, -3f);
            var body = new GameObject("PMC").AddComponent<PlayerBody>();
            Part("Torso", new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 1.5f, 0.3f));
            Part("Head", new Vector3(0f, 1.65f, 0f), new Vector3(0.25f, 0.3f, 0.25f));
            new GameObject("Menu").AddComponent<MenuScreen>();

            void Part(string name, Vector3 center, Vector3 size)
            {
                var part = new GameObject(name).AddComponent<Renderer>();
                part.transform.SetParent(body.transform, false);
                part.bounds = new Bounds(center, size);
            }

            break;
        case "raid":
            Singleton<GameWorld>.Create(new GameObject("GameWorld").AddComponent<GameWorld>());
            profile.Info.Experience += 8500;
            break;
        case "leave":
            Singleton<GameWorld>.Release(Singleton<GameWorld>.Instance);
            break;
        case "quit":
            Call("OnApplicationQuit");
            continue;
    }

    Frames(3f);
}

var output = Path.Combine(hostFolder, ".evrivo", "profile-bridge");
foreach (var file in Directory.Exists(output) ? Directory.GetFiles(output) : [])
    Console.WriteLine($"written: {file}");
return 0;

void Call(string message) =>
    typeof(ProfileBridgePlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

void Frames(float seconds)
{
    for (var end = Time.realtimeSinceStartup + seconds; Time.realtimeSinceStartup < end; Time.realtimeSinceStartup += 0.1f)
    {
        Call("Update");
        var waiting = MonoBehaviour.EndOfFrame.ToArray();
        MonoBehaviour.EndOfFrame.Clear();
        foreach (var routine in waiting)
            if (routine.MoveNext())
                MonoBehaviour.EndOfFrame.Add(routine);
    }
}

static Item Roubles(int count) => new() { TemplateId = "5449016a4bdc2d6f028b456f", StackObjectsCount = count };
