// Stand-ins for the runtime hooks that MonoMod gives mods: the On.Celeste.Player events that wrap
// Player.Update and Player.Render, and MonoMod.RuntimeDetour.Hook, a real detour of a method
// (done with Harmony) that hands the hook method the original as a delegate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace On.Celeste
{
    public static class Player
    {
        public delegate void orig_Update(global::Celeste.Player self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Player self);
        public delegate void orig_Render(global::Celeste.Player self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.Player self);

        public static event hook_Update Update;
        public static event hook_Render Render;

        // Each hook wraps the ones added before it, the last added running first.
        internal static void CallUpdate(global::Celeste.Player self, orig_Update orig)
        {
            foreach (hook_Update hook in Update?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                orig_Update inner = orig;
                orig = s => hook(inner, s);
            }
            orig(self);
        }

        internal static void CallRender(global::Celeste.Player self, orig_Render orig)
        {
            foreach (hook_Render hook in Render?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                orig_Render inner = orig;
                orig = s => hook(inner, s);
            }
            orig(self);
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    // Detours an instance method returning void to a static hook method whose first parameter is
    // a delegate of the original, taking self and then the original's parameters.
    public class Hook : IDisposable
    {
        private static readonly Harmony harmony = new("stubs.monomod.hook");
        private static readonly Dictionary<MethodBase, Hook> active = new();
        [ThreadStatic] private static bool callingOriginal;

        private readonly MethodBase from;
        private readonly MethodInfo to;
        private readonly Delegate original;

        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from;
            this.to = to;
            Type origType = to.GetParameters()[0].ParameterType;
            ParameterExpression[] args = origType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            original = Expression.Lambda(origType, Expression.Call(Expression.Constant(this), nameof(CallOriginal), null,
                Expression.NewArrayInit(typeof(object), args.Select(a => Expression.Convert(a, typeof(object))))), args).Compile();
            active[from] = this;
            harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private void CallOriginal(object[] selfAndArgs)
        {
            callingOriginal = true;
            from.Invoke(selfAndArgs[0], selfAndArgs[1..]);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (callingOriginal)
            {
                callingOriginal = false;
                return true;
            }
            Hook hook = active[__originalMethod];
            hook.to.Invoke(null, new[] { hook.original, __instance }.Concat(__args).ToArray());
            return false;
        }

        public void Dispose()
        {
            active.Remove(from);
            harmony.Unpatch(from, HarmonyPatchType.Prefix, harmony.Id);
        }
    }
}
