// Stand-in for the SkinModHelperPlus mod (SMH+): its module, its player-skin setting, its own
// Mod Options section and RefreshSkins, which puts the selected skin's sprite-bank entries in
// place of the player's and the follower's.
using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod;
using Monocle;

namespace SkinModHelperPlus
{
    public class SkinModHelperPlusSettings : EverestModuleSettings
    {
        // null: no skin chosen, the game's own sprites.
        public string SelectedPlayerSkin { get; set; }
    }

    public class SkinModHelperPlusModule : EverestModule
    {
        public static SkinModHelperPlusModule Instance { get; private set; }
        public static SkinModHelperPlusSettings Settings => (SkinModHelperPlusSettings)Instance?._Settings;
        public override Type SettingsType => typeof(SkinModHelperPlusSettings);

        // The bank's own entries, kept when a skin first takes their place.
        private static readonly Dictionary<string, Sprite> original = new();

        public SkinModHelperPlusModule() => Instance = this;

        public override void Load() { }

        public override void Unload() { }

        public override void CreateModMenuSection(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot)
        {
            CreateModMenuSectionHeader(menu, inGame, snapshot);
            menu.Add(new TextMenu.SubHeader("Player Skin: " + (Settings.SelectedPlayerSkin ?? "Default")));
        }

        // A skin's sprites stand in the bank as "<skin>_<id>"; where the skin has none, the
        // bank's own entry is put back. Entries the bank lacks are left out.
        public static void RefreshSkins(bool followers)
        {
            Dictionary<string, Sprite> bank = GFX.SpriteBank.SpriteData;
            foreach (string id in followers ? new[] { "player", "strawberryFriend" } : new[] { "player" })
            {
                if (!bank.ContainsKey(id)) continue;
                original.TryAdd(id, bank[id]);
                bank[id] = bank.GetValueOrDefault(Settings.SelectedPlayerSkin + "_" + id, original[id]);
            }
        }
    }
}
