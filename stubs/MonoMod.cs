// Stand-in for MonoMod.RuntimeDetour, the detour library that the plug-ins hook the game with. Its
// HookEndpointManager.Add is a real detour, handed on to Harmony (the NuGet package Lib.Harmony).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<(Delegate hook, Delegate orig)>> hooks = new Dictionary<MethodBase, List<(Delegate, Delegate)>>();

        // Set just before the innermost orig calls the method again, so that this one call runs
        // the original body.
        [ThreadStatic]
        private static MethodBase runOriginal;

        /// <summary>
        /// Detours an instance method returning void: every later call runs the hook with orig and
        /// self (then the method's arguments). Hooks on one method chain: the newest runs first, its
        /// orig calls the one before, and the first one's orig runs the original method.
        /// </summary>
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var chain))
            {
                hooks[method] = chain = new List<(Delegate, Delegate)>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }

            // This hook's orig calls the hook added before it (index - 1), or the original when there is none.
            var origType = hookDelegate.Method.GetParameters()[0].ParameterType;
            var origParameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var callNext = Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(RunChain), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Constant(method, typeof(MethodBase)),
                Expression.Constant(chain.Count - 1),
                Expression.Convert(origParameters[0], typeof(object)),
                Expression.NewArrayInit(typeof(object), origParameters.Skip(1).Select(p => Expression.Convert(p, typeof(object)))));
            chain.Add((hookDelegate, Expression.Lambda(origType, callNext, origParameters).Compile()));
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runOriginal == __originalMethod)
            {
                runOriginal = null;
                return true;
            }

            RunChain(__originalMethod, hooks[__originalMethod].Count - 1, __instance, __args);
            return false;
        }

        private static void RunChain(MethodBase method, int index, object self, object[] args)
        {
            if (index < 0)
            {
                runOriginal = method;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, args, null);
                return;
            }

            var (hook, orig) = hooks[method][index];
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new object[] { orig, self }.Concat(args).ToArray(), null);
        }
    }
}
