/*
 * Intercepts the single network destroy call made by the map handler's segment-switch coroutine,
 * so that a campfire named Kiln that is registered as a segment campfire survives the cleanup.
 * Install finds the coroutine's iterator MoveNext by scanning nested types and patches it with
 * Transpile. Transpile swaps the destroy call for DestroyUnlessProtected and keeps whatever call
 * was there as _nextDestroy. At runtime, each view passes through
 * TryProtectRegisteredKilnCampfire, and the destroy is skipped only when the feature is enabled
 * and the view sits under a registered segment campfire; every other view goes to the previous
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCompatibility
{
    /// <summary>Preserves a registered Kiln campfire during segment-switch cleanup
    /// by routing the cleanup destroy call through a guard.</summary>
    internal static class CampfireCleanupGuard
    {
        private const string IteratorName = "ShowNextSegmentCoroutine";
        private const string CleanupListFieldName = "viewsToDestoryIfNotAlreadyWhenSwitchingSegments";

        /// <summary>
        /// Transpile sets this to Installed, and each skip or failure path writes its own text.
        /// </summary>
        internal static string State { get; private set; } = "Not installed";
        private static FieldInfo _cleanupListField;
        private static Func<bool> _enabled;
        private static Action<string> _log;
        /// <summary>
        /// Starts as the network destroy call, so views are destroyed normally when Transpile never
        /// replaces it.
        /// </summary>
        private static Action<PhotonView> _nextDestroy = PhotonNetwork.Destroy;
        private static bool _installed;
        private static bool _errorLogged;
        /// <summary>
        /// Instance IDs already logged, so each preserved view is reported once until ResetScene
        /// clears the set.
        /// </summary>
        private static readonly HashSet<int> LoggedViews = new HashSet<int>();

        internal static void Install(Harmony harmony, Func<bool> enabled, Action<string> log)
        {
            // Repeat calls do not patch twice; on a skip or failure _installed stays false, so a
            // later call tries again.
            if (_installed) return;
            _enabled = enabled;
            _log = log;
            try
            {
                _cleanupListField = AccessTools.Field(typeof(MapHandler), CleanupListFieldName);
                var candidates = new List<MethodInfo>();
                FindIteratorMoveNext(typeof(MapHandler), candidates);
                // Exactly one iterator match is required, because zero or several candidates leave
                // the target ambiguous, and then nothing is patched.
                if (_cleanupListField == null || candidates.Count != 1)
                {
                    State = "Skipped: segment cleanup target not uniquely identified";
                    log("[CampfireCleanup] " + State);
                    return;
                }
                var destroy = AccessTools.DeclaredMethod(typeof(PhotonNetwork), "Destroy",
                    new[] { typeof(PhotonView) });
                var guard = AccessTools.DeclaredMethod(typeof(CampfireCleanupGuard),
                    nameof(DestroyUnlessProtected));
                var transpiler = AccessTools.DeclaredMethod(typeof(CampfireCleanupGuard),
                    nameof(Transpile));
                if (destroy == null || guard == null || transpiler == null)
                {
                    State = "Skipped: Photon destroy signature changed";
                    log("[CampfireCleanup] " + State);
                    return;
                }
                // Harmony runs Transpile during this call, so State already reflects the result
                // when it is checked below.
                harmony.Patch(candidates[0], transpiler: new HarmonyMethod(transpiler));
                _installed = true;
                if (State == "Installed")
                {
                    log("[CampfireCleanup] Installed component/root guard for segment item cleanup (not ViewID 55).");
                }
            }
            catch (Exception ex)
            {
                State = "Install failed";
                log("[CampfireCleanup] " + State + ": " + ex.Message);
            }
        }

        private static void FindIteratorMoveNext(Type parent, List<MethodInfo> candidates)
        {
            // Recurses into nested types at any depth, matches any type whose name contains the
            // coroutine name, and keeps only a MoveNext that returns bool.
            foreach (var nested in parent.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (nested.Name.IndexOf(IteratorName, StringComparison.Ordinal) >= 0)
                {
                    var moveNext = AccessTools.DeclaredMethod(nested, "MoveNext");
                    if (moveNext != null && moveNext.ReturnType == typeof(bool)) candidates.Add(moveNext);
                }
                FindIteratorMoveNext(nested, candidates);
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var guard = AccessTools.DeclaredMethod(typeof(CampfireCleanupGuard),
                nameof(DestroyUnlessProtected));
            var list = instructions.ToList();
            var oldCalls = list.Where(IsDestroyChainCall).ToList();
            // The IL must hold exactly one destroy-style call and must reference the cleanup list
            // field; otherwise the method is returned untouched and State says why.
            if (oldCalls.Count != 1 || list.All(i => !(i.operand is FieldInfo field) ||
                field.Name != CleanupListFieldName))
            {
                State = "Skipped: unexpected segment-cleanup IL";
                _log?.Invoke("[CampfireCleanup] " + State);
                return list;
            }
            // Another terrain mod may have rewritten this call earlier in patch
            // order.  Preserve that exact call even if it bypassed vanilla Destroy.
            var nextMethod = oldCalls[0].operand as MethodInfo;
            if (nextMethod == null) return list;
            // The previous target becomes the forwarding delegate before its operand is replaced;
            // the cast needs a static method that takes one PhotonView.
            _nextDestroy = (Action<PhotonView>)Delegate.CreateDelegate(
                typeof(Action<PhotonView>), nextMethod);
            oldCalls[0].operand = guard;
            State = "Installed";
            return list;
        }

        private static bool IsDestroyChainCall(CodeInstruction instruction)
        {
            // Matches either the plain network destroy or a same-named static guard from one of
            // the two listed assemblies, so this patch can chain after an equivalent guard already
            // placed in the IL.
            var destroy = AccessTools.DeclaredMethod(typeof(PhotonNetwork), "Destroy",
                new[] { typeof(PhotonView) });
            if (instruction.Calls(destroy)) return true;

            var method = instruction.operand as MethodInfo;
            if (method == null || method.Name != "DestroyUnlessProtected") return false;
            var self = AccessTools.DeclaredMethod(typeof(CampfireCleanupGuard),
                nameof(DestroyUnlessProtected));
            string assembly = method.Module.Assembly.GetName().Name;
            string declaringType = method.DeclaringType?.FullName;
            // Excluding this method itself keeps the chain from forwarding to itself, which would
            // recurse without end.
            return method != self && method.IsStatic && method.ReturnType == typeof(void) &&
                method.GetParameters().Length == 1 &&
                method.GetParameters()[0].ParameterType == typeof(PhotonView) &&
                declaringType == typeof(CampfireCleanupGuard).FullName &&
                (assembly == "RandomTerrainEnhance" || assembly == "TerrainCustomiser");
        }

        private static void DestroyUnlessProtected(PhotonView view)
        {
            // Protected views are left alone, and all others go to the stored previous call.
            if (TryProtectRegisteredKilnCampfire(view)) return;
            _nextDestroy(view);
        }

        private static bool TryProtectRegisteredKilnCampfire(PhotonView view)
        {
            // Any exception falls back to destroying the view, and only the first failure is
            // logged.
            try
            {
                if (_enabled == null || !_enabled() || view == null) return false;
                var map = Singleton<MapHandler>.Instance;
                // The live handler's segments are read on every call, so campfires registered
                // after install are covered too.
                if (map == null || !IsRegisteredKilnCampfire(map.segments, view)) return false;
                if (LoggedViews.Add(view.GetInstanceID()))
                {
                    _log?.Invoke("[CampfireCleanup] Preserved registered Kiln campfire in segment cleanup; ViewID=" +
                        view.ViewID + ".");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    _log?.Invoke("[CampfireCleanup] Check failed; keeping vanilla destroy: " + ex.Message);
                }
                return false;
            }
        }

        private static bool IsRegisteredKilnCampfire(MapHandler.MapSegment[] segments, PhotonView view)
        {
            if (segments == null || view == null) return false;
            var campfire = view.GetComponent<Campfire>();
            // Example: a Campfire object named kiln_fire passes this check in any letter case,
            // while one named Campfire does not.
            if (campfire == null || campfire.name.IndexOf("Kiln", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            var viewTransform = view.transform;
            var campfireTransform = campfire.transform;
            foreach (var segment in segments)
            {
                if (segment == null || segment.segmentCampfire == null) continue;
                var rootTransform = segment.segmentCampfire.transform;
                // Both the campfire's object and the view's object must be the registered root or
                // below it, so a Kiln campfire whose view lies outside that root is still
                // destroyed.
                bool campfireInRegisteredRoot = campfireTransform == rootTransform ||
                    campfireTransform.IsChildOf(rootTransform);
                bool viewInRegisteredRoot = viewTransform == rootTransform ||
                    viewTransform.IsChildOf(rootTransform);
                if (campfireInRegisteredRoot && viewInRegisteredRoot) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the per-scene log memory so that preserved views are reported again in a new
        /// scene.
        /// </summary>
        internal static void ResetScene()
        {
            LoggedViews.Clear();
        }
    }
}
