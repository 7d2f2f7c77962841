// Stand-in for the Easy Performant Outline asset (EPOOutline): the camera's Outliner and the Outlinable with its list of renderers.
using System.Collections.Generic;
using UnityEngine;

namespace EPOOutline
{
    public enum RenderersAddingMode { MeshRenderer }

    /// <summary>Draws the outlines of the Outlinables for its camera (no rendering here).</summary>
    public class Outliner : MonoBehaviour { }

    /// <summary>An object to outline: keeps the renderers it outlines.</summary>
    public class Outlinable : MonoBehaviour
    {
        public List<Component> OutlineTargets = new List<Component>();

        /// <summary>Adds the renderers of this object and its children (of the mode's kind) that are not in the list yet.</summary>
        public void AddAllChildRenderersToRenderingList(RenderersAddingMode renderersAddingMode)
        {
            foreach (var c in GetComponentsInChildren<Component>(true))
                if (IsKind(c, renderersAddingMode) && !OutlineTargets.Contains(c)) OutlineTargets.Add(c);
        }
        static bool IsKind(Component c, RenderersAddingMode mode)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType) if (t.Name == mode.ToString()) return true;
            return false;
        }
    }
}
