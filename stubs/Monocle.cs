// Stand-in for Monocle, the engine the game runs on: frame time, math helpers, the keyboard, the
// renderer (Draw.Rect only records the rectangles of a frame), scenes, entities, components,
// coroutines, alarms, sprites with blank frames and the sprite bank. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle
{
    public static class Engine
    {
        public static float DeltaTime = 1f / 60f;
    }

    public static class Calc
    {
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

        public static Color HexToColor(string hex)
        {
            int rgb = Convert.ToInt32(hex, 16);
            return new Color((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }
    }

    public static class Draw
    {
        // The rectangles drawn since the scene began rendering this frame.
        public static readonly List<(float X, float Y, float Width, float Height, Color Color)> Rects = new();

        public static void Rect(float x, float y, float width, float height, Color color) => Rects.Add((x, y, width, height, color));
    }

    public static class MInput
    {
        // The keys held down on the keyboard now.
        public static readonly HashSet<Keys> Held = new();
    }

    public class Scene
    {
        public readonly List<Entity> Entities = new();

        public void Add(Entity entity)
        {
            Entities.Add(entity);
            entity.Scene = this;
        }

        public void Update()
        {
            foreach (Entity entity in Entities.ToList()) entity.Update();
        }

        public void Render()
        {
            Draw.Rects.Clear();
            foreach (Entity entity in Entities.ToList()) entity.Render();
        }
    }

    public class Entity
    {
        public Vector2 Position;
        public Scene Scene;
        public readonly ComponentList Components = new();

        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public void Remove(Component component)
        {
            Components.Remove(component);
            component.Entity = null;
        }

        public virtual void Update()
        {
            foreach (Component component in Components.ToList())
                if (component.Entity == this) component.Update();
        }

        public virtual void Render() { }
    }

    public class ComponentList : List<Component>
    {
        public IEnumerable<T> GetAll<T>() where T : Component => this.OfType<T>();
    }

    public class Component
    {
        public Entity Entity;

        public virtual void Update() { }
    }

    public class StateMachine
    {
        public int State;
    }

    // Steps its routine once a frame; when the routine ends it is finished and leaves its entity.
    public class Coroutine : Component
    {
        private readonly IEnumerator routine;
        public bool Finished { get; private set; }

        public Coroutine(IEnumerator routine) => this.routine = routine;

        public override void Update()
        {
            if (routine.MoveNext()) return;
            Finished = true;
            Entity.Remove(this);
        }
    }

    // Fires once after its time has passed, then leaves its entity.
    public class Alarm : Component
    {
        private float timeLeft;
        private Action onComplete;

        public static void Set(Entity entity, float duration, Action onComplete) =>
            entity.Add(new Alarm { timeLeft = duration, onComplete = onComplete });

        public override void Update()
        {
            timeLeft -= Engine.DeltaTime;
            if (timeLeft > 0f) return;
            Entity.Remove(this);
            onComplete();
        }
    }

    public class Sprite : Component
    {
        public class Animation
        {
            public float Delay;
            public bool Loop;
            public string[] Frames;
        }

        public string Path;
        public Dictionary<string, Animation> Animations = new();
        public string CurrentAnimationID { get; private set; } = "";
        public bool Animating { get; private set; }
        private int frame;
        private float timer;

        // Frames are blank: an animation is its frame count, delay and whether it loops.
        public void Add(string id, int frames, float delay, bool loop) =>
            Animations[id] = new Animation { Delay = delay, Loop = loop, Frames = new string[frames] };

        public bool Has(string id) => Animations.ContainsKey(id);

        public void Play(string id, bool restart = false)
        {
            if (!Has(id)) throw new ArgumentException("No animation defined for ID: " + id);
            if (CurrentAnimationID == id && !restart) return;
            CurrentAnimationID = id;
            frame = 0;
            timer = 0f;
            Animating = true;
        }

        // Rebuilds this sprite from a bank entry: its path and animations, with nothing playing.
        internal void CreateFrom(Sprite entry)
        {
            Path = entry.Path;
            Animations = new Dictionary<string, Animation>(entry.Animations);
            CurrentAnimationID = "";
            Animating = false;
        }

        public override void Update()
        {
            if (!Animating) return;
            Animation anim = Animations[CurrentAnimationID];
            for (timer += Engine.DeltaTime; timer >= anim.Delay; timer -= anim.Delay)
            {
                if (++frame < anim.Frames.Length) continue;
                if (anim.Loop) frame = 0;
                else
                {
                    // A non-looping animation stops on its last frame.
                    frame = anim.Frames.Length - 1;
                    Animating = false;
                    return;
                }
            }
        }
    }

    public class SpriteBank
    {
        public readonly Dictionary<string, Sprite> SpriteData = new();

        public bool Has(string id) => SpriteData.ContainsKey(id);

        public Sprite CreateOn(Sprite sprite, string id)
        {
            sprite.CreateFrom(SpriteData[id]);
            return sprite;
        }
    }
}
