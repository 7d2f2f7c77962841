/*
 * Runs hot-fix DLLs, read from .bytes files beside the test binaries, through ILComponent,
 * ILStaticComponent and HotFixInheritComponent. Each is wired while inactive with its class name,
 * DLL asset and persistent listeners, so everything is set before Awake. Unity log messages are
 * captured into log, which is how load failures and missing members are checked.
 * SrcAssemblyManager and AssemblyLoader are tested for sharing one assembly, replacing it from a
 * temporary streaming-assets folder named by an environment variable, caching and unloading.
 * Dispose unhooks the log handler, then clears the variable and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DllUtility;
using UnityEditor.Events;
using UnityEngine;
using Xunit;
using AppDomain = ILRuntime.Runtime.Enviorment.AppDomain;

namespace SpacePlayer.Tests
{
    /// <summary>Hot-fix DLLs (tests/HotFixSample*, built with the tests) run through the DllUtility components as a scene has them.</summary>
    public class DllUtilityTests : SceneTest
    {
        /// <summary>
        /// The text of every Unity log message, in arrival order.
        /// </summary>
        readonly List<string> log = new List<string>();
        /// <summary>
        /// A unique temp folder per test instance. Only the replacement test creates it.
        /// </summary>
        readonly string streaming = Path.Combine(Path.GetTempPath(), "dllutil-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit makes a new instance per test, so each test subscribes its own handler and Dispose
        /// removes it.
        /// </summary>
        public DllUtilityTests() => Application.logMessageReceived += OnLog;
        void OnLog(string text, string stack, LogType type) => log.Add(text);

        public override void Dispose()
        {
            base.Dispose();
            Application.logMessageReceived -= OnLog;
            // Cleared so later tests do not resolve streaming assets to a deleted folder.
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
            if (Directory.Exists(streaming)) Directory.Delete(streaming, true);
        }

        /// <summary>A "&lt;name&gt;.bytes" asset beside the tests, as Unity imports Foo.dll.bytes into a TextAsset named Foo.dll.</summary>
        static TextAsset Dll(string name) => new TextAsset(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name + ".bytes"))) { name = name };

        /// <summary>An inactive GameObject whose component gets its inspector fields and events before Awake, as in a scene.</summary>
        static T Add<T>(string className, Action<T> wire = null, TextAsset dll = null) where T : MonoBehaviour
        {
            var go = new GameObject(className);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            // Both component kinds get the class name and the DLL, defaulting to HotFixSample.dll.
            // wire runs afterwards, so it could change either.
            if (c is ILComponent il) { il.namespaceAndClassName = className; il.textAsset = dll ?? Dll("HotFixSample.dll"); }
            if (c is ILStaticComponent st) { st.namespaceAndClassName = className; st.textAsset = dll ?? Dll("HotFixSample.dll"); }
            wire?.Invoke(c);
            go.SetActive(true);
            return c;
        }

        [Fact]
        public void ILComponentRunsMethodsAndFieldsOfTheHotFixObject()
        {
            var il = Add<ILComponent>("HotFixSample.Lamp", c =>
            {
                // The awake event passes "SetLabel|a|b", and label ends up as "a|b". Start sets
                // TestBool, and every update calls Tick, so three frames give 3 ticks.
                UnityEventTools.AddStringPersistentListener(c.awakeEvent, c.RunMethod, "SetLabel|a|b");
                UnityEventTools.AddStringPersistentListener(c.startEvent, c.SetField, "TestBool|true");
                UnityEventTools.AddStringPersistentListener(c.updateEvent, c.RunMethod, "Tick");
            });
            Assert.Equal("a|b", il.GetField("label"));
            EngineLoop.Run(3);
            Assert.Equal(true, il.GetField("TestBool"));
            Assert.Equal(3, il.GetField("ticks"));
            // "Spawn|Lit" names the new object Lit, while "Spawn" alone gives the name Spawned.
            il.RunStaticMethod("Spawn|Lit");
            il.RunStaticMethod("Spawn");
            Assert.NotNull(GameObject.Find("Lit"));
            Assert.NotNull(GameObject.Find("Spawned"));
        }

        [Fact]
        public void ILStaticComponentRunsStaticMethods()
        {
            Add<ILStaticComponent>("HotFixSample.Lamp", c =>
            {
                UnityEventTools.AddStringPersistentListener(c.awakeEvent, c.RunStaticMethod, "Spawn|Awoken");
                UnityEventTools.AddStringPersistentListener(c.startEvent, c.RunStaticMethod, "Spawn");
                UnityEventTools.AddStringPersistentListener(c.updateEvent, c.RunStaticMethod, "Spawn|Tick");
            });
            // Two frames of the update listener make two objects named Tick.
            EngineLoop.Run(2);
            Assert.NotNull(GameObject.Find("Awoken"));
            Assert.NotNull(GameObject.Find("Spawned"));
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "Tick"));
        }

        [Fact]
        public void HotFixInheritComponentForwardsToTheDerivedHotFixClass()
        {
            var hot = Add<HotFixInheritComponent>("HotFixSample.Spinner", c =>
            {
                UnityEventTools.AddVoidPersistentListener(c.awakeEvent, c.RunDefaultVoidMethod);
                UnityEventTools.AddStringPersistentListener(c.startEvent, c.RunDefaultVoidMethodStr, "started");
            });
            // The default void method ran on awake: the scale is 2 and the name is Spun. The start
            // listener's string is then stored in note.
            Assert.Equal(new Vector3(2, 2, 2), hot.transform.localScale);
            Assert.Equal("Spun", hot.name);
            EngineLoop.Run(3);
            Assert.Equal(new Vector3(1, 0, 0), hot.transform.localPosition);
            Assert.Equal("started", hot.GetField("note"));
            Assert.Equal(3, hot.GetField("updates"));
            Assert.Equal("Spun:x", hot.RunDefaultStrMethodStr("x"));
            hot.RunMethod("Mark|y");
            Assert.Equal("mark y", hot.GetField("note"));
        }

        [Fact]
        public void ManagerSharesOneDllAndReplacesItWithASecondFromStreamingAssets()
        {
            var lamp = Add<ILComponent>("HotFixSample.Lamp");
            Add<ILStaticComponent>("HotFixSample.Lamp");
            // Two components ask for the same DLL, but the "about to load" message appears once,
            // so they share one assembly.
            AppDomain first = SrcAssemblyManager.Instance.GetAssembly();
            Assert.Single(log, l => l == "HotFixSample.dll程序集即将加载");

            // Copies the second DLL into Hot/ under the temp folder, which the environment
            // variable makes the streaming-assets path.
            Directory.CreateDirectory(Path.Combine(streaming, "Hot"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "HotFixSampleB.dll.bytes"), Path.Combine(streaming, "Hot", "HotFixSampleB.dll"));
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", streaming);
            AppDomain second = null;
            SrcAssemblyManager.Instance.LoadAssemblyAsyn(lamp, "Hot/HotFixSampleB.dll", d => second = d);
            Assert.True(EngineLoop.RunUntil(() => second != null, 3));

            second.Invoke("HotFixSampleB.Beacon", "Light", null, "B");
            Assert.NotNull(GameObject.Find("Beacon B"));
            Assert.True(Loaded("HotFixSampleB"));
            // The loaded B becomes the manager's current assembly. A second load of the same path
            // returns the same domain, and the first domain's types are emptied.
            Assert.Same(second, SrcAssemblyManager.Instance.GetAssembly());
            AppDomain again = null;
            SrcAssemblyManager.Instance.LoadAssemblyAsyn(lamp, "Hot/HotFixSampleB.dll", d => again = d);
            Assert.True(EngineLoop.RunUntil(() => again != null, 3));
            Assert.Same(second, again);
            Assert.False(second.LoadedTypes.ContainsKey("HotFixSample.Lamp"));
            Assert.Empty(first.LoadedTypes);
            SrcAssemblyManager.Instance.UnloadAssembly();
            Assert.Null(SrcAssemblyManager.Instance.GetAssembly());
            // Collects up to 20 times, because the CLR drops the unloaded assembly only after
            // collection.
            for (int i = 0; i < 20 && Loaded("HotFixSampleB"); i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
            Assert.False(Loaded("HotFixSampleB"));
        }

        [Fact]
        public void AssemblyLoaderKeepsNoFailedLoadAndAnswersALoadOfACachedDll()
        {
            var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "HotFixSampleB.dll.bytes"));
            try
            {
                // Garbage bytes give null. A real load of B is then returned unchanged by the
                // async loader for the same name.
                Assert.Null(AssemblyLoader.LoadAssembly(new byte[] { 1, 2, 3 }, "HotFixSampleB"));
                AppDomain loaded = AssemblyLoader.LoadAssembly(bytes, "HotFixSampleB");
                Assert.True(loaded.LoadedTypes.ContainsKey("HotFixSampleB.Beacon"));
                AppDomain cached = null;
                AssemblyLoader.LoadAssemblyAsyn(SrcAssemblyManager.Instance, "Hot/HotFixSampleB.dll", d => cached = d);
                Assert.True(EngineLoop.RunUntil(() => cached != null, 3));
                Assert.Same(loaded, cached);
            }
            finally { AssemblyLoader.UnloadAssembly("HotFixSampleB"); }
        }

        /// <summary>
        /// Matches the CLR's loaded assemblies by simple name.
        /// </summary>
        static bool Loaded(string name) => System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name);

        [Fact]
        public void MissingTypeLeavesTheComponentIdle()
        {
            // An unknown class logs a KeyNotFoundException naming it. Later calls then log that
            // the class is empty instead of throwing.
            var il = Add<ILComponent>("HotFixSample.NoSuchClass");
            Assert.Contains(log, l => l.Contains("KeyNotFoundException") && l.Contains("HotFixSample.NoSuchClass"));
            il.RunMethod("Tick");
            Assert.Contains("myClass为空", log);
            // An unreadable DLL leaves the assembly empty for both component kinds, which is
            // logged without a NullReferenceException.
            var broken = new TextAsset(new byte[] { 1, 2, 3 }) { name = "Broken.dll" };
            Add<ILComponent>("HotFixSample.Lamp", dll: broken).RunMethod("Tick");
            Add<HotFixInheritComponent>("HotFixSample.Spinner", dll: broken);
            Assert.Contains("myAssembly为空", log);
            Assert.DoesNotContain(log, l => l.Contains("NullReferenceException"));
        }

        [Fact]
        public void MissingMethodIsLoggedAndThrown()
        {
            var il = Add<ILComponent>("HotFixSample.Lamp");
            // Each missing method throws and logs one "error : " line, so there are two in all.
            Assert.ThrowsAny<Exception>(() => il.RunMethod("NoSuch"));
            Assert.ThrowsAny<Exception>(() => il.RunStaticMethod("NoSuch|x"));
            Assert.Equal(2, log.Count(l => l.StartsWith("error : ")));
        }

        [Fact]
        public void FailedLoadIsNotKeptUnderItsName()
        {
            // A failed load under HotFixSample.dll returns null and is logged. A component asking
            // for that DLL afterwards still gets the real one, and Tick counts 1.
            Assert.Null(SrcAssemblyManager.Instance.LoadAssembly(new byte[] { 1, 2, 3 }, "HotFixSample.dll"));
            Assert.Contains("加载热更DLL失败，请确保Dll资源不为空", log);
            var il = Add<ILComponent>("HotFixSample.Lamp");
            il.RunMethod("Tick");
            Assert.Equal(1, il.GetField("ticks"));
            // A second failure under another name does not disturb a later load of the first DLL.
            Assert.Null(SrcAssemblyManager.Instance.LoadAssembly(new byte[] { 1, 2, 3 }, "HotFixSampleB.dll"));
            var again = Add<ILComponent>("HotFixSample.Lamp"); // the first DLL again, after another failed
            again.RunMethod("Tick");
            Assert.Equal(1, again.GetField("ticks"));
        }
    }
}
