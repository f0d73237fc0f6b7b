/*
 * Routes hooked methods through one shared prefix and postfix. These look up the handler
 * registered for the patched method and run it only while Active returns true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RandomTerrainEnhance
{
    internal static class TrGameplayGate
    {
        internal static readonly Dictionary<MethodBase, MethodInfo> Prefixes = new Dictionary<MethodBase, MethodInfo>();
        internal static readonly Dictionary<MethodBase, MethodInfo> Postfixes = new Dictionary<MethodBase, MethodInfo>();
        internal static Func<bool> Active = () => false;

        /// <summary>
        /// While Active is false the original always runs. Otherwise the registered handler's bool
        /// result decides, so every method patched this way needs a Prefixes entry.
        /// </summary>
        internal static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            return !Active() || (bool)Invoke(Prefixes[__originalMethod], __instance);
        }

        internal static void Postfix(MethodBase __originalMethod, object __instance, bool __runOriginal)
        {
            // Skipped when a prefix stopped the original.
            if (__runOriginal && Active())
            {
                Invoke(Postfixes[__originalMethod], __instance);
            }
        }

        internal static object Invoke(MethodInfo method, object instance)
        {
            // Handlers are static and take either no parameters or just the instance.
            return method.Invoke(null, method.GetParameters().Length == 0 ? null : new[] { instance });
        }
    }
}
