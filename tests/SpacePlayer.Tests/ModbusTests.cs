/*
 * Tests of the Modbus components against a real pymodbus slave started as a child Python process,
 * over loopback TCP or a serial line. ModbusSlave writes the script to a temp file and waits for
 * its ready line. It then sends stdin commands and reads one output line per command, so tests can
 * set or inspect the slave's tables and the function codes it answered. WmhModbusToDataString
 * polls through a ModbusDataPort and sends each result as comma-joined text to a TextMesh display.
 * Ports are shared through ModbusDataPort.dicKeyToModbusDataPorts, keyed by the TCP address or by
 * the com port plus "_9600". WOutDataStringToModbus writes parsed text back, and the tests check
 * its effect through the slave's tables and recorded codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEditor.Events;
using UnityEngine;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>
    /// A real Modbus slave (Debian's python3-pymodbus) on a loopback port or a serial line, unit 1, 100 of each kind.
    /// Its stdin sets and reads its tables ("set hr 0 1 2", "get co 0 3") and lists the function codes it answered ("fc").
    /// </summary>
    sealed class ModbusSlave : IDisposable
    {
        /// <summary>
        /// zero_mode makes addresses zero-based, so "set hr 0 1 2" fills registers 0 and 1.
        /// ignore_missing_slaves leaves requests for other units unanswered. Each response's
        /// function code is recorded until an "fc" command prints and clears the list. A "set"
        /// prints the values it stored, read back from the table. Stdin is read in an executor so
        /// the server keeps serving. The loop ends when readline returns an empty string at end of
        /// input, which Dispose causes by closing stdin. An empty list prints an empty line.
        /// </summary>
        const string Script = @"
import asyncio, sys, logging
from pymodbus.datastore import ModbusSequentialDataBlock as B, ModbusSlaveContext, ModbusServerContext
from pymodbus.server.async_io import ModbusTcpServer, ModbusSerialServer
from pymodbus.framer.rtu_framer import ModbusRtuFramer
logging.disable(logging.CRITICAL)
unit = ModbusSlaveContext(di=B(0, [0] * 100), co=B(0, [0] * 100), hr=B(0, [0] * 100), ir=B(0, [0] * 100), zero_mode=True)
ctx = ModbusServerContext(slaves={1: unit}, single=False)
FC, fcs = {'co': 1, 'di': 2, 'hr': 3, 'ir': 4}, []
def seen(r):
    fcs.append(r.function_code)
    return r, False
async def main():
    if sys.argv[1] == 'tcp':
        srv = ModbusTcpServer(ctx, address=('127.0.0.1', int(sys.argv[2])), ignore_missing_slaves=True, response_manipulator=seen)
        asyncio.ensure_future(srv.serve_forever())
        await srv.serving
    else:
        srv = ModbusSerialServer(ctx, ModbusRtuFramer, port=sys.argv[2], baudrate=9600, response_manipulator=seen)
        await srv.start()
    print('ready', flush=True)
    while line := await asyncio.get_running_loop().run_in_executor(None, sys.stdin.readline):
        w = line.split()
        if w[0] == 'set': unit.setValues(FC[w[1]], int(w[2]), [int(x) for x in w[3:]])
        vals = list(fcs) if w[0] == 'fc' else unit.getValues(FC[w[1]], int(w[2]), int(w[3]) if w[0] == 'get' else len(w) - 3)
        fcs.clear() if w[0] == 'fc' else None
        print(*[int(v) for v in vals], flush=True)
asyncio.run(main())
";
        /// <summary>
        /// GetTempFileName creates the file; the script is written into it and Dispose deletes it.
        /// </summary>
        readonly string file = Path.GetTempFileName();
        readonly Process proc;

        ModbusSlave(string mode, string where)
        {
            File.WriteAllText(file, Script);
            // The script path, mode and port or device become sys.argv[1..3] of the script.
            proc = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{file} {mode} {where}")
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            // Up to 30 s for the server to bind; on failure Dispose kills the process and removes
            // the file before throwing.
            if (Answer(30000) != "ready") { Dispose(); throw new InvalidOperationException("the pymodbus slave did not start"); }
        }

        /// <summary>A slave on a free loopback port; address is its tcp:// URL.</summary>
        public static ModbusSlave Tcp(out string address)
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // Python server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            address = "tcp://127.0.0.1:" + port;
            return new ModbusSlave("tcp", port.ToString());
        }

        public static ModbusSlave Rtu(string device) => new ModbusSlave("rtu", device);

        string Answer(int ms)
        {
            var line = proc.StandardOutput.ReadLineAsync();
            // Returns null when no line arrives within ms; callers compare the result with
            // expected text, so a timeout shows as a failed assertion.
            return line.Wait(ms) ? line.Result : null;
        }

        public string Do(string command)
        {
            proc.StandardInput.WriteLine(command);
            proc.StandardInput.Flush();
            // Each command produces exactly one output line, so the reply read here belongs to
            // this command.
            return Answer(10000);
        }

        public void Dispose()
        {
            // Closing stdin ends the script's read loop; an IOException means the pipe is already
            // gone, and the process is waited for or killed anyway.
            try { proc.StandardInput.Close(); } catch (IOException) { }
            if (!proc.WaitForExit(1000)) proc.Kill();
            // Waits again after a possible Kill so the process has fully exited before its script
            // file is deleted.
            proc.WaitForExit();
            File.Delete(file);
        }
    }

    public class ModbusTests : SceneTest
    {
        static DispStringIntFloatToTextComponent NewText(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<TextMesh>();
            return go.AddComponent<DispStringIntFloatToTextComponent>();
        }

        static string Text(DispStringIntFloatToTextComponent d) => d.GetComponent<TextMesh>().text;

        static (WmhModbusToDataString, DispStringIntFloatToTextComponent) NewWormhole()
        {
            var wmh = new GameObject("Modbus").AddComponent<WmhModbusToDataString>();
            // A short result interval so changes reach the display within the tests' few-second
            // waits.
            wmh.resultDataStringInterval = 0.05f;
            var disp = NewText("Text");
            // Each string the wormhole emits reaches the display's ShowString, so Text(disp) shows
            // the latest result.
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventByDataString, disp.ShowString, "");
            EngineLoop.Step();
            return (wmh, disp);
        }

        [Fact]
        public void WormholePollsEachReadKindOverTcp()
        {
            using var slave = ModbusSlave.Tcp(out string address);
            // Holding registers 0–1 are 123 and 456, coils 0–2 are 1,0,1, input register 5 is 9,
            // and discrete inputs 1–3 are 0,1,1; the loop below reads each range back.
            slave.Do("set hr 0 123 456"); slave.Do("set co 0 1 0 1"); slave.Do("set ir 5 9"); slave.Do("set di 1 0 1 1");
            var (wmh, disp) = NewWormhole();
            wmh.SetHostAddress(address);
            wmh.SetReadRange(0, 2);
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "123,456", 3));
            slave.Do("set hr 1 789");
            // A value changed after the first result shows up, so the wormhole keeps polling
            // rather than reading once.
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "123,789", 5));
            foreach (var (kind, start, count, text) in new[] { (ModbusRegisterKind.Coils, 0, 3, "1,0,1"),
                (ModbusRegisterKind.InputRegisters, 5, 1, "9"), (ModbusRegisterKind.DiscreteInputs, 1, 3, "0,1,1") })
            {
                // Kind and range change while polling runs; the next result must reflect both.
                wmh.registerKind = kind;
                wmh.SetReadRange((ushort)start, (ushort)count);
                Assert.True(EngineLoop.RunUntil(() => Text(disp) == text, 5), kind + ": " + Text(disp));
            }
            var port = ModbusDataPort.dicKeyToModbusDataPorts[address];        // the port of the address set
            wmh.EndTransData();
            // Ending the transfer closes the shared port registered under this address.
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void WormholeReadsAnRtuSlaveOnASerialLine()
        {
            // The serial line pairs two ends; the slave serves the device end and the wormhole
            // opens the App end.
            using var line = new SerialLine(openDevice: false);
            using var slave = ModbusSlave.Rtu(line.DevicePath);
            slave.Do("set hr 4 321 654");
            var (wmh, disp) = NewWormhole();
            wmh.SetComPort(line.App);
            wmh.SetSlaveId(1);
            wmh.SetReadRange(4, 2);
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "321,654", 3));
            // The key joins the com port with the baud rate 9600 that the slave's script also
            // uses.
            Assert.Equal(ModbusTransportMode.Rtu, ModbusDataPort.dicKeyToModbusDataPorts[line.App + "_9600"].transportMode);
        }

        [Fact]
        public void ExceptionResponseAndSilentSlaveFailTheReadAndThePortGoesOn()
        {
            using var slave = ModbusSlave.Tcp(out string address);
            slave.Do("set hr 0 5");
            var port = ModbusDataPort.GetModbusDataPort(new GameObject("Port"), address);
            port.InitializePort(address, 1);
            // A 300 ms timeout bounds how long the read to the silent unit 7 can block.
            port.readTimeoutMs = 300;
            port.OpenPort();
            Assert.True(port.IsOpen);

            // The slave's tables hold 100 entries, so address 200 gets Modbus exception 2, illegal
            // data address.
            var r = port.Read(ModbusRegisterKind.HoldingRegisters, 200, 1);    // beyond the slave's table
            Assert.False(r.success);
            Assert.Contains("exception 2", r.error);
            var sw = Stopwatch.StartNew();
            r = port.Read(ModbusRegisterKind.HoldingRegisters, 0, 1, 7);       // no unit 7: nobody answers
            Assert.False(r.success);
            // The elapsed time must match the 300 ms timeout rather than an immediate error or a
            // long hang.
            Assert.InRange(sw.ElapsedMilliseconds, 250, 2000);
            // The port still answers correctly after both failures.
            Assert.Equal("5", port.Read(ModbusRegisterKind.HoldingRegisters, 0, 1).text);
            Assert.Equal("5", port.GetLatestString());                         // only successful reads are kept
            slave.Do("set hr 0 6"); port.Read(ModbusRegisterKind.HoldingRegisters, 0, 1);
            slave.Do("set hr 0 7"); port.Read(ModbusRegisterKind.HoldingRegisters, 0, 1);
            Assert.Equal("7", port.GetLatestString());                         // the latest, not the oldest
        }

        [Fact]
        public void WormholesOnTwoSlavesKeepTheirPortsAndARebuiltSceneFindsItsPortAgain()
        {
            using var slaveA = ModbusSlave.Tcp(out string addressA);
            using var slaveB = ModbusSlave.Tcp(out string addressB);
            slaveA.Do("set hr 0 1"); slaveB.Do("set hr 0 2");
            // Builds, configures and starts a wormhole on one address; the out parameter hands
            // back the wormhole so it can be destroyed.
            DispStringIntFloatToTextComponent Start(string address, out WmhModbusToDataString wmh)
            {
                (wmh, var disp) = NewWormhole();
                wmh.SetHostAddress(address);
                wmh.StartTransData();
                return disp;
            }
            var textA = Start(addressA, out var a);
            Assert.True(EngineLoop.RunUntil(() => Text(textA) == "1", 3));
            var textB = Start(addressB, out _);
            Assert.True(EngineLoop.RunUntil(() => Text(textB) == "2", 3));
            slaveA.Do("set hr 0 3");
            Assert.True(EngineLoop.RunUntil(() => Text(textA) == "3", 5));      // the second port left the first one open

            UnityEngine.Object.Destroy(a.gameObject);                            // its scene unloaded, then loaded again
            EngineLoop.Step();
            var textAgain = Start(addressA, out _);
            // A new wormhole on the same address reads the current value 3, so its port was found
            // again after the first owner was destroyed.
            Assert.True(EngineLoop.RunUntil(() => Text(textAgain) == "3", 3));
        }

        [Fact]
        public void WormholeMovedToAnotherSlaveWhileItRunsReadsThatSlave()
        {
            using var slaveA = ModbusSlave.Tcp(out string addressA);
            using var slaveB = ModbusSlave.Tcp(out string addressB);
            slaveA.Do("set hr 0 1"); slaveB.Do("set hr 0 2");
            var (wmh, disp) = NewWormhole();
            wmh.SetHostAddress(addressA);
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "1", 3));
            // Changing the address of a running wormhole must redirect its polling without a
            // restart.
            wmh.SetHostAddress(addressB);
            Assert.True(EngineLoop.RunUntil(() => Text(disp) == "2", 3));
        }

        [Fact]
        public void OutWritesRegistersAndCoilsAndRefusesInputKinds()
        {
            using var slave = ModbusSlave.Tcp(out string address);
            var wout = new GameObject("Out").AddComponent<WOutDataStringToModbus>();
            // Writes start at register or coil 3 of the slave's tables.
            wout.hostAddress = address; wout.startAddress = 3; wout.endStr = "#";     // added to the text, stripped again before parsing
            EngineLoop.Step();

            wout.Out("10");
            EngineLoop.Run(2);
            Assert.Equal("10", slave.Do("get hr 3 1"));
            // Each "fc" clears the slave's list, so every check sees only the codes since the
            // previous one: 6 for a single register.
            Assert.Equal("6", slave.Do("fc"));                 // one value: write single register
            wout.Out("10,20");
            EngineLoop.Run(2);
            Assert.Equal("10 20", slave.Do("get hr 3 2"));
            Assert.Equal("16", slave.Do("fc"));                // several: write multiple registers

            wout.writeKind = ModbusRegisterKind.Coils;
            // "true" and "off" parse like 1 and 0, so the four values land as 1 0 1 0 through code
            // 15, write multiple coils.
            wout.Out("1,0,true,off");
            EngineLoop.Run(2);
            Assert.Equal("1 0 1 0", slave.Do("get co 3 4"));
            Assert.Equal("15", slave.Do("fc"));
            wout.startAddress = 4;
            wout.Out("on");
            EngineLoop.Run(2);
            Assert.Equal("1", slave.Do("get co 4 1"));
            // A single coil value uses code 5, write single coil.
            Assert.Equal("5", slave.Do("fc"));

            wout.writeKind = ModbusRegisterKind.InputRegisters;
            wout.Out("99");
            EngineLoop.Run(2);
            // Input registers cannot be written, so no request was sent and the slave prints an
            // empty line.
            Assert.Equal("", slave.Do("fc"));                  // refused: nothing sent
        }
    }
}
