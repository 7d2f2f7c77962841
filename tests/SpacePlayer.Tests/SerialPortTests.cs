/*
 * Tests serial-port wormholes over a socat pty pair. The component opens one link by path, while
 * the test writes and reads the other through a managed SerialPort. Each test wires persistent
 * UnityEvent listeners to TextMesh displays or a recorder and steps the engine once. It then
 * starts transfer and pumps frames until the expected output appears or the timeout fails the
 * test. The tests cover frames split across reads, the latest frame winning, head and end markers,
 * empty and change-only rules, two wormholes sharing one port object, Arduino frames parsed into
 * bools and ints, framed output, and Bluetooth SPP ports kept per device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>A device's serial line: a socat pty pair whose links lie in a temp folder; the program opens App, the test holds Device.</summary>
    sealed class SerialLine : IDisposable
    {
        readonly Process socat;
        /// <summary>
        /// Each line gets its own temp folder for the two links, and Dispose deletes it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("spline").FullName;
        public readonly string App, DevicePath;
        public readonly SerialPort Device;

        public SerialLine(bool openDevice = true)
        {
            App = Path.Combine(dir, "app"); DevicePath = Path.Combine(dir, "dev");
            // socat joins two raw ptys with echo off, so bytes written at one end appear only at
            // the other. The links "app" and "dev" are created in the folder.
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={App} pty,raw,echo=0,link={DevicePath}") { UseShellExecute = false });
            var sw = Stopwatch.StartNew();
            // socat creates the links after it starts, so the loop polls every 10 ms. After 3 s it
            // disposes (killing socat and deleting the folder) and throws.
            while (!File.Exists(App) || !File.Exists(DevicePath))
            {
                if (sw.ElapsedMilliseconds > 3000) { Dispose(); throw new TimeoutException("socat made no pty pair"); }
                Thread.Sleep(10);
            }
            // A ReadTimeout of 2000 ms makes ReadUntil throw rather than hang when the program
            // writes nothing. With openDevice false, Device stays null.
            if (openDevice) { Device = new SerialPort(DevicePath, 9600) { ReadTimeout = 2000 }; Device.Open(); }
        }

        public void Send(string text) => Device.Write(text);

        /// <summary>Reads what the program wrote until the text ends with end (or the read times out).</summary>
        public string ReadUntil(string end)
        {
            // Each byte is cast to a char, so only single-byte text reads back as written. For
            // example, "\nhello#" is read in full by ReadUntil("#").
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith(end)) sb.Append((char)Device.ReadByte());
            return sb.ToString();
        }

        public void Dispose()
        {
            // The device end is closed before socat is killed. WaitForExit ensures socat has ended
            // before the folder and its links are deleted.
            Device?.Close();
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Records every string an event hands it, in order.</summary>
    public class StringRecorder : MonoBehaviour
    {
        /// <summary>
        /// The list is public so asserts can read it directly.
        /// </summary>
        public readonly List<string> got = new List<string>();
        public void Show(string s) => got.Add(s);
    }

    public class SerialPortTests : SceneTest
    {
        /// <summary>
        /// TextMesh is added first; the tests read the displayed value back from its text.
        /// </summary>
        static DispStringIntFloatToTextComponent NewText(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<TextMesh>();
            return go.AddComponent<DispStringIntFloatToTextComponent>();
        }

        static string Text(DispStringIntFloatToTextComponent d) => d.GetComponent<TextMesh>().text;

        [Fact]
        public void SerialFramesDriveTheStringEvent()
        {
            using var line = new SerialLine();
            // The native DLL port is chosen only in a Windows IL2CPP player: on this machine the managed port serves.
            var setting = new GameObject("WormholeGlobalSetting");
            // AddComponent on an inactive object defers Awake. Setting the flag before
            // reactivating means the component wakes with builtByIL2CPP already true.
            setting.SetActive(false);
            setting.AddComponent<WormholeGlobalSetting>().builtByIL2CPP = true;
            setting.SetActive(true);

            var wmh = new GameObject("Serial").AddComponent<WmhSerialToDataString>();
            wmh.resultDataStringInterval = 0;
            var disp = NewText("Text");
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventByDataString, disp.ShowString, "");
            // One step lets the new components start before the port settings are applied.
            EngineLoop.Step();
            wmh.SetCOM(line.App);
            wmh.SetBaute(115200);
            wmh.StartTransData();
            // The registry keyed by port path holds the managed SerialDataPort for this link.
            Assert.IsType<SerialDataPort>(SerialDataPortBase.dicComxToSerialDataPortBases[line.App]);

            line.Send("\nhel");                       // a frame split across reads
            EngineLoop.Run(10);
            // After ten frames only "\nhel" has arrived with no end marker, so nothing is shown
            // yet.
            Assert.Equal("", Text(disp));
            line.Send("lo#");
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "hello", 5));
            line.Send("noise\nA#\nB#");                // two frames in one read: the latest wins
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "B", 5));

            // Once transfer ends, frame C is never shown. Starting again shows D.
            wmh.EndTransData();
            line.Send("\nC#");
            EngineLoop.Run(20);
            Assert.Equal("B", Text(disp));
            wmh.StartTransData();                     // EndTransData reset the lock
            line.Send("\nD#");
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "D", 5));
        }

        [Fact]
        public void FrameRulesHeadEndIgnoreEmptyAndOnlyDriveWhenChange()
        {
            using var line = new SerialLine();
            var wmh = new GameObject("Serial").AddComponent<WmhSerialToDataString>();
            // Here the port path is set on the field instead of through SetCOM.
            wmh.serialCOM = line.App;
            wmh.headStr = "<"; wmh.endStr = ">";
            wmh.resultDataStringInterval = 0;
            var rec = new GameObject("Recorder").AddComponent<StringRecorder>();
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventByDataString, rec.Show, "");
            EngineLoop.Step();
            wmh.StartTransData();

            line.Send("junk<42>tail");                  // cut between head and end
            Assert.True(EngineLoop.RunUntil(() => rec.got.Count >= 3, 5));
            Assert.All(rec.got, s => Assert.Equal("42", s)); // the last frame repeats until a new one arrives
            line.Send("<>");                            // empty frame: ignored
            // n starts at -1, so the first check never matches. Later, two equal counts in a row
            // mean a pumped frame drove nothing.
            int n = -1;                                 // "42" is driven each frame until the empty frame has been read
            Assert.True(EngineLoop.RunUntil(() => { int before = n; n = rec.got.Count; return before == n; }, 5));
            Assert.DoesNotContain("", rec.got);

            wmh.EndTransData();
            // The flags change while transfer is stopped, and the recorder is cleared so only the
            // new run is compared.
            wmh.ignoreEmpty = false; wmh.onlyDriveWhenResultDataStringChange = true;
            rec.got.Clear();
            wmh.StartTransData();
            line.Send("<7>");
            Assert.True(EngineLoop.RunUntil(() => rec.got.Contains("7"), 5));
            EngineLoop.Run(20);
            line.Send("<>");
            // A count of 2 means the empty frame was passed on once. The next 20 frames prove
            // neither value repeats.
            Assert.True(EngineLoop.RunUntil(() => rec.got.Count == 2, 5));
            EngineLoop.Run(20);
            Assert.Equal(new[] { "7", "" }, rec.got);  // driven once per change, empty passed on
        }

        [Fact]
        public void TwoWormholesShareOnePortAndEndingOneLeavesTheOther()
        {
            using var line = new SerialLine();
            var a = new GameObject("Serial").AddComponent<WmhSerialToDataString>();
            var b = new GameObject("Arduino").AddComponent<WmhArduinoToBoolsInts>();
            var ta = NewText("TextA"); var tb = NewText("TextB");
            // Both wormholes point at the same link.
            a.serialCOM = b.arduinoCOM = line.App; a.resultDataStringInterval = b.resultDataStringInterval = 0;
            UnityEventTools.AddStringPersistentListener(a.drivingEventByDataString, ta.ShowString, "");
            // One int event, index 0, receives the first value after "X:".
            b.drivingEventByInts = new[] { new UnityEvent() };
            UnityEventTools.AddIntPersistentListener(b.drivingEventByInts[0], tb.ShowInt, 0);
            EngineLoop.Step();
            a.StartTransData(); b.StartTransData();
            // Both wormholes use a single SerialDataPort object.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<SerialDataPort>());
            // Wormhole a shows the whole frame text, while b shows its first X value, 1.
            line.Send("\nX:1,0,0,0,0,0|Y:1#");
            Assert.True(EngineLoop.RunUntil(() => Text(ta) == "X:1,0,0,0,0,0|Y:1" && Text(tb) == "1", 5));
            // Ending a leaves b receiving; restarting a and ending b leaves a receiving.
            a.EndTransData();
            line.Send("\nX:2,0,0,0,0,0|Y:1#");
            Assert.True(EngineLoop.RunUntil(() => Text(tb) == "2", 5));
            a.StartTransData(); b.EndTransData();
            line.Send("\nX:3,0,0,0,0,0|Y:1#");
            Assert.True(EngineLoop.RunUntil(() => Text(ta) == "X:3,0,0,0,0,0|Y:1", 5));
        }

        [Fact]
        public void ArduinoFrameDrivesBoolDisplaysAndIntEvents()
        {
            using var line = new SerialLine();
            var wmh = new GameObject("Arduino").AddComponent<WmhArduinoToBoolsInts>();
            wmh.arduinoCOM = line.App; wmh.resultDataStringInterval = 0;
            var lamps = new GameObject[4];
            // Four bool displays each switch one lamp through its true and false events.
            wmh.drivingEventByBools = new DispBoolToEvent[4];
            for (int i = 0; i < 4; i++)
            {
                lamps[i] = new GameObject("Lamp" + i);
                var d = wmh.drivingEventByBools[i] = new GameObject("Bool" + i).AddComponent<DispBoolToEvent>();
                UnityEventTools.AddBoolPersistentListener(d.beTrueEvent, lamps[i].SetActive, true);
                UnityEventTools.AddBoolPersistentListener(d.beFalseEvent, lamps[i].SetActive, false);
            }
            var texts = new[] { NewText("A0"), NewText("A5") };
            wmh.drivingEventByInts = new UnityEvent[6];
            for (int i = 0; i < 6; i++) wmh.drivingEventByInts[i] = new UnityEvent();
            UnityEventTools.AddIntPersistentListener(wmh.drivingEventByInts[0], texts[0].ShowInt, 0);
            UnityEventTools.AddIntPersistentListener(wmh.drivingEventByInts[5], texts[1].ShowInt, 0);
            EngineLoop.Step();
            wmh.StartTransData();

            // X values 512 and 1023 go to int events 0 and 5. Y "1010" sets the lamps to true,
            // false, true, false.
            line.Send("X:512,2,3,4,5,1023|Y:1010#\n");
            Assert.True(EngineLoop.RunUntil(() => Text(texts[1]) == "1023", 5));
            Assert.Equal("512", Text(texts[0]));
            Assert.Equal(new[] { true, false, true, false }, Array.ConvertAll(lamps, l => l.activeSelf));
            line.Send("X:0,0,0,0,0,7|Y:0101#\n");       // the newline after the last end is dropped
            Assert.True(EngineLoop.RunUntil(() => Text(texts[1]) == "7", 5));
            // Y "0101" flips each lamp.
            Assert.Equal(new[] { false, true, false, true }, Array.ConvertAll(lamps, l => l.activeSelf));
        }

        [Fact]
        public void OutWritesHeadDataEndToTheLine()
        {
            using var line = new SerialLine();
            var wout = new GameObject("Out").AddComponent<WOutDataStringToSerial>();
            // Only the head is set; the reads show "#" as the end.
            wout.portName = line.App; wout.headStr = "\n";
            EngineLoop.Step();
            wout.Out("hello");
            wout.Out("world");
            // 14 bytes is the two 7-byte frames "\nhello#" and "\nworld#". The result is ignored
            // because ReadUntil's timeout guards the reads.
            EngineLoop.RunUntil(() => line.Device.BytesToRead >= 14, 2);
            Assert.Equal("\nhello#", line.ReadUntil("#"));
            Assert.Equal("\nworld#", line.ReadUntil("#"));
        }

        [Fact]
        public void BluetoothSppReceivesFramesAndSendsText()
        {
            using var line = new SerialLine();
            var wmh = new GameObject("Bluetooth").AddComponent<WmhBluetoothSPPToDataString>();
            wmh.ignoreEmpty = true;
            var disp = NewText("Text");
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventByDataString, disp.ShowString, "");
            EngineLoop.Step();
            wmh.SetCOM(line.App);
            wmh.StartTransData();
            line.Send("\nhello#");
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "hello", 5));

            // The SPP port component sits on the wormhole's object. SendText writes the text as
            // is, and EndTransData closes the port.
            var port = wmh.GetComponent<BlueteethSPPDataPort>();
            port.SendText("ping#");
            Assert.Equal("ping#", line.ReadUntil("#"));
            wmh.EndTransData();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void BluetoothDevicesKeepTheirPortsAndARebuiltSceneFindsItsDeviceAgain()
        {
            using var lineA = new SerialLine();
            using var lineB = new SerialLine();
            DispStringIntFloatToTextComponent Start(SerialLine line, out WmhBluetoothSPPToDataString wmh)
            {
                wmh = new GameObject("Bluetooth").AddComponent<WmhBluetoothSPPToDataString>();
                // With an empty device name, the port is keyed by its port path.
                wmh.ignoreEmpty = true; wmh.deviceName = ""; wmh.bluetoothCOM = line.App;    // keyed by its port
                var disp = NewText("Text");
                UnityEventTools.AddStringPersistentListener(wmh.drivingEventByDataString, disp.ShowString, "");
                EngineLoop.Step();
                wmh.StartTransData();
                return disp;
            }
            var textA = Start(lineA, out var a);
            lineA.Send("\na#");
            Assert.True(EngineLoop.RunUntil(() => Text(textA) == "a", 5));
            var textB = Start(lineB, out _);
            lineB.Send("\nb#");
            Assert.True(EngineLoop.RunUntil(() => Text(textB) == "b", 5));
            lineA.Send("\nc#");
            Assert.True(EngineLoop.RunUntil(() => Text(textA) == "c", 5));      // the second device left the first one open
            Assert.NotSame(a.GetComponent<BlueteethSPPDataPort>(), BlueteethSPPDataPort.GetBlueteethDataPort(a.gameObject, "other")); // another device on the same object gets its own port

            // Destroy takes effect at the end of the frame, so a step follows before a new
            // wormhole opens lineA again and receives from it.
            UnityEngine.Object.Destroy(a.gameObject);                            // its scene unloaded, then loaded again
            EngineLoop.Step();
            var textAgain = Start(lineA, out _);
            lineA.Send("\nd#");
            Assert.True(EngineLoop.RunUntil(() => Text(textAgain) == "d", 5));
        }
    }
}
