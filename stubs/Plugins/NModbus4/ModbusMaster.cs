// Stand-in for the NModbus4 asset (Modbus.Device): a small Modbus master speaking TCP (MBAP) or RTU (CRC16).
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    public interface IModbusMaster : IDisposable
    {
        ModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
    }

    /// <summary>Carries one request PDU to a slave and returns the response PDU (function code first).</summary>
    public abstract class ModbusTransport : IDisposable
    {
        /// <summary>Milliseconds to wait for a response (applied to the socket or serial port).</summary>
        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }
        /// <summary>
        /// Exchange makes one attempt per request and passes any IOException or timeout straight to
        /// the caller, unlike NModbus4, whose transport retries a failed exchange (Retries, three
        /// by default) before throwing.
        /// </summary>
        internal abstract byte[] Exchange(byte slave, byte[] pdu);
        public abstract void Dispose();

        internal static void ReadExactly(Func<byte[], int, int, int> read, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = read(buffer, offset, count);
                if (n <= 0) throw new IOException("Modbus: connection closed by the slave");
                offset += n;
                count -= n;
            }
        }
    }

    /// <summary>Modbus TCP: MBAP header (transaction id, protocol 0, length, unit id) then the PDU, big-endian.</summary>
    sealed class TcpTransport : ModbusTransport
    {
        readonly TcpClient client;
        ushort transactionId;
        internal TcpTransport(TcpClient client) { this.client = client; }
        public override int ReadTimeout { get => client.ReceiveTimeout; set => client.ReceiveTimeout = value; }
        public override int WriteTimeout { get => client.SendTimeout; set => client.SendTimeout = value; }

        internal override byte[] Exchange(byte slave, byte[] pdu)
        {
            NetworkStream stream = client.GetStream();
            ushort id = ++transactionId;
            var frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8); frame[1] = (byte)id;
            frame[4] = (byte)((pdu.Length + 1) >> 8); frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slave;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);
            var header = new byte[7];
            while (true)
            {
                ReadExactly(stream.Read, header, 0, 7);
                int length = (header[4] << 8) | header[5];
                if (length < 2) throw new IOException("Modbus TCP: bad MBAP length " + length);
                var response = new byte[length - 1];
                ReadExactly(stream.Read, response, 0, response.Length);
                if (((header[0] << 8) | header[1]) == id) return response; // else a late answer to an earlier request
            }
        }

        public override void Dispose() => client.Close();
    }

    /// <summary>Modbus RTU: slave address, PDU, CRC16 (poly 0xA001, low byte first).</summary>
    sealed class RtuTransport : ModbusTransport
    {
        readonly SerialPort port;
        internal RtuTransport(SerialPort port) { this.port = port; }
        public override int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; }
        public override int WriteTimeout { get => port.WriteTimeout; set => port.WriteTimeout = value; }

        static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        internal override byte[] Exchange(byte slave, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = slave;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            port.DiscardInBuffer();
            port.Write(frame, 0, frame.Length);

            // The frame length follows from its first bytes: exception 5, reads 5 + byte count, writes 8.
            // SerialPort.Read throws TimeoutException when no byte comes within ReadTimeout.
            var head = new byte[3];
            ReadExactly(port.Read, head, 0, 3);
            int total = (head[1] & 0x80) != 0 ? 5 : head[1] >= 1 && head[1] <= 4 ? 5 + head[2] : 8;
            var response = new byte[total];
            head.CopyTo(response, 0);
            ReadExactly(port.Read, response, 3, total - 3);
            ushort got = (ushort)(response[total - 2] | (response[total - 1] << 8));
            if (got != Crc(response, total - 2)) throw new IOException("Modbus RTU: CRC mismatch");
            if (response[0] != slave) throw new IOException($"Modbus RTU: answer from slave {response[0]}, expected {slave}");
            var result = new byte[total - 3];
            Array.Copy(response, 1, result, 0, result.Length);
            return result;
        }

        public override void Dispose() => port.Dispose();
    }

    /// <summary>Builds the request PDUs, checks the answers and turns exception responses into exceptions.</summary>
    public abstract class ModbusMaster : IModbusMaster
    {
        static readonly string[] ExceptionNames =
            { "", "illegal function", "illegal data address", "illegal data value", "slave device failure", "acknowledge", "slave device busy" };

        protected ModbusMaster(ModbusTransport transport) { Transport = transport; }
        public ModbusTransport Transport { get; }

        byte[] Request(byte slave, byte function, ushort address, ushort value, byte[] data, int minLength)
        {
            var pdu = new byte[5 + (data == null ? 0 : data.Length + 1)];
            pdu[0] = function;
            pdu[1] = (byte)(address >> 8); pdu[2] = (byte)address;
            pdu[3] = (byte)(value >> 8); pdu[4] = (byte)value;
            if (data != null) { pdu[5] = (byte)data.Length; data.CopyTo(pdu, 6); }
            byte[] response;
            lock (this) response = Transport.Exchange(slave, pdu);
            if (response.Length >= 2 && response[0] == (function | 0x80))
            {
                int code = response[1];
                // An exception response surfaces here as a plain System.Exception with the code
                // only in its message, unlike NModbus4, which throws its own SlaveException type
                // for it.
                throw new Exception($"Modbus slave {slave} exception {code} ({(code < ExceptionNames.Length ? ExceptionNames[code] : "unknown")}) for function {function}");
            }
            if (response.Length == 0 || response[0] != function)
                throw new IOException($"Modbus: answer with function {(response.Length > 0 ? response[0] : -1)} to function {function}");
            if (response.Length < minLength) throw new IOException($"Modbus: short answer to function {function}");
            return response;
        }

        ushort[] ReadRegisters(byte function, byte slave, ushort start, ushort count)
        {
            // No limit on count is checked in this stub, unlike NModbus4, which rejects a register
            // read of more than 125 points with an ArgumentException before anything is sent.
            byte[] r = Request(slave, function, start, count, null, 2 + count * 2);
            var values = new ushort[count];
            for (int i = 0; i < count; i++) values[i] = (ushort)((r[2 + 2 * i] << 8) | r[3 + 2 * i]);
            return values;
        }

        bool[] ReadBits(byte function, byte slave, ushort start, ushort count)
        {
            // Bit reads are unchecked here as well, unlike NModbus4, which caps coil and input
            // reads at 2000 points with an ArgumentException.
            byte[] r = Request(slave, function, start, count, null, 2 + (count + 7) / 8);
            var bits = new bool[count];
            for (int i = 0; i < count; i++) bits[i] = (r[2 + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(1, slaveAddress, startAddress, numberOfPoints);
        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(2, slaveAddress, startAddress, numberOfPoints);
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) => Request(slaveAddress, 6, registerAddress, value, null, 5);
        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) => Request(slaveAddress, 5, coilAddress, (ushort)(value ? 0xFF00 : 0), null, 5);

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var bytes = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++) { bytes[2 * i] = (byte)(data[i] >> 8); bytes[2 * i + 1] = (byte)data[i]; }
            Request(slaveAddress, 16, startAddress, (ushort)data.Length, bytes, 5);
        }

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var bytes = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++) if (data[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            Request(slaveAddress, 15, startAddress, (ushort)data.Length, bytes, 5);
        }

        public void Dispose() => Transport.Dispose();
    }

    public class ModbusIpMaster : ModbusMaster
    {
        ModbusIpMaster(TcpClient client) : base(new TcpTransport(client)) { }
        public static ModbusIpMaster CreateIp(TcpClient tcpClient) => new ModbusIpMaster(tcpClient);
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        ModbusSerialMaster(SerialPort port) : base(new RtuTransport(port)) { }
        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);
    }
}
