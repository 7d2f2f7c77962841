/*
 * Checks the wormhole converters by wiring their UnityEvents to probes or display components and
 * asserting what arrives. These components take numbers, strings, times, transforms, input or
 * parameter data and pass results on through events. WormholeSceneTest collects every log message
 * while a test runs and keeps the non-plain ones apart, so tests can assert that a bad input
 * logged an error. Each test builds its objects, wires persistent listeners, steps one frame and
 * pushes data with StartTransData or setters. It then reads results at once, or steps more frames
 * for outputs sent each frame. Some tests switch to a culture with a comma decimal separator and
 * restore it in finally, to show that dot-decimal text is read and written the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>A scene object whose methods the wormholes' events are wired to; it keeps what arrives.</summary>
    public class WmhProbe : MonoBehaviour
    {
        /// <summary>
        /// Values are boxed as object, so one probe type can keep floats, ints, strings and bools,
        /// and tests can compare them against object arrays.
        /// </summary>
        public readonly List<object> got = new List<object>();
        public void OnFloat(float v) => got.Add(v);
        public void OnInt(int v) => got.Add(v);
        public void OnString(string v) => got.Add(v);
        public void OnBool(bool v) => got.Add(v);
        public void OnVoid() => got.Add("void");
        public void ShowContent(string xml) => got.Add(xml);
        /// <summary>
        /// Null when nothing has arrived yet.
        /// </summary>
        public object Last => got.LastOrDefault();
    }

    /// <summary>A scene test that keeps the logs (and apart the warnings and errors) written while it runs.</summary>
    public abstract class WormholeSceneTest : SceneTest
    {
        protected readonly List<string> errors = new List<string>(), logs = new List<string>();
        /// <summary>
        /// Subscribed per test instance and removed in Dispose before the base cleanup, so messages
        /// from one test do not reach another test's lists.
        /// </summary>
        protected WormholeSceneTest() => Application.logMessageReceived += OnLog;
        /// <summary>
        /// Every message goes into logs; anything other than LogType.Log (warnings, errors,
        /// asserts, exceptions) also goes into errors.
        /// </summary>
        void OnLog(string message, string stack, LogType type) { logs.Add(message); if (type != LogType.Log) errors.Add(message); }
        public override void Dispose() { Application.logMessageReceived -= OnLog; base.Dispose(); }
        protected static WmhProbe NewProbe(string name = "WmhProbe") => new GameObject(name).AddComponent<WmhProbe>();
        /// <summary>
        /// A null name falls back to the component type's name.
        /// </summary>
        protected static T New<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();
    }

    public class WormholeConverterTests : WormholeSceneTest
    {

        [Fact]
        public void PlusDrivesLocalScaleOfWiredCube()
        {
            var calc = new GameObject("Calc").AddComponent<WmhCalPlusFloatsToFloat>();
            var disp = new GameObject("Cube").AddComponent<DispFloatToLocalScale>();
            disp.targetAxis = Axis.All;
            // The result is 2 + 3 = 5, which DispFloatToLocalScale with Axis.All applies to all
            // three axes.
            calc.augend = 2; calc.addend = 3;
            UnityEventTools.AddFloatPersistentListener(calc.drivingEventByResult, disp.Show, 0f);
            // One frame runs before any data is pushed, as in every test here.
            EngineLoop.Step();
            calc.StartTransData();
            EngineLoop.Run(2);
            Assert.Equal(new Vector3(5, 5, 5), disp.transform.localScale);
        }

        [Fact]
        public void ArithmeticWormholesDriveTheirResults()
        {
            var minusF = New<WmhCalMinusFloatsToFloat>(); var multiF = New<WmhCalMultiFloatsToFloat>();
            var plusI = New<WmhCalPlusIntsToInt>(); var minusI = New<WmhCalMinusIntsToInt>(); var multiI = New<WmhCalMultiIntsToInt>();
            var text = New<Text>("Label"); var label = text.gameObject.AddComponent<DispStringIntFloatToTextComponent>();
            var p = new[] { NewProbe(), NewProbe(), NewProbe(), NewProbe() };
            UnityEventTools.AddFloatPersistentListener(minusF.drivingEventByResult, label.ShowFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(multiF.drivingEventByResult, p[0].OnFloat, 0f);
            UnityEventTools.AddIntPersistentListener(plusI.drivingEventByResult, p[1].OnInt, 0);
            UnityEventTools.AddIntPersistentListener(minusI.drivingEventByResult, p[2].OnInt, 0);
            UnityEventTools.AddIntPersistentListener(multiI.drivingEventByResult, p[3].OnInt, 0);
            EngineLoop.Step();
            minusF.SetMinuend(7.5f); minusF.SetSubtrahend(2.25f); minusF.StartTransData();
            multiF.SetMultiplicand(1.5f); multiF.SetMultiplier(-4f); multiF.StartTransData();
            plusI.SetAugend(40); plusI.SetAddend(2); plusI.StartTransData();
            minusI.SetMinuend(3); minusI.SetSubtrahend(10); minusI.StartTransData();
            multiI.SetMultiplicand(6); multiI.SetMultiplier(7); multiI.StartTransData();
            EngineLoop.Step();
            // 7.5 - 2.25 = 5.25, shown through the text display as "5.25".
            Assert.Equal("5.25", text.text);
            // Last value per probe: 1.5 × -4 = -6, 40 + 2 = 42, 3 - 10 = -7, 6 × 7 = 42.
            Assert.Equal(new object[] { -6f, 42, -7, 42 }, p.Select(x => x.Last));
        }

        [Fact]
        public void DivisionByZeroUsesDivisorWhenZeroOrDrivesNothing()
        {
            var div = New<WmhCalDivisionFloatsToFloat>(); var p = NewProbe();
            UnityEventTools.AddFloatPersistentListener(div.drivingEventByResult, p.OnFloat, 0f);
            EngineLoop.Step();
            div.SetDividend(9); div.SetDivisor(4); div.StartTransData();
            div.SetDivisor(0); div.divisorWhenZero = 0.5f; div.StartTransData();
            div.divisorWhenZero = 0; div.StartTransData();
            // 9 / 4 = 2.25; with a zero divisor, the 0.5 replacement gives 9 / 0.5 = 18; with the
            // replacement also 0, nothing is driven.
            Assert.Equal(new object[] { 2.25f, 18f }, p.got);
            // The last case, with no usable divisor, must have logged the division error.
            Assert.Contains(errors, e => e.Contains("除数不能为0"));
        }

        [Fact]
        public void FloatToFloatMapsByEachDistribution()
        {
            // input [1,10] to output [1,100]: every distribution passes through both ends
            var expected = new Dictionary<Wormhole.DistributionType, float>
            {
                [Wormhole.DistributionType.Linear] = 50.5f, [Wormhole.DistributionType.Power] = 30.25f,
                [Wormhole.DistributionType.Exp10] = 10f, [Wormhole.DistributionType.Exp2] = 10f, [Wormhole.DistributionType.ExpE] = 10f,
                [Wormhole.DistributionType.Log10] = 1 + 99 * Mathf.Log10(5.5f), [Wormhole.DistributionType.Log2] = 1 + 99 * Mathf.Log10(5.5f), [Wormhole.DistributionType.Ln] = 1 + 99 * Mathf.Log10(5.5f),
            };
            var probes = new Dictionary<Wormhole.DistributionType, WmhProbe>();
            var maps = new Dictionary<Wormhole.DistributionType, WmhFloatToFloat>();
            // For 5.5, the midpoint of the input, linear gives 1 + 0.5 × 99 = 50.5 and power gives
            // 30.25, which is 5.5 squared. The three exponential types all give 10, the midpoint
            // between 1 and 100 on a ratio scale. The three logarithmic types all give 1 + 99 ×
            // log10(5.5), so the base cancels within each family.
            foreach (var type in expected.Keys)
            {
                var map = New<WmhFloatToFloat>(type.ToString());
                map.startEndOfInputArea = new Vector2(1, 10); map.startEndOfOutputArea = new Vector2(1, 100); map.distributionType = type;
                // Each map gets its own probe, stored in the dictionary as it is wired.
                UnityEventTools.AddFloatPersistentListener(map.drivingEventByFloatOut, (probes[type] = NewProbe()).OnFloat, 0f);
                maps[type] = map;
            }
            EngineLoop.Step();
            foreach (var type in expected.Keys)
            {
                // Both ends first, then the midpoint, so each probe holds exactly three values in
                // this order.
                maps[type].StartTransData(1); maps[type].StartTransData(10); maps[type].StartTransData(5.5f);
                var got = probes[type].got.Cast<float>().ToArray();
                Assert.Equal(3, got.Length);
                Assert.Equal(1f, got[0], 3); Assert.Equal(100f, got[1], 2); Assert.Equal(expected[type], got[2], 2);
            }
        }

        [Fact]
        public void FloatToFloatOutsideTheInputAreaFiresWrongInputOrExtrapolates()
        {
            var map = New<WmhFloatToFloat>(); var p = NewProbe();
            var errorPanel = new GameObject("ErrorPanel"); errorPanel.SetActive(false);
            map.startEndOfInputArea = new Vector2(0, 10); map.startEndOfOutputArea = new Vector2(0, 1);
            UnityEventTools.AddFloatPersistentListener(map.drivingEventByFloatOut, p.OnFloat, 0f);
            UnityEventTools.AddBoolPersistentListener(map.drivingEventWhenWrongFloatIn, errorPanel.SetActive, true);
            EngineLoop.Step();
            // 12 lies outside [0,10]; with limiting on, as the map was created, the wrong-input
            // event fires with true and activates the panel through SetActive, and no output is
            // driven.
            map.StartTransData(12);
            Assert.True(errorPanel.activeSelf);
            Assert.Empty(p.got);
            map.limitInInputArea = false;
            map.StartTransData(12);
            // Without the limit the linear map extends past its area: 12 is 1.2 of the input span,
            // which gives 1.2 × 1 = 1.2.
            Assert.Equal(1.2f, (float)p.Last, 4);
        }

        [Fact]
        public void CastsAndComparisons()
        {
            var f2i = New<WmhFloatToInt>(); var i2f = New<WmhIntToFloat>(); var pi = NewProbe(); var pf = NewProbe();
            UnityEventTools.AddIntPersistentListener(f2i.drivingEventByIntOut, pi.OnInt, 0);
            UnityEventTools.AddFloatPersistentListener(i2f.drivingEventByOut, pf.OnFloat, 0f);
            var types = (NumberCompareType[])Enum.GetValues(typeof(NumberCompareType));
            var intLamps = new Dictionary<NumberCompareType, GameObject>(); var floatLamps = new Dictionary<NumberCompareType, GameObject>();
            var i2b = new Dictionary<NumberCompareType, WmhIntToBool>(); var f2b = new Dictionary<NumberCompareType, WmhFloatToBool>();
            foreach (var t in types)
            {
                // the bool drives a lamp's activity through DispBoolToActive, as a scene wires it
                WmhIntToBool ib = i2b[t] = New<WmhIntToBool>(); ib.compareThresholdType = t; ib.threshold = 5;
                WmhFloatToBool fb = f2b[t] = New<WmhFloatToBool>(); fb.compareThresholdType = t; fb.threshold = 0.3f;
                // Each comparison type gets its own int and float comparer, each driving its own
                // lamp, so a lamp's activity shows that comparison's result.
                var di = New<DispBoolToActive>(); di.targetGameObjects = new[] { intLamps[t] = new GameObject("LampI" + t) };
                var df = New<DispBoolToActive>(); df.targetGameObjects = new[] { floatLamps[t] = new GameObject("LampF" + t) };
                UnityEventTools.AddBoolPersistentListener(ib.drivingEventByBoolOut, di.Show, false);
                UnityEventTools.AddBoolPersistentListener(fb.drivingEventByBoolOut, df.Show, false);
            }
            EngineLoop.Step();
            f2i.StartTransData(3.9f); f2i.StartTransData(-2.7f);
            i2f.StartTransData(-8);
            // Float to int drops the fraction toward zero: 3.9 gives 3 and -2.7 gives -2.
            Assert.Equal(new object[] { 3, -2 }, pi.got);
            Assert.Equal(-8f, pf.Last);
            var truth = new Dictionary<NumberCompareType, bool[]> // inputs: below, equal, above the threshold
            {
                [NumberCompareType.Equal] = new[] { false, true, false }, [NumberCompareType.NotEqual] = new[] { true, false, true },
                [NumberCompareType.Greater] = new[] { false, false, true }, [NumberCompareType.Lesser] = new[] { true, false, false },
                [NumberCompareType.GreaterEqual] = new[] { false, true, true }, [NumberCompareType.LesserEqual] = new[] { true, true, false },
            };
            // For k = 0, 1, 2 the int input is 4, 5, 6 against threshold 5, and the float input is
            // 0.25, 0.1 + 0.2, 0.35 against 0.3. The truth table counts the middle float sum as
            // equal to the threshold.
            for (int k = 0; k < 3; k++)
                foreach (var t in types)
                {
                    i2b[t].StartTransData(new[] { 4, 5, 6 }[k]);
                    f2b[t].StartTransData(new[] { 0.25f, 0.1f + 0.2f, 0.35f }[k]);
                    // The message names the comparison type and the step, so a failure shows which
                    // case broke.
                    Assert.True(truth[t][k] == intLamps[t].activeSelf, $"int {t} #{k}");
                    Assert.True(truth[t][k] == floatLamps[t].activeSelf, $"float {t} #{k}");
                }
        }

        [Fact]
        public void StringsParseToTypedEventsAndBadStringsDriveNothing()
        {
            var sb = New<WmhStringToBool>(); var sf = New<WmhStringToFloat>(); var si = New<WmhStringToInt>();
            var pb = NewProbe(); var pf = NewProbe(); var pi = NewProbe();
            UnityEventTools.AddBoolPersistentListener(sb.drivingEventByOut, pb.OnBool, false);
            UnityEventTools.AddFloatPersistentListener(sf.drivingEventByOut, pf.OnFloat, 0f);
            UnityEventTools.AddIntPersistentListener(si.drivingEventByOut, pi.OnInt, 0);
            EngineLoop.Step();
            // Valid texts: each one reaches its probe once.
            sb.StartTransData("True"); sf.StartTransData("-2.5"); si.StartTransData("42");
            // Four texts that do not parse: "yes" as a bool, "2,5x" as a float, and "4.2" and the
            // empty string as ints. Each is expected to log one message and drive nothing.
            sb.StartTransData("yes"); sf.StartTransData("2,5x"); si.StartTransData("4.2"); si.StartTransData("");
            Assert.Equal(new object[] { true }, pb.got);
            Assert.Equal(new object[] { -2.5f }, pf.got);
            Assert.Equal(new object[] { 42 }, pi.got);
            // Exactly four messages: one per bad text, and none from the valid ones.
            Assert.Equal(4, errors.Count);
        }

        [Fact]
        public void RandomValuesStayInRangeEachFrame()
        {
            var rf = New<WmhRandomFloat>(); rf.minValueInclusive = 2; rf.maxValueInclusive = 3;
            var ri = New<WmhRandomInt>(); ri.minValueInclusive = -1; ri.maxValueExclusive = 2;
            var pFirst = NewProbe(); var pf = NewProbe(); var pi = NewProbe();
            UnityEventTools.AddFloatPersistentListener(rf.drivingEventByFirst, pFirst.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(rf.drivingEventAlways, pf.OnFloat, 0f);
            UnityEventTools.AddIntPersistentListener(ri.drivingEventAlways, pi.OnInt, 0);
            EngineLoop.Step();
            rf.StartTransData(); ri.StartTransData();
            EngineLoop.Run(60);
            // The first-value event fires once, while the always event fires on each of the 60
            // frames.
            Assert.Single(pFirst.got);
            Assert.InRange((float)pFirst.Last, 2f, 3f);
            Assert.Equal(60, pf.got.Count);
            Assert.All(pf.got, v => Assert.InRange((float)v, 2f, 3f));
            // More than 30 distinct values out of 60 shows the values vary rather than repeat.
            Assert.True(pf.got.Distinct().Count() > 30);
            // The int range has an exclusive maximum, so min -1 and max 2 give only -1, 0 and 1,
            // and all three appear over 60 frames.
            Assert.Equal(new[] { -1, 0, 1 }, pi.got.Cast<int>().Distinct().OrderBy(v => v));
        }

        [Fact]
        public void RandomListsHaveTheirCountAndIntervalPacesThem()
        {
            var rfs = New<WmhRandomFloats>(); rfs.minValueInclusive = -1; rfs.maxValueInclusive = 1; rfs.resultFloatsCount = 3;
            // resultFloatsCount also sets the length of each int list, here 4; the 0.1 s interval
            // paces the every-time event.
            var ris = New<WmhRandomInts>(); ris.minValueInclusive = 5; ris.maxValueExclusive = 8; ris.resultFloatsCount = 4; ris.interval = 0.1f;
            var pFirst = NewProbe(); var pInts = NewProbe(); var pIntsFirst = NewProbe();
            UnityEventTools.AddStringPersistentListener(rfs.drivingEventByFirst, pFirst.OnString, "");
            UnityEventTools.AddStringPersistentListener(ris.drivingEventByFirst, pIntsFirst.OnString, "");
            UnityEventTools.AddStringPersistentListener(ris.drivingEventAlways, pInts.OnString, "");
            EngineLoop.Step();
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;                     // a system whose decimal separator is a comma
            // The float list is built while the culture uses a comma decimal separator; the list
            // itself is comma-separated, so the split below only works if numbers are written with
            // a dot.
            try { rfs.StartTransData(""); } finally { CultureInfo.CurrentCulture = culture; }
            ris.StartTransData();
            float start = Time.time;
            // Runs at least 0.45 s and until three int lists have arrived, for at most 2 s.
            EngineLoop.RunUntil(() => Time.time - start > 0.45f && pInts.got.Count >= 3, 2);
            var floats = ((string)pFirst.Last).Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(3, floats.Length);
            Assert.All(floats, v => Assert.InRange(v, -1f, 1f));
            Assert.Equal(4, ((string)pIntsFirst.Last).Split(',').Length);
            // Lists arrive no faster than one per 0.1 s interval over the elapsed time; the lower
            // bound of 3 comes from the wait above.
            Assert.InRange(pInts.got.Count, 3, Math.Max(4, (int)((Time.time - start) / ris.interval)));   // a slow last frame may let one more in
            // Every int in every list falls between 5 and 7, because the maximum of 8 is
            // exclusive.
            Assert.All(pInts.got, s => Assert.All(((string)s).Split(',').Select(int.Parse), v => Assert.InRange(v, 5, 7)));
        }

        [Fact]
        public void TimeNowDrivesTheClockEveryFrame()
        {
            while (DateTime.Now.Millisecond >= 500) System.Threading.Thread.Sleep(5);   // no second boundary between the frame's separate clock reads
            var now = New<WmhTimeNowToNumbers>(); now.startAtBeginning = true;
            var h = NewProbe(); var m = NewProbe(); var s = NewProbe(); var sf = NewProbe();
            UnityEventTools.AddIntPersistentListener(now.drivingEventByHour, h.OnInt, 0);
            UnityEventTools.AddIntPersistentListener(now.drivingEventByMinute, m.OnInt, 0);
            UnityEventTools.AddIntPersistentListener(now.drivingEventBySecond, s.OnInt, 0);
            UnityEventTools.AddFloatPersistentListener(now.drivingEventBySecondFloat, sf.OnFloat, 0f);
            // Three frames with startAtBeginning set: the events fire each frame without a call to
            // StartTransData.
            EngineLoop.Run(3);
            Assert.Equal(3, s.got.Count);
            var t = DateTime.Now.TimeOfDay.TotalSeconds;
            // Rebuilds seconds since midnight from the last hour, minute and second values; the
            // time read just before must be at most 2 s ahead of it.
            var shown = (int)h.Last * 3600 + (int)m.Last * 60 + (int)s.Last;
            Assert.InRange(t - shown, 0, 2);
            // The float second carries the same whole second as the int one.
            Assert.Equal((float)(int)s.Last, sf.Last);
        }

        [Fact]
        public void TotalTimeStartsPausesResumesAndResets()
        {
            var total = New<WmhTimeToTotalTime>(); var pf = NewProbe(); var pi = NewProbe();
            UnityEventTools.AddFloatPersistentListener(total.drivingEventByTotalFloatSeconds, pf.OnFloat, 0f);
            UnityEventTools.AddIntPersistentListener(total.drivingEventByTotalIntSeconds, pi.OnInt, 0);
            EngineLoop.Step();
            total.StartTransData();
            // Runs until the float total reaches 0.2 s.
            Assert.True(EngineLoop.RunUntil(() => pf.got.Count > 0 && (float)pf.Last >= 0.2f, 2));
            total.EndTransData();
            // One more frame after EndTransData before the count is taken.
            EngineLoop.Step();
            int count = pf.got.Count; float paused = (float)pf.Last;
            float t0 = Time.time;
            EngineLoop.RunUntil(() => Time.time - t0 > 0.3f, 2);
            // Nothing is sent while paused.
            Assert.Equal(count, pf.got.Count);
            total.StartTransData();
            EngineLoop.Step();
            // Resuming continues from the paused total rather than from the full elapsed time, so
            // the 0.3 s pause is not counted.
            Assert.InRange((float)pf.Last, paused, paused + 0.1f + Time.deltaTime);
            // The whole-second total is 0 because the counted time, about 0.2 s plus a frame, is
            // under one second.
            Assert.Equal(0, pi.Last);
            // Reset puts the total back to zero, so the next start counts from 0.
            total.Reset();
            total.StartTransData();
            EngineLoop.Step();
            Assert.InRange((float)pf.Last, 0f, 0.1f + Time.deltaTime);
        }

        [Fact]
        public void TimeValueSplitsIntoHoursMinutesSeconds()
        {
            var tv = New<WmhTimeValueToNumbers>();
            var h = NewProbe(); var m = NewProbe(); var s = NewProbe(); var hf = NewProbe(); var sf = NewProbe();
            UnityEventTools.AddIntPersistentListener(tv.drivingEventByHour, h.OnInt, 0);
            UnityEventTools.AddIntPersistentListener(tv.drivingEventByMinute, m.OnInt, 0);
            UnityEventTools.AddIntPersistentListener(tv.drivingEventBySecond, s.OnInt, 0);
            UnityEventTools.AddFloatPersistentListener(tv.drivingEventByHourFloat, hf.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(tv.drivingEventBySecondFloat, sf.OnFloat, 0f);
            EngineLoop.Step();
            // 3725 s = 1 h 2 min 5 s.
            tv.StartTransData(3725);
            // 7384.9 s = 2 h 3 min 4.9 s; the asserts expect both second outputs to give 4 and the
            // float hour to give 2, so the 0.9 is dropped.
            tv.StartTransData(7384.9f);
            Assert.Equal(new object[] { 1, 2 }, h.got);
            Assert.Equal(new object[] { 2, 3 }, m.got);
            Assert.Equal(new object[] { 5, 4 }, s.got);
            Assert.Equal(new object[] { 1f, 2f }, hf.got);
            Assert.Equal(new object[] { 5f, 4f }, sf.got);
        }

        [Fact]
        public void TransformAttributeFollowsTheTarget()
        {
            var target = new GameObject("Door").transform; target.localEulerAngles = new Vector3(0, 30, 0);
            var rot = New<WmhTransformAttributeToFloat>(); rot.targetTransform = target;
            rot.targetAttributeType = TransformType.LocalEulerAngle; rot.targetAxis = AxisXYZ.Y;
            var own = New<WmhTransformAttributeToFloat>("Self"); own.transform.localScale = new Vector3(1, 1, 4);
            own.targetAttributeType = TransformType.LocalScale; own.targetAxis = AxisXYZ.Z; own.startAtBeginning = true;
            var first = NewProbe(); var always = NewProbe(); var last = NewProbe(); var ownFirst = NewProbe();
            UnityEventTools.AddFloatPersistentListener(rot.drivingEventByFirstDatum, first.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(rot.drivingEventAllways, always.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(rot.drivingEventByLastDatum, last.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(own.drivingEventByFirstDatum, ownFirst.OnFloat, 0f);
            EngineLoop.Step();
            rot.StartTransData();
            // The first frame after the start sends 30 to the first-value event and the
            // every-frame event.
            EngineLoop.Step();
            target.localEulerAngles = new Vector3(0, 45, 0);
            EngineLoop.Step();
            target.localEulerAngles = new Vector3(0, 60, 0);
            // The angle set just before EndTransData arrives only through the last-value event; no
            // every-frame value of 60 follows.
            rot.EndTransData();
            EngineLoop.Step();
            Assert.Equal(30f, (float)first.Last, 3);
            // Rounded to 3 places because Euler angles read back through a transform can carry
            // small float error.
            Assert.Equal(new[] { 30f, 45f }, always.got.Cast<float>().Select(v => (float)Math.Round(v, 3)));
            Assert.Equal(60f, (float)last.Last, 3);
            // With no target transform set, this component read the z of its own scale, 4, once at
            // the start.
            Assert.Equal(new object[] { 4f }, ownFirst.got);
        }

        [Fact]
        public void InputAxesDriveTheirEventsUntilEnded()
        {
            var axes = New<WmhInputAxisToFloat>(); axes.startAtBeginning = true;
            var hor = NewProbe(); var wheel = NewProbe(); var jump = NewProbe();
            UnityEventTools.AddFloatPersistentListener(axes.drivingEventByHorizontal, hor.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(axes.drivingEventByMouseScrollWheel, wheel.OnFloat, 0f);
            UnityEventTools.AddFloatPersistentListener(axes.drivingEventByJump, jump.OnFloat, 0f);
            try
            {
                // Values for the first frame; Jump is left at 0.
                Input.SetAxis("Horizontal", 0.5f); Input.SetAxis("Mouse ScrollWheel", -0.1f);
                EngineLoop.Step();
                Input.SetAxis("Horizontal", -1f); Input.SetAxis("Jump", 1f);
                EngineLoop.Step();
                // After EndTransData, the frame stepped below adds no values.
                axes.EndTransData();
                EngineLoop.Step();
                Assert.Equal(new object[] { 0.5f, -1f }, hor.got);
                // The scroll wheel value was not changed before the second frame, so it is sent
                // again.
                Assert.Equal(new object[] { -0.1f, -0.1f }, wheel.got);
                Assert.Equal(new object[] { 0f, 1f }, jump.got);
            }
            finally { foreach (var a in new[] { "Horizontal", "Mouse ScrollWheel", "Jump" }) Input.SetAxis(a, 0); }
        }

        [Fact]
        public void InputFieldTextFlowsFirstAlwaysAndLast()
        {
            var field = New<InputField>(); var tmpField = New<TMP_InputField>();
            var ui = New<WmhInputFieldToStringFunction>("UiReader"); ui.sourceInputField = field;
            var tmp = New<WmhInputFieldToStringFunction>("TmpReader"); tmp.sourceTMP_InputField = tmpField;
            var first = NewProbe(); var always = NewProbe(); var last = NewProbe(); var tmpLast = NewProbe();
            UnityEventTools.AddStringPersistentListener(ui.drivingEventByFirstDatum, first.OnString, "");
            UnityEventTools.AddStringPersistentListener(ui.drivingEventAllways, always.OnString, "");
            UnityEventTools.AddStringPersistentListener(ui.drivingEventByLastDatum, last.OnString, "");
            UnityEventTools.AddStringPersistentListener(tmp.drivingEventByLastDatum, tmpLast.OnString, "");
            EngineLoop.Step();
            // The TMP field holds non-ASCII text, which must reach the probe unchanged.
            field.text = "ab"; tmpField.text = "你好";
            ui.StartTransData(); tmp.StartTransData();
            EngineLoop.Step();
            // The every-frame event picks up the changed text on the next step.
            field.text = "abc";
            EngineLoop.Step();
            ui.EndTransData(); tmp.EndTransData();
            EngineLoop.Step();
            // The first-value event fires once at the start, the always event once per frame, and
            // the last-value event once at EndTransData.
            Assert.Equal(new object[] { "ab" }, first.got);
            Assert.Equal(new object[] { "ab", "abc" }, always.got);
            Assert.Equal(new object[] { "abc" }, last.got);
            // The TMP reader is fed only from its TMP field.
            Assert.Equal(new object[] { "你好" }, tmpLast.got);
        }

        [Fact]
        public void DataStringSplitsIntoBoolIntFloatAndStringEvents()
        {
            var wmh = New<WmhDataStringToDataEvents>();
            var lamps = new GameObject[4];
            // The bool outputs are DispBoolToEvent components, each forwarding true to its lamp's
            // SetActive.
            wmh.drivingEventByBools = new DispBoolToEvent[4];
            for (int i = 0; i < 4; i++)
            {
                wmh.drivingEventByBools[i] = New<DispBoolToEvent>("Bool" + i);
                lamps[i] = new GameObject("Lamp" + i); lamps[i].SetActive(false);
                UnityEventTools.AddBoolPersistentListener(wmh.drivingEventByBools[i].beTrueEvent, lamps[i].SetActive, true);
            }
            var pi = new[] { NewProbe(), NewProbe() }; var pf = NewProbe(); var ps = new[] { NewProbe(), NewProbe() };
            // The event arrays are sized to match the data string: four bools, two ints, one float
            // and two strings.
            wmh.drivingEventByInts = new[] { new UnityEvent(), new UnityEvent() };
            wmh.drivingEventByFloats = new[] { new UnityEvent() };
            wmh.drivingEventByStrings = new[] { new UnityEvent(), new UnityEvent() };
            for (int i = 0; i < 2; i++)
            {
                UnityEventTools.AddIntPersistentListener(wmh.drivingEventByInts[i], pi[i].OnInt, 0);
                UnityEventTools.AddStringPersistentListener(wmh.drivingEventByStrings[i], ps[i].OnString, "");
            }
            UnityEventTools.AddFloatPersistentListener(wmh.drivingEventByFloats[0], pf.OnFloat, 0f);
            EngineLoop.Step();
            // Sections are split by '|', each with a type letter and a colon. "B:1010" gives one
            // bool per digit, 1 for true and 0 for false. The other sections are comma-separated
            // lists, one value per event in order.
            wmh.StartTransData("B:1010|I:1,2|F:1.5|S:a,b");
            Assert.Equal(new[] { true, false, true, false }, lamps.Select(l => l.activeSelf));
            Assert.Equal(new object[] { 1, 2 }, pi.Select(p => p.Last));
            Assert.Equal(1.5f, pf.Last);
            Assert.Equal(new object[] { "a", "b" }, ps.Select(p => p.Last));
        }

        [Fact]
        public void DataStringFloatsReadTheDotOnACommaDecimalSystem()
        {
            var wmh = New<WmhDataStringToDataEvents>(); var pf = NewProbe();
            wmh.drivingEventByFloats = new[] { new UnityEvent() };
            UnityEventTools.AddFloatPersistentListener(wmh.drivingEventByFloats[0], pf.OnFloat, 0f);
            EngineLoop.Step();
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // The group separator is a dot in this culture, so reading "1.5" with the current
            // culture would not give 1.5.
            comma.NumberFormat.NumberDecimalSeparator = ","; comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;                     // a system whose decimal separator is a comma
            try { wmh.StartTransData("F:1.5,2"); } finally { CultureInfo.CurrentCulture = culture; }
            // Inside "F:1.5,2" the comma separates values, so the first float event gets 1.5.
            Assert.Equal(1.5f, pf.got.First());
        }

        [Fact]
        public void JsonPathsPickValuesByKeyIndexAndMatch()
        {
            var wmh = New<WmhDataStringToJsonValueEvent>();
            // Keys are separated by '/'; "[n]" indexes an array and "[key=value]" picks the array
            // element whose field matches.
            string[] paths = { "room/name", "room/people/[1]/name", "room/people/[name=Tom]/age", "room/tags/[0]", "room/people/[age=7]", "room/name/[0]", "room/tags", "room" };
            var probes = paths.Select(_ => NewProbe()).ToArray();
            wmh.jsonElementEvents = paths.Select((p, i) =>
            {
                var e = new JsonElementEvent { targetJsonPath = p, drivingEventByTargetJsonValue = new UnityEvent() };
                UnityEventTools.AddStringPersistentListener(e.drivingEventByTargetJsonValue, probes[i].OnString, "");
                return e;
            }).ToArray();
            EngineLoop.Step();
            wmh.StartTransData("{\"room\":{\"name\":\"A101\",\"tags\":[\"quiet\",\"big\"],\"people\":[{\"name\":\"Ann\",\"age\":7},{\"name\":\"Tom\",\"age\":9}]}}");
            Assert.Equal("A101", probes[0].Last);
            Assert.Equal("Tom", probes[1].Last);
            // The age number arrives as the text "9".
            Assert.Equal("9", probes[2].Last);
            Assert.Equal("quiet", probes[3].Last);
            // A matched element that is an object arrives as its JSON text, which is parsed back
            // here to read its name.
            var ann = SimpleJSON.JSON.Parse((string)probes[4].Last);
            Assert.Equal("Ann", ann["name"].Value);
            // Indexing into a string sends nothing for that path and logs the array error checked
            // at the end.
            Assert.Empty(probes[5].got);
            Assert.Equal("big", SimpleJSON.JSON.Parse((string)probes[6].Last)[1].Value); // an array or object under a key comes as its JSON text
            // The path "room" alone gives the whole room object as JSON.
            Assert.Equal("A101", SimpleJSON.JSON.Parse((string)probes[7].Last)["name"].Value);
            Assert.Contains(errors, e => e.Contains("不是Json数组"));
        }

        [Fact]
        public void JsonPathIndexOfAnArrayInAnArrayGivesItsJsonText()
        {
            var wmh = New<WmhDataStringToJsonValueEvent>(); var probe = NewProbe();
            wmh.jsonElementEvents = new[] { new JsonElementEvent { targetJsonPath = "grid/[1]", drivingEventByTargetJsonValue = new UnityEvent() } };
            UnityEventTools.AddStringPersistentListener(wmh.jsonElementEvents[0].drivingEventByTargetJsonValue, probe.OnString, "");
            EngineLoop.Step();
            wmh.StartTransData("{\"grid\":[[1,2],[3,4]]}");
            // "grid/[1]" picks the inner array [3,4], whose second element is 4.
            Assert.Equal("4", SimpleJSON.JSON.Parse((string)probe.Last)[1].Value);
        }

        [Fact]
        public void ParamDictionaryItemsReachEventsAndText()
        {
            var dic = New<ParamDictionary>();
            dic.paramItems = new[] { new ParamDictionaryItem { key = "count", value = "12" }, new ParamDictionaryItem { key = "ratio", value = "0.75" },
                new ParamDictionaryItem { key = "title", value = "展厅" } };
            // The int reader starts at the beginning and, with autoUpdate and an interval of 0,
            // reads again on later frames, so the later change to 13 arrives.
            var wi = New<WmhParamDicItemToIntEvent>(); wi.targetParamKey = "count"; wi.startAtBegin = true; wi.autoUpdate = true; wi.updateInterval = 0;
            var wf = New<WmhParamDicItemToFloatEvent>(); wf.targetParamKey = "ratio";
            var ws = New<WmhParamDicItemToStringEvent>(); ws.targetParamKey = "title"; ws.startAtBegin = true;
            var text = New<Text>("Title"); var disp = text.gameObject.AddComponent<DispParamDicItemToTextComponent>(); disp.targetParamKey = "title";
            var pi = NewProbe(); var pf = NewProbe(); var ps = NewProbe();
            UnityEventTools.AddIntPersistentListener(wi.drivingEventByIntOut, pi.OnInt, 0);
            UnityEventTools.AddFloatPersistentListener(wf.drivingEventByFloatOut, pf.OnFloat, 0f);
            UnityEventTools.AddStringPersistentListener(ws.drivingEventByStringOut, ps.OnString, "");
            EngineLoop.Step();
            // The float reader is not set to start at the beginning, so it sends only once, here.
            wf.StartTransData();
            disp.Show();
            // Changed after the first reads; only the auto-updating int reader sees it, on the
            // next step.
            dic.paramItems[0].value = "13";
            EngineLoop.Step();
            Assert.Equal(12, pi.got.First());
            Assert.Equal(13, pi.Last);
            Assert.Equal(new object[] { 0.75f }, pf.got);
            Assert.Equal(new object[] { "展厅" }, ps.got);
            // The text display filled its Text component with the title item's value.
            Assert.Equal("展厅", text.text);
        }

        [Fact]
        public void ParamDicItemWithoutDictionaryDrivesNothing()
        {
            var ws = New<WmhParamDicItemToStringEvent>(); ws.targetParamKey = "title"; var ps = NewProbe();
            UnityEventTools.AddStringPersistentListener(ws.drivingEventByStringOut, ps.OnString, "");
            EngineLoop.Step();
            // No ParamDictionary exists in this scene, so nothing arrives and an error is logged.
            ws.StartTransData();
            Assert.Empty(ps.got);
            Assert.Contains(errors, e => e.Contains("ParamDictionary不存在"));
        }

        [Fact]
        public void ParamListFillsTheTemplateAndFiresOnTheLastDatumOrOnEndTransData()
        {
            var list = New<WmhParamListToString>();
            // Placeholders are item ids in double braces; one id may appear more than once, and
            // every occurrence is filled.
            list.outStringForm = "{{name}} is {{age}}, {{name}}!";
            list.paramItemList = new List<ParamItem> { new ParamItem { paramID = "name" }, new ParamItem { paramID = "age" } };
            var any = NewProbe(); var last = NewProbe();
            UnityEventTools.AddStringPersistentListener(list.drivingEventOnceByAnyDatum, any.OnString, "");
            UnityEventTools.AddStringPersistentListener(list.drivingEventByLastDatum, last.OnString, "");
            EngineLoop.Step();
            // With only "name" filled, the empty age placeholder gives "Tom is , Tom!". After the
            // call without an argument, the int 7 lands in the age placeholder, which completes
            // the template and fires the last-datum event.
            list.SetActiveParamItem("name"); list.StartTransStringData("Tom");
            list.SetActiveParamItem(); list.StartTransIntData(7);
            Assert.Equal(new object[] { "Tom is , Tom!", "Tom is 7, Tom!" }, any.got);
            Assert.Equal(new object[] { "Tom is 7, Tom!" }, last.got);
            // Filling index 1 after a completed template starts over: the name is empty again,
            // giving " is 2.5, !", and the last-datum event does not fire.
            list.SetActiveParamItem(1); list.StartTransFloatData(2.5f);
            Assert.Equal(" is 2.5, !", any.Last);
            Assert.Single(last.got);
            list.EndTransData(); // by hand: drives the last-datum event once with what is filled so far
            list.EndTransData();
            // Only the first EndTransData adds an entry; the second one adds nothing.
            Assert.Equal(new object[] { "Tom is 7, Tom!", " is 2.5, !" }, last.got);
        }

        [Fact]
        public void ParamListIndexOutOfRangeLeavesNoItemActive()
        {
            var list = New<WmhParamListToString>();
            list.outStringForm = "{{name}}/{{age}}";
            list.paramItemList = new List<ParamItem> { new ParamItem { paramID = "name" }, new ParamItem { paramID = "age" } };
            var any = NewProbe();
            UnityEventTools.AddStringPersistentListener(list.drivingEventOnceByAnyDatum, any.OnString, "");
            EngineLoop.Step();
            // Index 0 is valid, but 5 is past the two items; the test expects the bad index to
            // leave no item selected, so the string that follows fills nothing and only an error
            // is logged.
            list.SetActiveParamItem(0); list.SetActiveParamItem(5);
            list.StartTransStringData("Tom");
            Assert.Empty(any.got);
            Assert.Contains(errors, e => e.Contains("指定下标无效"));
        }
    }
}
