/*
 * Tests for the Wormhole display components, with each scene built the way Unity loads one.
 * Inspector fields are set while the GameObject is inactive, so Awake and OnEnable already see
 * them, and drivers are hooked up as persistent UnityEvent listeners. Each test routes a display's
 * startingEvent, endedEvent and any per-case events into a DisplayProbe, whose log keeps tags in
 * call order, optionally with a snapshot of target state. A single string assertion therefore
 * checks both the order of events and the value before and after each Show. EngineLoop is advanced
 * where a behaviour needs frames, elapsed time or physics. Most groups also assert what Reset puts
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>Scene-side recorder: events wired to Mark(tag) log the tag and, if set, the state the display has changed.</summary>
    public class DisplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Readonly only fixes the list reference; tests empty it between phases with log.Clear()
        /// and then assert on the fresh text.
        /// </summary>
        public readonly List<string> log = new List<string>();
        /// <summary>
        /// Optional snapshot of target state; when it is null Mark logs the bare tag.
        /// </summary>
        public Func<string> state;
        /// <summary>
        /// The snapshot is taken at the moment the event fires, so a start entry shows the value
        /// before the display writes and an end entry the value after, e.g. "start=True end=False".
        /// </summary>
        public void Mark(string tag) => log.Add(state == null ? tag : tag + "=" + state());
        /// <summary>
        /// Entries are joined with single spaces, so an empty log gives an empty string, which the
        /// collision test asserts before any contact is reported.
        /// </summary>
        public string Text => string.Join(" ", log);
    }

    /// <summary>Helpers to build a scene as Unity loads one: fields are set before Awake, events are persistent listeners.</summary>
    public abstract class DisplaySceneTest : SceneTest
    {
        /// <summary>A new GameObject with the component, its inspector fields set before Awake/OnEnable run.</summary>
        protected static T Make<T>(string name, Action<T> set = null, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            // worldPositionStays is false, so the child keeps its local coordinates unchanged
            // rather than being re-posed to hold its world position.
            if (parent != null) go.transform.SetParent(parent, false);
            return Attach(go, set);
        }

        protected static T Attach<T>(GameObject go, Action<T> set = null) where T : Component
        {
            // The object is deactivated so AddComponent does not run Awake or OnEnable before set
            // fills the fields; restoring activeSelf then runs them with the fields in place. An
            // object that was already inactive stays inactive, and its Awake waits.
            bool was = go.activeSelf;
            go.SetActive(false);
            var c = go.AddComponent<T>();
            set?.Invoke(c);
            go.SetActive(was);
            return c;
        }

        /// <summary>Wires the display's startingEvent and endedEvent to a probe that logs "start"/"end" with the state at that moment.</summary>
        protected static DisplayProbe Watch(DisplayBase d, Func<string> state = null)
        {
            // The probe gets its own GameObject so it never shares components or physics messages
            // with the display under test.
            var p = new GameObject("Probe").AddComponent<DisplayProbe>();
            p.state = state;
            On(d.startingEvent, p, "start");
            On(d.endedEvent, p, "end");
            return p;
        }

        /// <summary>
        /// The tag is stored as the listener's serialized string argument, so Mark receives that
        /// fixed tag whatever value the event itself carries.
        /// </summary>
        protected static void On(UnityEventBase e, DisplayProbe p, string tag) => UnityEventTools.AddStringPersistentListener(e, p.Mark, tag);

        /// <summary>A UnityEvent&lt;T&gt; with the display's method as its persistent listener, as a scene wires it.</summary>
        protected static UnityEvent<T> Wire<T>(UnityAction<T> show)
        {
            var e = new UnityEvent<T>();
            // Being persistent, the listener is invoked the way a scene-serialized wiring would
            // be, not as a runtime AddListener.
            UnityEventTools.AddPersistentListener(e, show);
            return e;
        }

        protected static MeshRenderer Cube(string name, Color color, Transform parent = null, float size = 1f)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            // Only two opposite corner vertices are given, which is enough for bounds of edge
            // length size; the mesh has no triangles.
            var mesh = new Mesh { vertices = new[] { Vector3.one * -size / 2, Vector3.one * size / 2 } };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // Each cube gets its own Material instance, so colour changes on one renderer never
            // reach another.
            r.sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
            return r;
        }

        /// <summary>
        /// The probe strings in these tests expect this formatting with two decimals, e.g. "(1.00,
        /// 2.00, 3.00)".
        /// </summary>
        protected static string V(Vector3 v) => v.ToString();

        /// <summary>
        /// Passes when the distance between the vectors is under 1e-3, absorbing float error from
        /// rotations and scaling.
        /// </summary>
        protected static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected} got {actual}");
        /// <summary>
        /// Sums the absolute differences of all four channels, alpha included, and requires the
        /// total to stay under 1e-3.
        /// </summary>
        protected static void Near(Color expected, Color actual) =>
            Assert.True(Math.Abs(expected.r - actual.r) + Math.Abs(expected.g - actual.g) + Math.Abs(expected.b - actual.b) + Math.Abs(expected.a - actual.a) < 1e-3f, $"expected {expected} got {actual}");
    }

    /// <summary>
    /// Tests are grouped into events, transforms, animation and physics messages; every scene is
    /// fresh per test.
    /// </summary>
    public class WormholeDisplayTests : DisplaySceneTest
    {
        // ---- events ----

        [Fact]
        public void BoolToActive_DrivenByFloatToBoolWormhole_SetsEveryTargetInverted()
        {
            var a = new GameObject("A");
            var b = new GameObject("B");
            // With inverse set, a true input deactivates every target and a false input activates
            // them.
            var disp = Make<DispBoolToActive>("Switch", d => { d.targetGameObjects = new[] { a, b }; d.inverse = true; });
            var p = Watch(disp, () => a.activeSelf.ToString());
            var cmp = Make<WmhFloatToBool>("Cmp", w => { w.compareThresholdType = NumberCompareType.Greater; w.threshold = 0.5f; });
            // The display's Show is registered as a persistent listener on the comparator's bool
            // output, so StartTransData drives it directly.
            UnityEventTools.AddBoolPersistentListener(cmp.drivingEventByBoolOut, disp.Show, false);
            EngineLoop.Step();

            // 0.9 is Greater than threshold 0.5, giving true; inverse turns that into inactive for
            // both A and B.
            cmp.StartTransData(0.9f);
            Assert.False(a.activeSelf);
            Assert.False(b.activeSelf);
            cmp.StartTransData(0.1f);
            Assert.True(a.activeSelf && b.activeSelf);
            // The probe reads A: it starts active, so the first pair is start=True end=False, and
            // 0.1 gives false and the reverse pair.
            Assert.Equal("start=True end=False start=False end=True", p.Text);
        }

        [Fact]
        public void BoolToEvent_FiresLevelEveryCallAndEdgesOnlyOnChange_ResetForgetsHistory()
        {
            var d = Make<DispBoolToEvent>("Edge");
            var p = Watch(d);
            // Level events (T/F) are expected on every call, edge events (toT/toF) only when the
            // value differs from the previous call.
            On(d.beTrueEvent, p, "T"); On(d.beFalseEvent, p, "F"); On(d.toTrueEvent, p, "toT"); On(d.toFalseEvent, p, "toF");
            var show = Wire<bool>(d.Show);

            show.Invoke(true); show.Invoke(true); show.Invoke(false); show.Invoke(true);
            // The first true fires only T because there is no previous value; the second true is
            // unchanged; false then true each give the edge before the level.
            Assert.Equal("start T end start T end start toF F end start toT T end", p.Text);

            // After Reset the history is gone, so false fires only F and not toF.
            d.Reset(); p.log.Clear();
            show.Invoke(false);
            Assert.Equal("start F end", p.Text);
        }

        [Fact]
        public void IntToDicIntEvent_DrivenByFloatToIntWormhole_FiresFirstMatchingKeyOnly()
        {
            // Keys 1, 2, 2: the duplicate key lets the test show that only the first matching
            // entry fires.
            var d = Make<DispIntToDicIntEvent>("Dic", x => x.intToEventsDictionary = new[]
            {
                new DicIntEvent { dicKey = 1, targetEvent = new UnityEvent() },
                new DicIntEvent { dicKey = 2, targetEvent = new UnityEvent() },
                new DicIntEvent { dicKey = 2, targetEvent = new UnityEvent() },
            });
            var p = Watch(d);
            // Tags follow array index, so e1 is the first entry with key 2.
            for (int i = 0; i < 3; i++) On(d.intToEventsDictionary[i].targetEvent, p, "e" + i);
            var toInt = Make<WmhFloatToInt>("ToInt");
            UnityEventTools.AddIntPersistentListener(toInt.drivingEventByIntOut, d.Show, 0);
            EngineLoop.Step();

            // 2.7 arrives as 2, matching index 1 only; 7 matches no key, so only start and end are
            // logged.
            toInt.StartTransData(2.7f);
            toInt.StartTransData(7f);
            Assert.Equal("start e1 end start end", p.Text);
        }

        [Fact]
        public void FloatToSegEvent_StartInclusiveEndExclusive_InvalidAndOutOfRangeFireNothing()
        {
            // Entry 0 has start 5 above end 3 and never fires; entries 1 and 2 are adjacent
            // half-open ranges [0,1) and [1,2).
            var d = Make<DispFloatToSegEvent>("Seg", x => x.segToEventsDictionary = new[]
            {
                new FloatSegEvent { dicKeyIncludeStart = 5, dicKeyExcludeEnd = 3, targetEvent = new UnityEvent() },
                new FloatSegEvent { dicKeyIncludeStart = 0, dicKeyExcludeEnd = 1, targetEvent = new UnityEvent() },
                new FloatSegEvent { dicKeyIncludeStart = 1, dicKeyExcludeEnd = 2, targetEvent = new UnityEvent() },
            });
            var p = Watch(d);
            for (int i = 0; i < 3; i++) On(d.segToEventsDictionary[i].targetEvent, p, "s" + i);
            var show = Wire<float>(d.Show);

            show.Invoke(0f); show.Invoke(1f); show.Invoke(2f); show.Invoke(4f); show.Invoke(-0.5f);
            // 0 hits s1; 1 hits s2 because s1 excludes its end; 2 lies past both ends; 4 falls
            // between 3 and 5 but only in the invalid entry; -0.5 is below all, so the last three
            // log only start and end.
            Assert.Equal("start s1 end start s2 end start end start end start end", p.Text);
        }

        [Fact]
        public void StringToDicStringEvent_MatchesByLevenshteinSimilarityWithinTolerance()
        {
            // Per the inline comments, a key matches when similarity is at least 1 minus
            // tolerance, so 0.2 needs 0.8 and 0 needs an exact match.
            var d = Make<DispStringToDicStringEvent>("Words", x => x.stringToEventsDictionary = new[]
            {
                new DicStringEvent { dicKey = "open", tolerance = 0f, targetEvent = new UnityEvent() },
                new DicStringEvent { dicKey = "hello world", tolerance = 0.2f, targetEvent = new UnityEvent() },
            });
            var p = Watch(d);
            On(d.stringToEventsDictionary[0].targetEvent, p, "open");
            On(d.stringToEventsDictionary[1].targetEvent, p, "hello");
            var show = Wire<string>(d.Show);

            show.Invoke("open");          // exact
            show.Invoke("opem");          // tolerance 0: no
            show.Invoke("helo wrld");     // 2 edits of 11: similarity 0.82 ≥ 0.8
            show.Invoke("help word");     // 3 edits: 0.73 < 0.8
            Assert.Equal("start open end start end start hello end start end", p.Text);
            // kitten to sitting takes two substitutions and one insertion, so the public helper
            // must return 3.
            Assert.Equal(3, DispStringToDicStringEvent.LevenshteinDistance("kitten", "sitting"));
        }

        [Fact]
        public void IntToRightWrongEvent_ComparesWithPoolOrRange_ResetRerolls_InvalidRangeSkips()
        {
            // A one-value pool makes the right answer fixed at 7.
            var fixedPool = Make<DispIntToRightWrongEvent>("Quiz", x => x.rightIntsPool = new[] { 7 });
            var p = Watch(fixedPool);
            On(fixedPool.eventOfEqualTarget, p, "right");
            On(fixedPool.eventOfNotEqualTarget, p, "wrong");
            var show = Wire<int>(fixedPool.Show);
            show.Invoke(7); show.Invoke(3);
            Assert.Equal("start right end start wrong end", p.Text);

            var range = Make<DispIntToRightWrongEvent>("Range", x => { x.rightIntsAreaStart = 4; x.rightIntsAreaEnd = 6; });
            var seen = new HashSet<int>();
            // Reset rerolls the target from the inclusive range 4..6; the chance that 60 draws
            // miss one of the three values is about 3 × (2/3)^60, around 8e-11.
            for (int i = 0; i < 60; i++) { range.Reset(); seen.Add(range.CurrentTargetInt); }
            Assert.Equal(new[] { 4, 5, 6 }, seen.OrderBy(v => v));

            var bad = Make<DispIntToRightWrongEvent>("Bad", x => { x.rightIntsAreaStart = 5; x.rightIntsAreaEnd = 2; });
            var pb = Watch(bad);
            On(bad.eventOfEqualTarget, pb, "right");
            On(bad.eventOfNotEqualTarget, pb, "wrong");
            // A range with start above end gives no target, so Show logs start and end but neither
            // right nor wrong.
            bad.Show(5);
            Assert.Equal("start end", pb.Text);
        }

        [Fact]
        public void FloatToDelayEvent_FiresAfterTheDelayThenEnds_ResetCancels()
        {
            var d = Make<DispFloatToDelayEvent>("Delay", x => x.delayTime = 0.05f);
            var p = Watch(d);
            On(d.drivingEvent, p, "fire");
            float t0 = Time.time;
            float fired = -1;
            // A runtime listener records the time of the delayed event, alongside the persistent
            // probe tag.
            d.drivingEvent.AddListener(() => fired = Time.time);

            // The argument 0.2 overrides delayTime 0.05; only start is logged synchronously, fire
            // and end arrive later.
            Wire<float>(d.Show).Invoke(0.2f);
            Assert.Equal("start", p.Text);
            // Three entries means end comes after the delayed fire, not when Show returns; the
            // wait is capped at 3 seconds.
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 3, 3f));
            Assert.Equal("start fire end", p.Text);
            Assert.True(fired - t0 >= 0.2f - 1e-3f);

            p.log.Clear();
            // With no argument the delay is delayTime, 0.05 s.
            d.Show();                         // uses delayTime
            d.Reset();
            // Runs a fixed 0.2 s, well past the 0.05 s delay; Reset before it must cancel the
            // pending fire and its end.
            EngineLoop.RunUntil(() => false, 0.2f);
            Assert.Equal("start", p.Text);
        }

        // ---- transforms ----

        [Fact]
        public void FloatToLocalPositionEulerScale_SetOrAddOnAxes_FindByName_ResetRestores()
        {
            var cube = new GameObject("Cube").transform;
            cube.localPosition = new Vector3(1, 2, 3);
            var pos = Make<DispFloatToLocalPosition>("Pos", x => { x.targetTransform = cube; x.targetAxis = Axis.Y; });
            // The rotation display finds its target by the name "Cube" instead of a reference.
            var rot = Make<DispFloatToLocalEulerAngles>("Rot", x => { x.targetTransformName = "Cube"; x.targetAxis = Axis.Y; });
            var scl = Make<DispFloatToLocalScale>("Scl", x => { x.targetTransform = cube; x.targetAxis = Axis.All; });
            var p = Watch(pos, () => V(cube.localPosition));
            var calc = Make<WmhCalPlusFloatsToFloat>("Calc", c => { c.augend = 2; c.addend = 3; });
            // The calculator's result, 2 + 3 = 5, is fed to the position display, which writes it
            // to local Y.
            UnityEventTools.AddFloatPersistentListener(calc.drivingEventByResult, pos.Show, 0f);
            EngineLoop.Step();

            calc.StartTransData();
            EngineLoop.Run(2);
            Assert.Equal("start=(1.00, 2.00, 3.00) end=(1.00, 5.00, 3.00)", p.Text);
            // In delta mode on XZ, 2 is added to x and z: (1, 5, 3) becomes (3, 5, 5).
            pos.floatIsDelta = true; pos.targetAxis = Axis.XZ;
            pos.Show(2);
            Near(new Vector3(3, 5, 5), cube.localPosition);

            rot.Show(90);
            rot.floatIsDelta = true;
            // Set to 90, then delta -30 gives 60 on Y.
            rot.Show(-30);
            Near(new Vector3(0, 60, 0), cube.localEulerAngles);

            scl.Show(2);
            scl.floatIsDelta = true;
            // Set to 2 on all axes, then delta 0.5 is added rather than multiplied, giving 2.5.
            scl.Show(0.5f);
            Near(new Vector3(2.5f, 2.5f, 2.5f), cube.localScale);

            // Each Reset must restore the values from before its display first wrote, (1, 2, 3),
            // zero rotation and unit scale, even after several set and delta writes.
            pos.Reset(); rot.Reset(); scl.Reset();
            Near(new Vector3(1, 2, 3), cube.localPosition);
            Near(Vector3.zero, cube.localEulerAngles);
            Near(Vector3.one, cube.localScale);
        }

        [Fact]
        public void JsonVec2ToLocalPos_WritesScaledPairOnThePlane_BadJsonLeavesItUnchanged()
        {
            var t = new GameObject("Puck").transform;
            t.localPosition = new Vector3(9, 9, 9);
            var d = Make<DispJsonVec2ToLocalPos>("Vec2", x => { x.targetTransform = t; x.scaleRatio = new Vector2(2, 3); x.targetPlane = Wormhole.Plane.XY; });
            var p = Watch(d, () => V(t.localPosition));
            var show = Wire<string>(d.Show);

            // With scaleRatio (2, 3) on XY, x = 1 × 2 and y = 2 × 3, while z keeps 9.
            show.Invoke("{\"x\":1,\"y\":2}");
            Near(new Vector3(2, 6, 9), t.localPosition);
            d.targetPlane = Wormhole.Plane.YZ;
            // On YZ the pair (1, 1) scales to y = 2 and z = 3; x keeps the 2 from before.
            show.Invoke("{\"x\":1,\"y\":1}");
            Near(new Vector3(2, 2, 3), t.localPosition);
            d.targetPlane = Wormhole.Plane.XZ;
            // Surrounding whitespace is accepted; on XZ the pair becomes x = -2 and z = 1.5, y
            // keeps 2.
            show.Invoke(" {\"x\":-1,\"y\":0.5} ");
            Near(new Vector3(-2, 2, 1.5f), t.localPosition);
            // A JSON array is not an x/y object, so the position is left as it was.
            show.Invoke("[1,2]");
            Near(new Vector3(-2, 2, 1.5f), t.localPosition);
            // Four Show calls give eight entries: start and end are logged even for input that
            // changes nothing.
            Assert.Equal(8, p.log.Count);
            d.Reset();
            Near(new Vector3(9, 9, 9), t.localPosition);
        }

        [Fact]
        public void JsonVec3ToLocalPosEulerScale_WriteScaledVectors_ResetRestores()
        {
            var t = new GameObject("Box").transform;
            var pos = Make<DispJsonVec3ToLocalPos>("P", x => { x.targetTransform = t; x.valueRatio = new Vector3(1, 2, 3); });
            var rot = Make<DispJsonVec3ToLocalEulerAngles>("R", x => x.targetTransform = t);
            var scl = Make<DispJsonVec3ToScale3>("S", x => { x.targetTransform = t; x.valueRatio = Vector3.one * 0.5f; });
            var p = Watch(scl, () => V(t.localScale));
            const string json = "{\"x\":10,\"y\":20,\"z\":30}";

            Wire<string>(pos.Show).Invoke(json);
            Wire<string>(rot.Show).Invoke("{\"x\":0,\"y\":45,\"z\":0}");
            Wire<string>(scl.Show).Invoke(json);
            // Position is (10, 20, 30) times valueRatio (1, 2, 3).
            Near(new Vector3(10, 40, 90), t.localPosition);
            Near(new Vector3(0, 45, 0), t.localEulerAngles);
            // Scale goes from the default one to (10, 20, 30) × 0.5.
            Assert.Equal("start=(1.00, 1.00, 1.00) end=(5.00, 10.00, 15.00)", p.Text);

            // An empty string leaves the scale untouched.
            scl.Show("");
            Near(new Vector3(5, 10, 15), t.localScale);
            pos.Reset(); rot.Reset(); scl.Reset();
            Near(Vector3.zero, t.localPosition);
            Near(Vector3.zero, t.localEulerAngles);
            Near(Vector3.one, t.localScale);
        }

        [Fact]
        public void TransformDisplays_TargetTransformNameSetAfterAwake_NextShowDrivesThatObject_ResetRestoresIt()
        {
            var target = new GameObject("Target").transform;
            target.localPosition = new Vector3(1, 2, 3); target.localEulerAngles = new Vector3(0, 10, 0); target.localScale = Vector3.one * 3;
            // Checks one display: its own transform must stay put, the named target must move by
            // more than 0.1, and Reset must return the target to its values before Show.
            void Check(DisplayBase d, Action<string> setName, Action show, Func<Transform, Vector3> read)
            {
                Vector3 own = read(d.transform), ori = read(target);
                // The name is set through the property after Awake has already run, so the display
                // has to look the target up again on the next Show.
                setName("Target");
                show();
                Near(own, read(d.transform));
                Assert.True((read(target) - ori).magnitude > 0.1f, d.GetType().Name);
                d.Reset();
                Near(ori, read(target));
            }
            const string json = "{\"x\":4,\"y\":45,\"z\":6}";

            var fp = Make<DispFloatToLocalPosition>("FP", x => x.targetAxis = Axis.X);
            Check(fp, n => fp.TargetTransformName = n, () => fp.Show(5), t => t.localPosition);
            var fr = Make<DispFloatToLocalEulerAngles>("FR", x => x.targetAxis = Axis.Y);
            Check(fr, n => fr.TargetTransformName = n, () => fr.Show(45), t => t.localEulerAngles);
            var fs = Make<DispFloatToLocalScale>("FS", x => x.targetAxis = Axis.All);
            Check(fs, n => fs.TargetTransformName = n, () => fs.Show(2), t => t.localScale);
            var j2 = Make<DispJsonVec2ToLocalPos>("J2");
            Check(j2, n => j2.TargetTransformName = n, () => j2.Show(json), t => t.localPosition);
            var jp = Make<DispJsonVec3ToLocalPos>("JP");
            Check(jp, n => jp.TargetTransformName = n, () => jp.Show(json), t => t.localPosition);
            var jr = Make<DispJsonVec3ToLocalEulerAngles>("JR");
            Check(jr, n => jr.TargetTransformName = n, () => jr.Show(json), t => t.localEulerAngles);
            var js = Make<DispJsonVec3ToScale3>("JS");
            Check(js, n => js.TargetTransformName = n, () => js.Show(json), t => t.localScale);
        }

        /// <summary>
        /// Builds a parent with count white cubes as children, child i at local x = i and y = 0.
        /// </summary>
        Transform Row(string name, int count)
        {
            var parent = new GameObject(name).transform;
            for (int i = 0; i < count; i++) Cube(name + i, Color.white, parent).transform.localPosition = new Vector3(i, 0, 0);
            return parent;
        }

        [Fact]
        public void FloatsStringToPositionArray_OneToOneOrHeadToTail_BadNumberIsZero_ResetRestores()
        {
            var parent = Row("Bars", 3);
            var d = Make<DispFloatsStringToPositionArray>("Pos", x => { x.targetTransformsParent = parent; x.drivingAxis = Axis.Y; x.scaleRatio = 2; });
            var p = Watch(d, () => parent.GetChild(0).localPosition.y.ToString());
            var show = Wire<string>(d.Show);
            float[] Ys() => Enumerable.Range(0, 3).Select(i => parent.GetChild(i).localPosition.y).ToArray();

            // The full-width comma is accepted as a separator: 1 × scaleRatio 2 gives 2, "x"
            // counts as 0, and the third bar ends at 0.
            show.Invoke("1，x");
            Assert.Equal(new[] { 2f, 0f, 0f }, Ys());
            Assert.Equal("start=0 end=2", p.Text);
            d.averageToTarget = true;
            // Head-to-tail spreads five inputs over three bars; the expected values are inputs 0,
            // 2 and 4 (first, middle, last) times 2.
            show.Invoke("0,1,2,3,4");
            Assert.Equal(new[] { 0f, 4f, 8f }, Ys());
            // Only the driving axis is written; the third bar keeps its x of 2 from Row.
            Assert.Equal(2f, parent.GetChild(2).localPosition.x);
            d.Reset();
            Assert.Equal(new[] { 0f, 0f, 0f }, Ys());
        }

        [Fact]
        public void FloatsStringToScaleArray_HeadToTailUsesFirstAndLastInput()
        {
            var parent = Row("Bars", 3);
            var d = Make<DispFloatsStringToScaleArray>("Scale", x => { x.targetTransformsParent = parent; x.drivingAxis = Axis.Y; x.averageToTarget = true; });
            var p = Watch(d, () => parent.GetChild(2).localScale.y.ToString());

            // Spread over three bars, the five inputs give 0.5, 2 and 4 (first, middle, last),
            // unscaled here.
            Wire<string>(d.Show).Invoke("0.5,1,2,3,4");
            Assert.Equal(new[] { 0.5f, 2f, 4f }, Enumerable.Range(0, 3).Select(i => parent.GetChild(i).localScale.y));
            Assert.Equal(1f, parent.GetChild(0).localScale.x);
            Assert.Equal("start=1 end=4", p.Text);
            d.averageToTarget = false;
            // One-to-one with a single value writes only bar 0; bars 1 and 2 keep 2 and 4.
            d.Show("3");
            Assert.Equal(new[] { 3f, 2f, 4f }, Enumerable.Range(0, 3).Select(i => parent.GetChild(i).localScale.y));
            d.Reset();
            Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(Vector3.one, parent.GetChild(i).localScale));
        }

        /// <summary>
        /// Opaque black, used as the gradient's start key and as an expected colour.
        /// </summary>
        static readonly Color Black = new Color(0, 0, 0, 1);

        static Gradient BlackToWhite() => new Gradient
        {
            colorKeys = new[] { new GradientColorKey(Black, 0f), new GradientColorKey(Color.white, 1f) },
        };

        [Fact]
        public void FloatsStringToColorArray_NormalizesIntoGradient_ResetRestores()
        {
            var parent = Row("Tiles", 3);
            // Attached to the parent, the display is expected to collect the three child renderers
            // itself.
            var d = Attach<DispFloatsStringToColorArray>(parent.gameObject, x => { x.normalizationRatio = 0.25f; x.gradient = BlackToWhite(); });
            var rs = parent.GetComponentsInChildren<Renderer>();
            Assert.Equal(3, d.targetRenderers.Length);
            var p = Watch(d, () => rs[2].material.color.r.ToString("F2"));

            // With ratio 0.25, 0 maps to 0 (black), 2 to 0.5 (mid grey) and 8 to 2, clamped to 1
            // (white).
            Wire<string>(d.Show).Invoke("0,2,8");
            Near(Black, rs[0].material.color);
            Near(new Color(0.5f, 0.5f, 0.5f), rs[1].material.color);
            Near(Color.white, rs[2].material.color);
            d.averageToTarget = true;
            // Head-to-tail takes 4 for tile 0 (1, white) and 2 for tile 2 (0.5, grey).
            d.Show("4,0,0,0,2");
            Near(Color.white, rs[0].material.color);
            Near(new Color(0.5f, 0.5f, 0.5f), rs[2].material.color);
            Assert.Equal("start=1.00 end=1.00 start=1.00 end=0.50", p.Text);
            // A colour set outside the display must still be replaced by the originals on Reset.
            rs[0].material.color = Color.red;
            d.Reset();
            Assert.All(rs, r => Near(Color.white, r.material.color));
        }

        [Fact]
        public void FloatToColorBrightnessAlpha_SetMaterialColour_ResetRestores()
        {
            var orig = new Color(0.8f, 0.6f, 0.4f, 0.5f);
            var r = Cube("Lamp", orig);
            var color = Make<DispFloatToColor>("C", x => { x.targetRenderers = new Renderer[] { r }; x.gradient = new Gradient { colorKeys = new[] { new GradientColorKey(Color.red, 0), new GradientColorKey(Color.blue, 1) } }; });
            var bright = Make<DispFloatToColorBrightness>("B", x => { x.targetRenderers = new Renderer[] { r }; x.valueRatio = 0.5f; });
            var alpha = Make<DispFloatToAlpha>("A", x => x.targetRenderer = r);
            var p = Watch(alpha, () => r.material.color.a.ToString("F2"));

            Wire<float>(color.Show).Invoke(0.5f);
            // Gradient red to blue at 0.5 gives (0.5, 0, 0.5), and alpha becomes 1 instead of the
            // original 0.5.
            Near(new Color(0.5f, 0, 0.5f, 1f), r.material.color);
            // 3 is past the gradient's end and gives pure blue.
            color.Show(3f);
            Near(Color.blue, r.material.color);
            Wire<float>(bright.Show).Invoke(1f);
            // Brightness scales the original colour, not the current blue: 1 × 0.5 halves RGB and
            // keeps alpha 0.5.
            Near(new Color(0.4f, 0.3f, 0.2f, 0.5f), r.material.color);
            // 10 × 0.5 = 5 is capped so the result equals the original colour.
            bright.Show(10f);
            Near(orig, r.material.color);
            Wire<float>(alpha.Show).Invoke(0.25f);
            Near(new Color(0.8f, 0.6f, 0.4f, 0.25f), r.material.color);
            // Negative alpha clamps to 0, as the last probe pair shows.
            alpha.Show(-1f);
            Assert.Equal("start=0.50 end=0.25 start=0.25 end=0.00", p.Text);
            color.Show(0f);
            color.Reset();
            Near(orig, r.material.color);
        }

        [Fact]
        public void FloatToLightIntensity_ClampsAtZero_ResetRestores()
        {
            var go = new GameObject("Lamp");
            go.AddComponent<Light>().intensity = 1.5f;
            var d = Attach<DispFloatToLightIntensity>(go);
            var p = Watch(d, () => go.GetComponent<Light>().intensity.ToString());
            var show = Wire<float>(d.Show);
            show.Invoke(3f);
            // -2 clamps to zero intensity.
            show.Invoke(-2f);
            Assert.Equal("start=1.5 end=3 start=3 end=0", p.Text);
            d.Reset();
            Assert.Equal(1.5f, go.GetComponent<Light>().intensity);
        }

        [Fact]
        public void FloatToForceAndTorque_AddScaledVectorsOnTheAxis_WorldOrBodyFrame()
        {
            var body = new GameObject("Body");
            // Rotated 90° about Y, the body's forward is world +X and its right is world -Z.
            body.transform.rotation = Quaternion.Euler(0, 90, 0);
            var rb = body.AddComponent<Rigidbody>();
            var force = Attach<DispFloatToForce>(body, x => { x.forceAxis = AxisXYZ.Y; x.floatToForceScale = 10; });
            var torque = Attach<DispFloatToTorque>(body, x => { x.torqueAxis = AxisXYZ.X; x.relative = true; });
            var p = Watch(force, () => V(rb.GetAccumulatedForce(1f)));

            // 0.5 × scale 10 = 5 along world Y.
            Wire<float>(force.Show).Invoke(0.5f);
            force.relative = true; force.forceAxis = AxisXYZ.Z;
            force.Show(0.2f);                                     // body's forward is world +X
            // 0.2 × 10 = 2 along the body's forward (+X) is added to the earlier (0, 5, 0).
            Near(new Vector3(2, 5, 0), rb.GetAccumulatedForce(1f));
            Assert.Equal("start=(0.00, 0.00, 0.00) end=(0.00, 5.00, 0.00) start=(0.00, 5.00, 0.00) end=(2.00, 5.00, 0.00)", p.Text);

            Wire<float>(torque.Show).Invoke(2f);                  // body's right is world -Z
            torque.relative = false; torque.forceMode = ForceMode.Impulse; torque.torqueAxis = AxisXYZ.Y;
            torque.Show(1f);
            // Relative X torque of 2 adds (0, 0, -2); the world-Y impulse of 1 read over a 0.5
            // step counts as 2, giving (0, 2, -2).
            Near(new Vector3(0, 2, -2), rb.GetAccumulatedTorque(0.5f));
        }

        // ---- animation ----

        [Fact]
        public void FloatToAnimation_FreezesTheClipAtScaledClampedTime_ResetRewinds()
        {
            var go = new GameObject("Door");
            var anim = go.AddComponent<Animation>();
            anim.AddClip(new AnimationClip { name = "Open", length = 2f }, "Open");
            var d = Attach<DispFloatToAnimation>(go, x => { x.targetClipName = "Open"; x.valueRatio = 2f; });
            var p = Watch(d, () => anim["Open"].time.ToString("F2"));

            // 0.5 × valueRatio 2 puts the clip at 1 s; the state stays enabled so the pose is
            // held.
            Wire<float>(d.Show).Invoke(0.5f);
            EngineLoop.RunUntil(() => false, 0.05f);
            Assert.Equal(1f, anim["Open"].time);
            Assert.True(anim["Open"].enabled);
            // 5 × 2 = 10 is clamped to the clip length 2.
            d.Show(5f);
            Assert.Equal("start=0.00 end=1.00 start=1.00 end=2.00", p.Text);
            d.Reset();
            Assert.Equal(0f, anim["Open"].time);
            Assert.Equal(1f, anim["Open"].speed);
            Assert.False(anim["Open"].enabled);

            // A clip name the Animation lacks changes nothing; start and end still fire.
            d.targetClipName = "Close";
            p.log.Clear();
            d.Show(1f);
            Assert.Equal("start=0.00 end=0.00", p.Text);
        }

        [Fact]
        public void FloatToAnimator_FreezesCurrentStateAtSeconds_ResetResumes()
        {
            var go = new GameObject("Robot");
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = "Walk", length = 4f } } };
            var d = Attach<DispFloatToAnimator>(go);
            var p = Watch(d, () => animator.GetCurrentAnimatorStateInfo(0).normalizedTime.ToString("F2"));

            // 1 second into a 4-second clip is normalized time 0.25, and speed 0 freezes it there.
            Wire<float>(d.Show).Invoke(1f);
            EngineLoop.RunUntil(() => false, 0.05f);
            Assert.Equal(0.25f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 3);
            Assert.Equal(0f, animator.speed);
            // 9 s is past the 4 s clip, so normalized time clamps to 1.
            d.Show(9f);
            Assert.Equal("start=0.00 end=0.25 start=0.25 end=1.00", p.Text);
            d.Reset();
            Assert.Equal(1f, animator.speed);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 0.05f);
        }

        /// <summary>
        /// Minimal asset whose duration is whatever length is set, giving the director a fixed
        /// 5-second timeline.
        /// </summary>
        class Timeline : PlayableAsset
        {
            public double length;
            public override double duration => length;
        }

        [Fact]
        public void FloatToTimeline_PlaysSegmentThenPauses_FreezesAtScaledTime()
        {
            var go = new GameObject("Show");
            var director = go.AddComponent<PlayableDirector>();
            director.playableAsset = new Timeline { length = 5 };
            var d = Attach<DispFloatToTimeline>(go, x => { x.valueRatio = 2f; });
            d.SetTimeOfStarting(0.3f);
            // With the end before the start, the segment still plays from 0.1 to 0.3.
            d.SetTimeOfEnding(0.1f);                              // swapped: plays 0.1 → 0.3
            var p = Watch(d, () => director.time.ToString("F1"));
            EngineLoop.Step();

            d.Show();
            Assert.Equal(PlayState.Playing, director.state);
            Assert.True(EngineLoop.RunUntil(() => director.state == PlayState.Paused, 3f));
            Assert.Equal(0.3, director.time, 3);
            // End is logged when the director jumps to 0.1 and starts playing, not when it pauses
            // at 0.3.
            Assert.Equal("start=0.0 end=0.1", p.Text);

            // 1 × valueRatio 2 holds the timeline at 2 s.
            Wire<float>(d.Show).Invoke(1f);
            EngineLoop.RunUntil(() => false, 0.05f);
            Assert.Equal(2.0, director.time, 3);
            // 10 × 2 = 20 is clamped to the 5 s duration.
            d.Show(10f);
            Assert.Equal(5.0, director.time, 3);
            d.Reset();
            Assert.Equal(PlayState.Paused, director.state);
            Assert.Equal(0.0, director.time, 3);
        }

        // ---- physics messages ----

        [Fact]
        public void ObjCollisionToEvent_EnterStayExitSplitByNameWhitelist()
        {
            var body = new GameObject("Ball");
            body.AddComponent<BoxCollider>();
            var d = Attach<DispObjCollisionToEvent>(body);
            // The display is expected to add a Rigidbody so collision messages reach the ball.
            Assert.NotNull(body.GetComponent<Rigidbody>());
            var p = Watch(d);
            On(d.collisionEnterEvent, p, "in"); On(d.stayEvent, p, "stay"); On(d.collisionExitEvent, p, "out");
            On(d.collisionEnterWrongEvent, p, "in!"); On(d.stayWrongEvent, p, "stay!"); On(d.collisionExitWrongEvent, p, "out!");
            var goal = new GameObject("Goal"); goal.AddComponent<BoxCollider>();
            var wall = new GameObject("Wall"); wall.AddComponent<BoxCollider>(); wall.transform.position = new Vector3(10, 0, 0);

            // Ball and Goal overlap at the origin, but with no whitelist the contact logs nothing.
            EngineLoop.Step();                       // no whitelist: contacts are ignored
            Assert.Equal("", p.Text);
            d.SetTargetObjs("Goal");
            EngineLoop.Step();
            goal.transform.position = new Vector3(5, 0, 0);
            EngineLoop.Step();
            // The enter happened before the whitelist, so only stay fires; stay is not wrapped in
            // start and end, but the exit after Goal moves away is.
            Assert.Equal("stay start out end", p.Text);

            p.log.Clear();
            body.transform.position = new Vector3(10, 0, 0);
            EngineLoop.Run(2);
            // Wall is not whitelisted, so the wrong-event variants fire: enter wrapped in start
            // and end, stay bare.
            Assert.Equal("start in! end stay!", p.Text);
        }

        [Fact]
        public void ObjEnterToEvent_TriggerEnterStayExitSplitByNameWhitelist()
        {
            var body = new GameObject("Player");
            body.AddComponent<BoxCollider>();
            var d = Attach<DispObjEnterToEvent>(body);
            var p = Watch(d);
            On(d.enterEvent, p, "in"); On(d.stayEvent, p, "stay"); On(d.exitEvent, p, "out");
            On(d.enterWrongEvent, p, "in!"); On(d.exitWrongEvent, p, "out!");
            var zone = new GameObject("Zone");
            zone.transform.position = new Vector3(0, 5, 0);
            zone.AddComponent<BoxCollider>().isTrigger = true;
            var trap = new GameObject("Trap");
            trap.transform.position = new Vector3(0, -5, 0);
            trap.AddComponent<BoxCollider>().isTrigger = true;
            // The whitelist is taken from the GameObject itself rather than a name.
            d.SetTargetObjsByGameObject(zone);
            EngineLoop.Step();

            body.transform.position = new Vector3(0, 5, 0);
            EngineLoop.Run(2);
            body.transform.position = new Vector3(0, -5, 0);
            EngineLoop.Step();
            // Moving from Zone to Trap in one step logs Trap's wrong enter before Zone's exit.
            Assert.Equal("start in end stay start in! end start out end", p.Text);
        }
    }
}
