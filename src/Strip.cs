/*
 * Trims a GameObject hierarchy down to the components a filter accepts. Transforms are never
 * removed, and neither is any component that another component on the same object declares as
 * required.
 */
using UnityEngine;

namespace EchoProvidencePlayable
{
    internal static class Strip
    {
        /// removes every component the filter rejects, in passes, unless another component still requires it
        internal static void Components(GameObject root, System.Func<Component, bool> keep)
        {
            // Removing a component can free another that only it required, so passes repeat, up to
            // 8, until a pass removes nothing.
            for (int pass = 0; pass < 8; pass++)
            {
                bool removed = false;
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    Component[] comps = t.GetComponents<Component>();
                    foreach (Component c in comps)
                    {
                        if (c && !(c is Transform) && !keep(c) && !RequiredByAnother(c, comps))
                        {
                            // Destroyed immediately, so later checks and passes already see the
                            // component gone.
                            Object.DestroyImmediate(c);
                            removed = true;
                        }
                    }
                }
                if (!removed) break;
            }
        }

        static bool RequiredByAnother(Component c, Component[] comps)
        {
            System.Type type = c.GetType();
            foreach (Component other in comps)
            {
                if (!other || other == c) continue;
                // Inherited RequireComponent attributes count too, and each attribute names up to
                // three types.
                foreach (RequireComponent req in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    if (Needs(req.m_Type0, type) || Needs(req.m_Type1, type) || Needs(req.m_Type2, type)) return true;
            }
            return false;
        }

        /// <summary>
        /// Empty slots are ignored, and a requirement for a base type also protects any subclass of
        /// it.
        /// </summary>
        static bool Needs(System.Type need, System.Type have) => need != null && need.IsAssignableFrom(have);
    }
}
