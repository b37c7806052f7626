/*
 * Links two pseudo-terminals with socat so SerialPortConnection can be tested on a real serial
 * device. The library opens PcPort, while the test plays the meter on the other end through Meter
 * and Answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace LibPcLink.Tests {
    /// <summary>Two linked serial ports made by socat: PcPort for the library, and the meter's end opened here.</summary>
    public class SerialPair : IDisposable {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pclink-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        public readonly SerialPort Meter;
        public string PcPort { get { return Path.Combine(folder, "pc"); } }

        public SerialPair() {
            Directory.CreateDirectory(folder);
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Path.Combine(folder, "meter") + " pty,raw,echo=0,link=" + PcPort);
            // socat makes the two links in the background, so the constructor polls for both, up
            // to 100 × 50 ms = 5 s, before opening the meter end.
            for (int i = 0; i < 100 && !(File.Exists(PcPort) && File.Exists(Path.Combine(folder, "meter"))); i++) {
                Thread.Sleep(50);
            }
            Meter = new SerialPort(Path.Combine(folder, "meter"), 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 5000 };
            Meter.Open();
        }

        /// <summary>Reads one request of requestLength bytes on the meter's end and answers with reply.</summary>
        public Task<byte[]> Answer(int requestLength, byte[] reply) {
            return Task.Run(() => {
                byte[] request = new byte[requestLength];
                for (int read = 0; read < requestLength; ) {
                    // Read may return fewer bytes than asked, so this loops until the whole
                    // request is in. If the library sends nothing, the loop fails after Meter's 5
                    // s ReadTimeout.
                    read += Meter.Read(request, read, requestLength - read);
                }
                Meter.Write(reply, 0, reply.Length);
                // Returned so a test can check the exact frame the library sent.
                return request;
            });
        }

        public void Dispose() {
            Meter.Close();
            socat.Kill();
            socat.WaitForExit();
            // socat is stopped and waited for before the folder holding its links is removed.
            Directory.Delete(folder, true);
        }
    }
}
