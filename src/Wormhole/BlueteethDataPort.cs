/*
 * Wraps a serial connection: InitializePort builds and opens the port, and ClosePort closes it.
 * Open failures are logged, not thrown, so serialPort may stay unopened.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    public class BlueteethDataPort : DataPortBase
    {
        public string portName;
        public int baudRate;
        public Parity parity;
        public int dataBits = 8;
        public StopBits stopBits = StopBits.One;

        private SerialPort serialPort;
        private Thread readThread;
        internal bool isRunning { get; private set; } = false;
        internal List<byte[]> bytesList { get; private set; }
        
        void Start() 
        {
        }

        /// <summary>
        /// The arguments, not the public fields, configure the port. Any exception from
        /// construction or Open is caught and logged with its message, so callers get no error
        /// back.
        /// </summary>
        internal void InitializePort(string portName, int baudRate, Parity parity = Parity.None, int dataBits = 8,
            StopBits stopBits = StopBits.One)
        {
            try
            {
                serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
                serialPort.Handshake = Handshake.None;
                // Keeps a 1024-byte read buffer and raises DTR before opening.
                serialPort.ReadBufferSize = 1024;
                serialPort.DtrEnable = true;
                serialPort.Open();
            }
            catch (Exception ex)
            {
                Debug.LogError("雷达初始化失败: " + ex.Message);
            }
        }
        
        void Update()
        {
        }

        public override void ClosePort()
        {
            // The null check covers calls made before InitializePort, and an already closed port
            // is skipped.
            if (serialPort != null && serialPort.IsOpen) serialPort.Close();
        }
    }
}
