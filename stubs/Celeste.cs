// Stand-in for the game (Celeste): the player with its state machine and sprite, the level with
// its displacement effect, audio, the sprite bank and the menu items of Mod Options, and FMOD's
// event instance. No physics, drawing or sound: it keeps what the mod reads and records what the
// mod asks for.
using System;
using System.Collections.Generic;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace FMOD.Studio
{
    public class EventInstance { }
}

namespace Celeste
{
    public enum PlayerSpriteMode { Madeline }

    public class PlayerSprite : Sprite
    {
        public PlayerSpriteMode Mode { get; }

        public PlayerSprite(PlayerSpriteMode mode)
        {
            Mode = mode;
            GFX.SpriteBank.CreateOn(this, "player");
        }
    }

    public class Player : Entity
    {
        public const int StNormal = 0;
        public const int StDummy = 11;

        public readonly StateMachine StateMachine = new();
        public PlayerSprite Sprite;
        public Vector2 Speed;
        public bool Dead;
        public bool DummyAutoAnimate = true;

        // The hitbox is 8 x 11 px, standing on Position.
        public Vector2 Center => Position + new Vector2(0f, -5.5f);
        public float Top => Position.Y - 11f;

        public Player(Vector2 position, PlayerSpriteMode mode)
        {
            Position = position;
            Add(Sprite = new PlayerSprite(mode));
        }

        // The stand-in level's floor is at y = 0.
        public bool OnGround() => Position.Y >= 0f;

        public void ResetSprite(PlayerSpriteMode mode)
        {
            Remove(Sprite);
            Add(Sprite = new PlayerSprite(mode));
        }

        public override void Update() => On.Celeste.Player.CallUpdate(this, self => self.OrigUpdate());

        private void OrigUpdate()
        {
            // The state machine animates the player unless a cutscene took the sprite over.
            if (StateMachine.State == StNormal || DummyAutoAnimate) Sprite.Play("idle");
            base.Update();
        }

        public override void Render() => On.Celeste.Player.CallRender(this, self => { });
    }

    public class Level : Scene
    {
        public readonly DisplacementRenderer Displacement = new();
    }

    public class DisplacementRenderer
    {
        public readonly List<Vector2> Bursts = new();

        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha) => Bursts.Add(position);
    }

    public static class Audio
    {
        public static readonly List<string> Played = new();

        public static void Play(string path) => Played.Add(path);
    }

    public static class GFX
    {
        public static readonly SpriteBank SpriteBank = new();
    }

    public class TextMenu
    {
        public readonly List<Item> Items = new();

        public void Add(Item item) => Items.Add(item);

        public abstract class Item
        {
            public string Label;
            public virtual string Value => "";
        }

        public class SubHeader : Item
        {
            public SubHeader(string label) => Label = label;
        }

        public abstract class Option<T> : Item
        {
            public T Current;
            private Action<T> onValueChange;

            public Option<T> Change(Action<T> action)
            {
                onValueChange = action;
                return this;
            }

            // What the menu's input does when the player moves the option to a value.
            public virtual void Select(T value)
            {
                Current = value;
                onValueChange?.Invoke(value);
            }
        }

        public class OnOff : Option<bool>
        {
            public OnOff(string label, bool on)
            {
                Label = label;
                Current = on;
            }

            public override string Value => Current ? "ON" : "OFF";
        }

        public class Slider : Option<int>
        {
            private readonly Func<int, string> values;
            private readonly int min, max;

            public Slider(string label, Func<int, string> values, int min, int max, int value)
            {
                Label = label;
                this.values = values;
                this.min = min;
                this.max = max;
                Current = value;
            }

            public override string Value => values(Current);

            public override void Select(int value) => base.Select(Math.Clamp(value, min, max));
        }

        // The loader's key-binding entry for one ButtonBinding setting.
        public class KeyBinding : Item
        {
            public readonly ButtonBinding Binding;

            public KeyBinding(string label, ButtonBinding binding)
            {
                Label = label;
                Binding = binding;
            }

            public override string Value => Binding.Keys.Count == 0 ? "none" : string.Join(", ", Binding.Keys);
        }
    }
}
