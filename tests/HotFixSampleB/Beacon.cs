using UnityEngine;

namespace HotFixSampleB
{
    /// <summary>The second hot-fix DLL's class.</summary>
    public class Beacon
    {
        public static void Light(string name) { new GameObject("Beacon " + name); }
    }
}
