/*
 * Exercises the scene-source behaviours by wiring their UnityEvents to a recorder, then stepping
 * the engine loop and checking event order, timing, which parts are visible and the director's
 * state. The recorder logs each event name with its time since a zero point. Source builds a
 * shared rig: one part to show, one part to hide, and a director with a 5 s timeline. Add places
 * each behaviour on an inactive child, so the test decides when its lifecycle starts. Begin steps
 * one frame and then resets the recorder's zero point, so every asserted time is measured from
 * just after Start has run.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>Records what the events hand it, with the frame time since t0.</summary>
    public class EventTimeRecorder : MonoBehaviour
    {
        /// <summary>
        /// Entries stay in arrival order, which both Order and At depend on; tests clear the list
        /// between phases.
        /// </summary>
        public readonly List<(string what, float at)> got = new List<(string, float)>();
        public float t0;
        public void Mark(string what) => got.Add((what, Time.time - t0));
        public string Order => string.Join(" ", got.Select(g => g.what));
        /// <summary>
        /// Returns the time of the nth occurrence of a name; ElementAt throws when there are fewer,
        /// so a missing event fails the test right there.
        /// </summary>
        public float At(string what, int nth = 0) => got.Where(g => g.what == what).ElementAt(nth).at;
    }

    public class SpaceSrcBehaviourTests : SceneTest
    {
        /// <summary>
        /// A timeline asset whose duration is just the length field, so the director sees a
        /// timeline of any chosen length without any tracks.
        /// </summary>
        class Timeline : PlayableAsset
        {
            public double length;
            public override double duration => length;
        }

        EventTimeRecorder rec;
        Transform shown, hidden;
        PlayableDirector director;

        /// <summary>A source with two parts (one hidden, one shown), a 5 s timeline and the recorder; returns the source root.</summary>
        GameObject Source()
        {
            var root = new GameObject("Source");
            rec = new GameObject("Recorder").AddComponent<EventTimeRecorder>();
            // Each part is parented under the root with its starting activity; the part to show
            // starts inactive and the part to hide starts active, so a change in either can be
            // seen.
            Transform Part(string name, bool on) { var t = new GameObject(name).transform; t.SetParent(root.transform); t.gameObject.SetActive(on); return t; }
            shown = Part("Door", false);
            hidden = Part("Wall", true);
            director = Part("Director", true).gameObject.AddComponent<PlayableDirector>();
            director.playableAsset = new Timeline { length = 5 };
            return root;
        }

        /// <summary>An inactive child of the source carrying T, as a scene holds it before it is loaded.</summary>
        T Add<T>(GameObject root, string name) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            // Deactivating before AddComponent keeps Awake, OnEnable and Start from running until
            // the test activates the object.
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Adds a persistent listener that calls Mark with a fixed name, as an event wired in the
        /// inspector would.
        /// </summary>
        void Wire(UnityEventBase e, string what) => UnityEventTools.AddStringPersistentListener(e, rec.Mark, what);

        void Begin() { EngineLoop.Step(); rec.t0 = Time.time; }

        [Fact]
        public void BehaviourShowsHidesPlaysTheTimelineSegmentThenFiresAfterItsTime()
        {
            var root = Source();
            var b = Add<SpaceSrcBehaviour>(root, "OpenDoor");
            b.willShowTransforms = new[] { shown };
            b.willHideTransforms = new[] { hidden };
            b.timelineUnit = new BehaviourTimeLineUnit { playableDirector = director, startTime = 1f, stopTime = 1.6f };
            Wire(b.eventTrigger, "trigger");
            Wire(b.eventAfterBehaviour, "after");
            b.gameObject.SetActive(true);
            Begin(); // Start: behaviourTime read from the timeline segment
            // 0.6 comes from the segment: stopTime 1.6 minus startTime 1.
            Assert.Equal(0.6f, b.behaviourTime, 3);

            bool done = false;
            // This callback is dropped when the next Execute arrives, so "done" must never appear
            // in Order.
            b.Execute(() => rec.Mark("done"));
            b.Execute(() => done = true); // a second order restarts the wait: the first done never comes
            Assert.True(shown.gameObject.activeSelf && !hidden.gameObject.activeSelf);
            Assert.Equal(PlayState.Playing, director.state);
            Assert.Equal(1.0, director.time, 2); // played from startTime
            Assert.True(EngineLoop.RunUntil(() => done, 2));
            // Both orders fire the trigger event, but only one after event follows, at the end of
            // the restarted wait.
            Assert.Equal("trigger trigger after", rec.Order);
            // The after event lands between 0.6 s and 0.9 s: the behaviour time plus up to 0.3 s
            // of frame slack.
            Assert.InRange(rec.At("after"), 0.6f, 0.9f);
            Assert.Equal(PlayState.Paused, director.state);
            Assert.InRange(director.time, 1.6, 1.9); // paused at stopTime

            var c = Add<SpaceSrcBehaviour>(root, "Quick");
            c.behaviourTime = 0.1f; // too short: lifted to 0.5 s at Start
            Wire(c.eventAfterBehaviour, "quick");
            c.gameObject.SetActive(true);
            Begin();
            c.Execute();
            Assert.True(EngineLoop.RunUntil(() => rec.Order.EndsWith("quick"), 2));
            // The last entry is "quick", timed from the Begin just above; 0.5 to 0.8 s shows the
            // raised minimum was used rather than 0.1.
            Assert.InRange(rec.got.Last().at, 0.5f, 0.8f);

            b.Execute(); // an order given again plays the segment from startTime, not from where it was paused
            Assert.Equal(PlayState.Playing, director.state);
            Assert.Equal(1.0, director.time, 2);
        }

        [Fact]
        public void StartRunsAtTheFirstFrameAndEnableAtEachActivation()
        {
            var root = Source();
            var s = Add<SpaceSrcStartBehaviour>(root, "OnStart");
            s.willShowTransforms = new[] { shown };
            s.behaviourTime = 0.5f;
            Wire(s.eventTrigger, "start");
            Wire(s.eventAfterBehaviour, "startAfter");
            var e = Add<SpaceSrcEnableBehaviour>(root, "OnEnable");
            e.willHideTransforms = new[] { hidden };
            e.timelineUnit = new BehaviourTimeLineUnit { playableDirector = director, startTime = 0f, stopTime = 0.7f };
            Wire(e.eventTrigger, "enable");
            Wire(e.eventAfterBehaviour, "enableAfter");

            Begin();
            e.gameObject.SetActive(true); // OnEnable: at once, before the next frame
            s.gameObject.SetActive(true);
            // Only the enable behaviour has fired, because its trigger runs inside SetActive while
            // Start waits for the next frame.
            Assert.Equal("enable", rec.Order);
            // The enable behaviour hid its part at once; the part to show stays hidden until Start
            // runs.
            Assert.True(!hidden.gameObject.activeSelf && !shown.gameObject.activeSelf);
            Assert.Equal(0.7f, e.behaviourTime, 3); // Awake read it from the timeline
            EngineLoop.Step(); // Start
            Assert.Equal("enable start", rec.Order);
            Assert.True(shown.gameObject.activeSelf);
            // Four entries means both after events arrived; startAfter comes first because its 0.5
            // s wait is shorter than the 0.7 s segment.
            Assert.True(EngineLoop.RunUntil(() => rec.got.Count == 4, 2));
            Assert.Equal("enable start startAfter enableAfter", rec.Order);
            Assert.InRange(rec.At("startAfter"), 0.5f, 0.8f);
            // The director paused when the segment reached its stopTime.
            Assert.Equal(PlayState.Paused, director.state);

            // deactivated midway: no after event; activated again: runs again; Start does not
            rec.got.Clear();
            // The part is reactivated so the next enable can be seen hiding it again.
            hidden.gameObject.SetActive(true);
            e.gameObject.SetActive(false);
            e.gameObject.SetActive(true);
            // Deactivating and activating again ran OnEnable once more within the same frame.
            Assert.False(hidden.gameObject.activeSelf);
            Begin();
            // Deactivating just after the enable cancels its pending wait.
            e.gameObject.SetActive(false);
            // Runs for 0.8 s, longer than the 0.7 s wait, with a condition that is never met.
            EngineLoop.RunUntil(() => false, 0.8f);
            Assert.Equal("enable", rec.Order);
            e.gameObject.SetActive(true);
            // Three entries: the cancelled enable, the fresh enable and one after event; Start did
            // not fire again.
            Assert.True(EngineLoop.RunUntil(() => rec.got.Count == 3, 2));
            Assert.Equal("enable enable enableAfter", rec.Order);
        }

        [Fact]
        public void LoopRunsItsCountWithIntervalsAndStopEndsAnEndlessLoop()
        {
            var root = Source();
            var l = Add<SpaceSrcLoopBehaviour>(root, "Blink");
            l.playOnStart = true;
            l.loopCount = 2;
            l.loopInterval = 0.5f;
            l.timelineUnit = new BehaviourTimeLineUnit { playableDirector = director, startTime = 0f, stopTime = 0.5f };
            l.willShowTransforms = new[] { shown };
            Wire(l.eventTrigger, "trigger");
            Wire(l.eventAfterBehaviour, "after");
            Wire(l.eventAfterAllLoops, "all");
            l.gameObject.SetActive(true);
            Begin(); // Start: playOnStart
            Assert.Equal("trigger", rec.Order);
            Assert.True(shown.gameObject.activeSelf);
            // Expected timing: trigger at 0, after at 0.5, the second trigger after the 0.5 s
            // interval at 1.0, after at 1.5, then the all-loops event.
            Assert.True(EngineLoop.RunUntil(() => rec.Order.EndsWith("all"), 3));
            Assert.Equal("trigger after trigger after all", rec.Order);
            Assert.InRange(rec.At("after", 0), 0.5f, 0.8f);
            Assert.InRange(rec.At("trigger", 1), 1.0f, 1.3f); // after the interval
            Assert.InRange(rec.At("all"), 1.5f, 1.9f);

            // endless, no interval: the timeline is left out (its 3 s do not count); Stop ends it without "all"
            rec.got.Clear();
            // A loop count of 0 makes the loop endless.
            l.loopCount = 0;
            l.loopInterval = 0f;
            l.behaviourTime = 0f;
            l.timelineUnit = new BehaviourTimeLineUnit { playableDirector = director, startTime = 0f, stopTime = 3f };
            director.Stop();
            bool done = false;
            Begin();
            l.Execute(() => done = true);
            // Behaviour time was reset to 0 and the 3 s segment is not used, yet it reads 0.5: the
            // same floor the Quick behaviour got.
            Assert.Equal(0.5f, l.behaviourTime, 3);
            // The director stays paused, because the segment is not played in this mode.
            Assert.Equal(PlayState.Paused, director.state);
            // Three triggers about 0.5 s apart fit within the 2 s limit.
            Assert.True(EngineLoop.RunUntil(() => rec.got.Count(g => g.what == "trigger") == 3, 2));
            // Stop comes right after the third trigger; the 0.6 s run below is longer than one 0.5
            // s wait, so a pending after event would have shown up.
            l.Stop();
            EngineLoop.RunUntil(() => false, 0.6f);
            Assert.Equal("trigger after trigger after trigger", rec.Order);
            // An endless loop ended by Stop never calls the completion callback.
            Assert.False(done);
        }

        [Fact]
        public void DelayRunsItsUnitsInTurnThenItsEvent()
        {
            var root = Source();
            var d = Add<SpaceSrcDelayBehaviour>(root, "Sequence");
            BehaviourUnitsForGeneralDelayBehaviourGroups Unit(string name, float time)
            {
                // Units are plain serialised objects, so their events are created here before they
                // are wired.
                var u = new BehaviourUnitsForGeneralDelayBehaviourGroups { behaviourTime = time, eventTrigger = new UnityEvent(), eventAfterBehaviour = new UnityEvent() }; // as the inspector holds it
                Wire(u.eventTrigger, name);
                Wire(u.eventAfterBehaviour, name + "After");
                return u;
            }
            var open = Unit("open", 0.5f);
            open.willShowTransforms = new[] { shown };
            var blink = Unit("blink", 0f); // nothing to wait for: one frame
            var close = Unit("close", 0f);
            close.willHideTransforms = new[] { shown };
            close.timelineUnit = new BehaviourTimeLineUnit { playableDirector = director, startTime = 2f, stopTime = 2.6f };
            d.behaviourUnits = new[] { open, blink, close };
            Wire(d.eventAfterBehaviour, "all");
            d.gameObject.SetActive(true);

            bool done = false;
            Begin();
            d.Execute(() => done = true);
            // The first unit ran at once inside Execute: its part is shown and only "open" is
            // logged.
            Assert.True(shown.gameObject.activeSelf);
            Assert.Equal("open", rec.Order);
            Assert.True(EngineLoop.RunUntil(() => done, 3));
            // Each unit's after event fires before the next unit's trigger, and the behaviour's
            // own after event comes last.
            Assert.Equal("open openAfter blink blinkAfter close closeAfter all", rec.Order);
            Assert.InRange(rec.At("openAfter"), 0.5f, 0.8f);
            // A zero-time unit with no timeline completes within 0.05 s of starting.
            Assert.InRange(rec.At("blinkAfter") - rec.At("blink"), 0f, 0.05f);
            // The closing unit takes its time from its segment: 2.6 minus 2 gives 0.6 s.
            Assert.InRange(rec.At("closeAfter") - rec.At("close"), 0.6f, 0.9f);
            // The first unit showed this part and the last unit hid it.
            Assert.False(shown.gameObject.activeSelf);
            Assert.Equal(PlayState.Paused, director.state);
            Assert.InRange(director.time, 2.6, 2.9);
        }

        [Fact]
        public void AnimatorUnitSetsATriggerAndADotDecimalFloatUnderACommaCulture()
        {
            var animator = new GameObject("Figure").AddComponent<Animator>();
            // Play is not public, so it is found by reflection and invoked on a fresh unit that
            // holds the animator, parameter name, type and value text.
            void Play(AnimatorControllerParameterType type, string para, string value) => typeof(BehaviourAnimatorUnit).GetMethod("Play", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new BehaviourAnimatorUnit { animator = animator, paraName = para, paraType = type, value = value }, null);
            Play(AnimatorControllerParameterType.Trigger, "Jump", "");
            // A trigger set on an Animator reads back as true through GetBool.
            Assert.True(animator.GetBool("Jump"));
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a system whose decimal separator is a comma
            // The culture is restored in finally, so later tests keep the original culture even if
            // Play throws.
            try { Play(AnimatorControllerParameterType.Float, "Speed", "1.5"); } finally { CultureInfo.CurrentCulture = culture; }
            // The value text uses a dot, so getting 1.5 shows it was parsed without regard to the
            // current culture.
            Assert.Equal(1.5f, animator.GetFloat("Speed"));
        }
    }
}
