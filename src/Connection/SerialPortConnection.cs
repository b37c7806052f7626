using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace TeldaLor.PcLink.Connection {
    /// <summary>
    /// 連線到serial port上的meter (a Bluetooth meter is a serial port too), 19200 baud 8N1. Bytes are
    /// sent one at a time with the transfer delays of AbstractConnection.
    /// </summary>
    public class SerialPortConnection : AbstractConnection {
        private SerialPort serialPort;

        /// <param name="portName">serial port, for example COM3 or /dev/ttyUSB0</param>
        public SerialPortConnection(string portName) {
            this.serialPort = new SerialPort(portName, 19200, Parity.None, 8, StopBits.One);
        }

        /// <summary>Opens the port if it is closed and asks the meter with 0x22, checksummed first.</summary>
        public override bool ConnectMeter() {
            if (!serialPort.IsOpen) {
                serialPort.Open();
            }
            ClearIOBuffer();
            return IsMeterAlive(RetryTimes) || IsMeterAliveNoChecksum(RetryTimes);
        }

        public override void DisconnectMeter() {
            if (serialPort.IsOpen) {
                serialPort.Close();
            }
        }

        public override void DisconnectBluetooth() {
            DisconnectMeter();
        }

        public override void Send(byte[] txCmd) {
            for (int i = 0; i < txCmd.Length; i++) {
                serialPort.Write(txCmd, i, 1);
                Thread.Sleep(TxOneByteDelayInMs);
            }
            Thread.Sleep(TxCommandDelayInMs);
        }

        public override void Send(string txCmd) {
            serialPort.Write(txCmd);
            Thread.Sleep(TxCommandDelayInMs);
        }

        public override byte[] Receive(int rxCmdLength) {
            return Receive(rxCmdLength, RxTimeoutInMs);
        }

        /// <summary>Waits for rxCmdLength bytes; throws TimeoutException when they don't come in time.</summary>
        public override byte[] Receive(int rxCmdLength, int rxTimeoutInMS) {
            Stopwatch watch = Stopwatch.StartNew();
            while (serialPort.BytesToRead < rxCmdLength) {
                if (watch.ElapsedMilliseconds > rxTimeoutInMS) {
                    throw new TimeoutException("received " + serialPort.BytesToRead + " of " + rxCmdLength + " bytes");
                }
                Thread.Sleep(RxOneByteDelayInMs);
            }
            byte[] rxCmd = new byte[rxCmdLength];
            for (int read = 0; read < rxCmdLength; ) {
                read += serialPort.Read(rxCmd, read, rxCmdLength - read);
            }
            return rxCmd;
        }

        /// <summary>Waits up to RxTimeoutInMs for text and returns what came once a poll brings no more.</summary>
        public override string Receive() {
            Stopwatch watch = Stopwatch.StartNew();
            int count = 0;
            while (watch.ElapsedMilliseconds < RxTimeoutInMs && (count == 0 || count != serialPort.BytesToRead)) {
                count = serialPort.BytesToRead;
                Thread.Sleep(RxOneByteDelayInMs);
            }
            return serialPort.ReadExisting();
        }

        protected override void ClearIOBuffer() {
            if (serialPort.IsOpen) {
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
        }
    }
}
