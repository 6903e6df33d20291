// The host's part and no more: the loader registers the modules, the game fills the sprite bank
// with placeholder skins, makes a level with the player on the ground and one follower, and runs
// frames at 60 per second.
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FurinaTransform;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using SkinModHelperPlus;

namespace FurinaTransform.Example
{
    public class World
    {
        /// <summary>
        /// The bank keeps a skin's sprites under "&lt;skin&gt;_&lt;id&gt;", the key that SMH+'s
        /// RefreshSkins looks up.
        /// </summary>
        public const string Ousia = "minidres_Furina_ousia";
        public const string Pneuma = "minidres_Furina_pneuma";

        public readonly Level Level = new();
        public readonly Player Player;
        public readonly Entity Follower = new();
        public Keys Bound = Keys.None;

        // everest.yaml names SMH+ as a dependency, so the loader loads it first.
        public static void Boot(bool smh)
        {
            // SMH+ is registered first, so its section comes first in Everest.Modules order and so
            // in Menu().
            if (smh) Everest.Register(new SkinModHelperPlusModule(), "SkinModHelperPlus");
            Everest.Register(new FurinaSkinModule(), "FurinaTransform");
            Dialog.Load(Path.Combine(AppContext.BaseDirectory, "Dialog", "English.txt"));
        }

        /// <summary>
        /// Bank entries are filled before the Player is built, because PlayerSprite copies the
        /// "player" entry when it is created.
        /// </summary>
        public World()
        {
            Entry("player", "characters/player/");
            Entry("strawberryFriend", "strawberryFriend/");
            Entry(Ousia + "_player", Ousia + "/player/");
            // Only the Pneuma player entry has furinatransform: 8 frames of 0.06 s, not looping,
            // so 0.48 s. The Ousia skin lacks it.
            Entry(Pneuma + "_player", Pneuma + "/player/").Add("furinatransform", 8, 0.06f, false);
            Entry(Ousia + "_strawberryFriend", Ousia + "/strawberryFriend/");
            Entry(Pneuma + "_strawberryFriend", Pneuma + "/strawberryFriend/");

            // The player starts at the origin, which counts as on the ground.
            Level.Add(Player = new Player(Vector2.Zero, PlayerSpriteMode.Madeline));
            Sprite sprite = GFX.SpriteBank.CreateOn(new Sprite(), "strawberryFriend");
            sprite.Play("idle");
            Follower.Add(sprite);
            Level.Add(Follower);
        }

        /// <summary>
        /// Each entry gets a looping 4-frame idle at 0.1 s a frame; the stored sprite is returned
        /// so a caller can add animations to the bank entry itself.
        /// </summary>
        private static Sprite Entry(string id, string path)
        {
            var sprite = new Sprite { Path = path };
            sprite.Add("idle", 4, 0.1f, true);
            return GFX.SpriteBank.SpriteData[id] = sprite;
        }

        // Mod Options as the game builds it: every module's section in load order.
        public static TextMenu Menu()
        {
            // Each call builds a new menu, so its labels and values show the settings as they are
            // now.
            var menu = new TextMenu();
            foreach (EverestModule module in Everest.Modules) module.CreateModMenuSection(menu, false, null);
            return menu;
        }

        public static TextMenu.Item Find(string label) => Menu().Items.FirstOrDefault(i => i.Label == label);

        public void Bind(Keys key)
        {
            // Binding is the settings object's own ButtonBinding, so changing its keys changes the
            // setting; with no Swap Form item, this line throws.
            ButtonBinding binding = ((TextMenu.KeyBinding)Find("Swap Form")).Binding;
            binding.Keys.Clear();
            binding.Keys.Add(Bound = key);
        }

        public void Run(float seconds)
        {
            // Seconds become whole frames at 60 per second, rounded: 0.35 s is 21 frames, 1/60 s
            // is 1, and anything under 1/120 s runs none.
            for (int frame = (int)Math.Round(seconds * 60); frame > 0; frame--)
            {
                Level.Update();
                // Render clears Draw.Rects first, so after Run the list holds only the last
                // frame's rectangles.
                Level.Render();
            }
        }

        public void Press(bool held, float seconds)
        {
            if (held) MInput.Held.Add(Bound);
            else MInput.Held.Remove(Bound);
            Run(seconds);
        }

        public string Status()
        {
            Sprite follower = Follower.Components.GetAll<Sprite>().First();
            string state = Player.Dead ? "Dead" : Player.StateMachine.State switch
            {
                Player.StNormal => "Normal",
                Player.StDummy => "Dummy",
                int other => other.ToString()
            };
            string rects = string.Join(" ", Draw.Rects.Select(r => $"{r.X},{r.Y} {r.Width:0.##}x{r.Height} #{r.Color.R:x2}{r.Color.G:x2}{r.Color.B:x2}{r.Color.A:x2}"));
            // smh shows - when SMH+ was never registered, so its Settings is null, and Default
            // when no skin is chosen.
            return $"form={FurinaSkinModule.Settings.Form} smh={(SkinModHelperPlusModule.Settings == null ? "-" : SkinModHelperPlusModule.Settings.SelectedPlayerSkin ?? "Default")} " +
                   $"player={state}/{Player.Sprite.CurrentAnimationID} follower={follower.Path}:{follower.CurrentAnimationID} rects=[{rects}]";
        }
    }
}
