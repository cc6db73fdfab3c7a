// Stand-in for the Fika.Core mod assembly (Fika.Core.dll), which can't be had here. The manager embeds this build as
// its Fika.Core payload and writes it into BepInEx/plugins; nothing loads or calls it.
namespace Fika.Core
{
    internal static class StandIn
    {
    }
}
