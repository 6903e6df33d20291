/*
 * Drives the mod through World: each fact holds or releases the bound key for a number of seconds
 * of 60-per-second frames, then checks the stored form, SMH+'s selected skin, the player's state
 * and animation, the follower sprite, the drawn rectangles, the menu labels and the console log.
 * All console output goes to one static StringWriter for the process, and each test notes its
 * length at setup so Log holds only that test's lines. Settings and registered modules are static
 * and shared, so the constructor resets them and parallel runs are turned off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod.FurinaTransform;
using FurinaTransform.Example;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using SkinModHelperPlus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FurinaTransform.Tests
{
    // The loader registers SMH+ and the mod once a process, as in the game; each test gets a new
    // level with the player on the ground, the settings' defaults and Swap Form bound to F.
    public class JobTests
    {
        private static readonly StringWriter output = new();
        private readonly World world = new();
        private readonly int logStart;

        static JobTests()
        {
            // Output is redirected before Boot, so lines logged while the modules register are
            // captured too.
            Console.SetOut(output);
            World.Boot(true);
        }

        public JobTests()
        {
            FurinaSkinModule.Settings.Enabled = true;
            FurinaSkinModule.Settings.HoldTimeTenths = 3;
            FurinaSkinModule.Settings.Form = ArkheForm.Ousia;
            SkinModHelperPlusModule.Settings.SelectedPlayerSkin = null;
            world.Bind(Keys.F);
            // One frame with F released, so each test starts with the key up.
            world.Press(false, 1 / 60f);
            logStart = output.ToString().Length;
        }

        private string Log => output.ToString()[logStart..];
        private static ArkheForm Form => FurinaSkinModule.Settings.Form;
        /// <summary>
        /// Single throws unless the follower has exactly one Sprite component.
        /// </summary>
        private Sprite Follower => world.Follower.Components.GetAll<Sprite>().Single();
        private static string[] MenuLabels() => World.Menu().Items.Select(i => i.Label).ToArray();

        // Holds the key past the 0.3 s hold time, then lets it go long enough for the transform.
        private void Swap(bool inAir = false)
        {
            world.Player.Position.Y = inAir ? -24f : 0f;
            world.Press(true, 0.35f);
            world.Press(false, 1f);
        }

        [Fact]
        public void Load_hooks_update_render_and_the_smh_menu_and_unload_removes_them()
        {
            // 12 frames held, under the 18 of the hold time, already draw the bar's two
            // rectangles.
            world.Press(true, 0.2f);
            Assert.Equal(2, Draw.Rects.Count);
            world.Press(true, 0.2f);
            Assert.Equal(ArkheForm.Pneuma, Form);
            Assert.DoesNotContain("FurinaTransform", MenuLabels());

            FurinaSkinModule module = FurinaSkinModule.Instance;
            // The finally reloads the module, so later tests in this process still run with the
            // mod's hooks.
            module.Unload();
            try
            {
                // A release, then 30 frames held: with the hooks gone nothing is drawn and the
                // form stays.
                world.Press(false, 0.1f);
                world.Press(true, 0.5f);
                Assert.Empty(Draw.Rects);
                Assert.Equal(ArkheForm.Pneuma, Form);
                // Skip(2) passes over SMH+'s two items; after Unload the mod's own section, with
                // its header, follows them.
                Assert.Equal(new[] { "FurinaTransform", "Furina Transformation", "Enable Transformation", "Hold Time", "Swap Form" },
                    MenuLabels().Skip(2));
            }
            finally
            {
                module.Load();
            }
        }

        [Fact]
        public void Mod_options_come_inside_the_smh_section_and_change_their_settings()
        {
            Assert.Equal(new[] { "SkinModHelperPlus", "Player Skin: Default", "Furina Transformation", "Enable Transformation", "Hold Time", "Swap Form" },
                MenuLabels());
            Assert.Equal("F", World.Find("Swap Form").Value);

            var holdTime = (TextMenu.Slider)World.Find("Hold Time");
            Assert.Equal("0.3s", holdTime.Value);
            holdTime.Select(7);
            Assert.Equal(7, FurinaSkinModule.Settings.HoldTimeTenths);
            // Slider.Select clamps 99 to the slider's maximum, which shows as 3.0s.
            holdTime.Select(99);
            Assert.Equal("3.0s", World.Find("Hold Time").Value);

            ((TextMenu.OnOff)World.Find("Enable Transformation")).Select(false);
            Assert.False(FurinaSkinModule.Settings.Enabled);
        }

        [Fact]
        public void Holding_for_the_hold_time_swaps_once_until_the_key_is_let_go()
        {
            // 15 frames are under 18, so there is no swap yet; 6 more make 21 and the form flips.
            world.Press(true, 0.25f);
            Assert.Equal(ArkheForm.Ousia, Form);
            world.Press(true, 0.1f);
            Assert.Equal(ArkheForm.Pneuma, Form);
            world.Press(true, 2f);
            Assert.Equal(ArkheForm.Pneuma, Form);
            world.Press(false, 0.1f);
            world.Press(true, 0.35f);
            Assert.Equal(ArkheForm.Ousia, Form);
        }

        [Fact]
        public void The_hold_resets_on_a_tap_and_while_disabled_dead_or_transforming()
        {
            // 12 frames, one released frame, then 12 more: the count restarts at the release, so
            // it never reaches 18.
            world.Press(true, 0.2f);
            world.Press(false, 1 / 60f);
            world.Press(true, 0.2f);
            Assert.Equal(ArkheForm.Ousia, Form);

            // A frame spent disabled while the key is held resets the count the same way, as does
            // the dead frame below.
            FurinaSkinModule.Settings.Enabled = false;
            world.Run(1 / 60f);
            FurinaSkinModule.Settings.Enabled = true;
            world.Press(true, 0.2f);
            Assert.Equal(ArkheForm.Ousia, Form);

            world.Player.Dead = true;
            world.Run(1 / 60f);
            world.Player.Dead = false;
            world.Press(true, 0.2f);
            Assert.Equal(ArkheForm.Ousia, Form);

            // These 9 frames add to the 12 just held and pass 18, so the player swaps on the
            // ground.
            world.Press(true, 0.15f);
            Assert.Equal(ArkheForm.Pneuma, Form);
            // The grounded swap starts the transform; a fresh 24-frame hold during it does not
            // swap back.
            world.Press(false, 0.05f);
            world.Press(true, 0.4f);
            Assert.Equal(ArkheForm.Pneuma, Form);
            world.Press(false, 1f);
        }

        [Fact]
        public void The_bar_fills_over_the_player_in_the_forms_colour_once_held_past_a_twentieth_of_a_second()
        {
            // 2 frames are under a twentieth of a second (3 frames), so nothing is drawn.
            world.Press(true, 2 / 60f);
            Assert.Empty(Draw.Rects);
            world.Press(true, 8 / 60f);
            // After 10 frames: an 18 x 4 black backing at 60% alpha with its top-left at (-9,
            // -20), over the player standing at the origin, whose top is at -11.
            Assert.Equal((-9f, -20f, 18f, 4f, Color.Black * 0.6f), Draw.Rects[0]);
            var fill = Draw.Rects[1];
            Assert.Equal((-8f, -19f, 2f, new Color(0x4f, 0xc3, 0xff)), (fill.X, fill.Y, fill.Height, fill.Color));
            // The fill sits 1 px inside the backing; its width is 16 px times held time over hold
            // time, 16 x 10/18 ≈ 8.89.
            Assert.Equal(16f / 3f * 10f / 6f, fill.Width, 2);

            world.Press(true, 0.2f);
            world.Press(false, 1f);
            // After the swap to Pneuma, the next bar's fill has a different colour.
            world.Press(true, 0.1f);
            Assert.Equal(new Color(0xff, 0x9a, 0x5c), Draw.Rects[1].Color);
        }

        [Fact]
        public void A_swap_sets_the_other_skin_in_smh_and_rebuilds_the_player_with_sound_and_burst()
        {
            Swap();
            Assert.Equal(World.Pneuma, SkinModHelperPlusModule.Settings.SelectedPlayerSkin);
            Assert.Equal(ArkheForm.Pneuma, Form);
            Assert.Equal(World.Pneuma + "/player/", world.Player.Sprite.Path);
            Assert.Equal("event:/ui/main/button_select", Audio.Played.Last());
            Assert.Single(world.Level.Displacement.Bursts);

            // A refresh that throws leaves SMH+'s skin and the stored form as they were.
            SkinModHelperPlusSettings smh = SkinModHelperPlusModule.Settings;
            SkinModHelperPlusModule.Instance._Settings = null;
            // The assertion after finally is reached only if the swap's failure does not escape
            // Press.
            try { Swap(); }
            finally { SkinModHelperPlusModule.Instance._Settings = smh; }
            Assert.Equal((World.Pneuma, ArkheForm.Pneuma), (smh.SelectedPlayerSkin, Form));
        }

        [Fact]
        public void The_smh_skin_decides_the_new_form_and_the_stored_form_only_when_no_skin_is_set()
        {
            FurinaSkinModule.Settings.Form = ArkheForm.Pneuma;
            // With no skin set, the stored Pneuma decides, and an air swap goes to the Ousia skin.
            Swap(inAir: true);
            Assert.Equal(World.Ousia, SkinModHelperPlusModule.Settings.SelectedPlayerSkin);

            // With a skin that belongs to neither form, the swap ends on the Pneuma skin, even
            // though the stored form is Pneuma.
            SkinModHelperPlusModule.Settings.SelectedPlayerSkin = "someone_else";
            FurinaSkinModule.Settings.Form = ArkheForm.Pneuma;
            Swap(inAir: true);
            Assert.Equal(World.Pneuma, SkinModHelperPlusModule.Settings.SelectedPlayerSkin);
        }

        [Fact]
        public void A_grounded_swap_plays_the_transform_in_the_dummy_state_then_returns_to_normal()
        {
            // On the ground, the swap at the 18th frame leaves the player in the dummy state,
            // playing furinatransform.
            world.Press(true, 0.35f);
            Assert.Equal(Player.StDummy, world.Player.StateMachine.State);
            Assert.Equal("furinatransform", world.Player.Sprite.CurrentAnimationID);
            // 36 released frames outlast the 0.48 s non-looping transform, so the player is back
            // in the normal state and playing idle.
            world.Press(false, 0.6f);
            Assert.Equal(Player.StNormal, world.Player.StateMachine.State);
            Assert.Equal("idle", world.Player.Sprite.CurrentAnimationID);
        }

        [Fact]
        public void An_air_swap_plays_no_transform_and_a_skin_without_it_warns_once()
        {
            world.Player.Position.Y = -24f;
            world.Press(true, 0.35f);
            Assert.Equal((ArkheForm.Pneuma, Player.StNormal), (Form, world.Player.StateMachine.State));
            world.Press(false, 0.1f);

            // Three grounded swaps from Pneuma go Ousia, Pneuma, Ousia, so the Ousia skin, which
            // lacks furinatransform, is met twice.
            Swap();
            Swap();
            Swap();
            Assert.Equal(ArkheForm.Ousia, Form);
            // The count covers the whole process output, not just Log.
            Assert.Single(Regex.Matches(output.ToString(), "Animation 'furinatransform' not found on skin 'minidres_Furina_ousia'"));
        }

        [Fact]
        public void Followers_are_rebuilt_from_the_new_skins_entry_at_once_at_a_tenth_at_half_a_second_and_after_the_transform()
        {
            Swap();
            Assert.Equal((World.Pneuma + "/strawberryFriend/", "idle"), (Follower.Path, Follower.CurrentAnimationID));
            // This one swap gives four refresh lines, one for each time in the test's name.
            Assert.Equal(4, Regex.Matches(Log, @"refreshed 1 follower sprite\(s\)").Count);
        }

        [Fact]
        public void A_follower_keeps_its_animation_where_the_new_sprite_has_it_else_plays_idle()
        {
            // Only the Pneuma follower entry gets hop; the Ousia entry does not.
            GFX.SpriteBank.SpriteData[World.Pneuma + "_strawberryFriend"].Add("hop", 2, 0.1f, true);
            Follower.Add("hop", 2, 0.1f, true);
            Follower.Play("hop");
            // Air swaps skip the transform: after the swap to Pneuma the follower keeps hop, and
            // after the swap back to Ousia it falls to idle.
            Swap(inAir: true);
            Assert.Equal("hop", Follower.CurrentAnimationID);
            Swap(inAir: true);
            Assert.Equal((World.Ousia + "/strawberryFriend/", "idle"), (Follower.Path, Follower.CurrentAnimationID));
        }

        [Fact]
        public void With_no_matching_follower_the_scene_is_logged_and_with_no_entry_nothing_is_rebuilt()
        {
            // No follower path matches, so the scene's entities are logged with their components
            // and sprite paths.
            Follower.Path = "critters/";
            Swap(inAir: true);
            Assert.Contains("[StrawberryFriend][scene] Monocle.Entity  components=[Sprite]  spritePaths=[critters/]", Log);

            Follower.Path = "strawberryFriend/";
            // Each new World fills this entry again, so the removal affects only this test's
            // remaining swap.
            GFX.SpriteBank.SpriteData.Remove("strawberryFriend");
            Swap(inAir: true);
            Assert.Contains("sprite bank has no 'strawberryFriend' entry", Log);
            Assert.Equal("strawberryFriend/", Follower.Path);
        }

        [Fact]
        public void Without_smh_the_mod_shows_its_own_section_and_a_swap_changes_nothing()
        {
            // Runs in a separate process, because this one registered SMH+ in the static
            // constructor.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" --no-smh")
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process example = Process.Start(start);
            // The menu is printed before bind, so Swap Form shows none; then 30 frames are held.
            example.StandardInput.Write("menu\nbind F\nhold 0.5\n");
            // Closing the input makes ReadLine return null, which ends the example's loop.
            example.StandardInput.Close();
            string printed = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("  FurinaTransform\n  Furina Transformation\n  Enable Transformation: ON\n  Hold Time: 0.3s\n  Swap Form: none\n", printed);
            Assert.Contains("(Warn) [FurinaTransform] SkinModHelperPlus is not loaded.", printed);
            // After a full hold without SMH+, the form is still Ousia, the skin column shows - and
            // no bar was drawn.
            Assert.EndsWith("form=Ousia smh=- player=Normal/idle follower=strawberryFriend/:idle rects=[]\n", printed);
        }
    }
}
