// Stands in for the Fika.Core mod assembly (BepInEx/plugins/Fika/Fika.Core.dll), which is not to be had here: the manager
// embeds this build as its Fika.Core payloads (EVRIVO.FikaCore.Main.dll, EVRIVO.FikaCore.RaidSeason.dll). Nothing calls into it.
