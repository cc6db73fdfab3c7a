// Stand-in for the game's own assembly (Assembly-CSharp): the application with its session profile, the profile's info,
// inventory and customization, the raid's GameWorld, the menu's PlayerBody, and the menu screen, which lives beside
// EFT.Profile because the plugin looks it up by name in its assembly.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EFT
{
    public sealed class TarkovApplication : MonoBehaviour
    {
        public Session Session;

        public static bool Exist(out TarkovApplication tarkovApplication)
        {
            tarkovApplication = (TarkovApplication)Object.FindObjectOfType(typeof(TarkovApplication));
            return tarkovApplication != null;
        }
    }

    public sealed class Session
    {
        public Profile Profile;
    }

    public sealed class Profile
    {
        public string ProfileId;
        public string AccountId;
        public string Nickname;
        public ProfileInfo Info;
        public Inventory Inventory;
        public Dictionary<string, string> Customization;
    }

    public sealed class ProfileInfo
    {
        public int Level;
        public int Experience;
        public EPlayerSide Side;
        public string GameVersion;
        public EMemberCategory MemberCategory;
        public EMemberCategory SelectedMemberCategory;
    }

    public enum EPlayerSide
    {
        Usec = 1
    }

    public enum EMemberCategory
    {
        Default = 0
    }

    public sealed class Inventory
    {
        public List<Item> Items = new List<Item>();

        public IEnumerable<Item> GetAllItemByTemplate(string templateId) => Items.Where(item => item.TemplateId == templateId);
    }

    public sealed class Item
    {
        public string TemplateId;
        public int StackObjectsCount;
    }

    public sealed class GameWorld : MonoBehaviour
    {
    }

    public sealed class PlayerBody : MonoBehaviour
    {
    }
}

namespace EFT.UI
{
    public sealed class MenuScreen : MonoBehaviour
    {
    }
}
