/*
 * Holds a weak reference to the map handler marked as generated, so IsCurrent can check for that
 * exact instance without keeping it alive once it is gone.
 */
using System;

namespace PeakCompatibility
{
    /// <summary>The generated map instance that later feature systems may treat
    /// as current.  A generation-order flag alone is too broad.</summary>
    internal static class GeneratedMapScope
    {
        private static WeakReference _map = new WeakReference(null);

        internal static void Mark(object handler)
        {
            _map = new WeakReference(handler);
        }

        // Compares the referenced target with the given handler by identity.
        internal static bool IsCurrent(object handler)
        {
            object target = _map.Target;
            return handler != null && target != null && target == handler;
        }

        internal static void Clear()
        {
            _map = new WeakReference(null);
        }
    }
}
