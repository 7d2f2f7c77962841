/*
 * Defines two sample classes: Lamp counts ticks, stores a label and creates named scene objects,
 * while Spinner overrides HotFixClassBase hooks to rescale, move and rename its myTransform and to
 * record strings.
 */
using DllUtility;
using UnityEngine;

namespace HotFixSample
{
    /// <summary>A plain hot-fix class: fields, instance and static methods.</summary>
    public class Lamp
    {
        public bool TestBool;
        public int ticks;
        public string label = "";

        public void Tick() { ticks++; }
        public void SetLabel(string s) { label = s; }
        /// <summary>
        /// The reference is dropped, because constructing a GameObject already adds it to the
        /// active scene.
        /// </summary>
        public static void Spawn() { new GameObject("Spawned"); }
        public static void Spawn(string name) { new GameObject(name); }
    }

    /// <summary>A hot-fix class deriving the program's HotFixClassBase.</summary>
    public class Spinner : HotFixClassBase
    {
        public int updates;
        public string note = "";

        public override void Awake() { myTransform.localScale = new Vector3(2, 2, 2); }
        public override void Start() { myTransform.localPosition = new Vector3(1, 0, 0); }
        public override void Update() { updates++; }
        public override void VDefaultVoidMethod() { myTransform.name = "Spun"; }
        public override void VDefaultVoidMethodStr(string str) { note = str; }
        /// <summary>
        /// The name is read at call time, so after VDefaultVoidMethod an input of "x" returns
        /// "Spun:x".
        /// </summary>
        public override string VDefaultStrMethodStr(string str) { return myTransform.name + ":" + str; }
        public void Mark(string s) { note = "mark " + s; }
    }
}
