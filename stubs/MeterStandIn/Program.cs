// Device stand-in: a meter on a serial port, for running LibPcLink where no meter is plugged in.
// It is not part of the library. Every answer is computed from the image file and from what was
// written since; see README.md for the image format.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace TeldaLor.PcLink.MeterStandIn {
    /// <summary>
    /// Imitates a meter on a serial port by answering request frames from state kept in memory.
    /// Main loads the image file's keyword lines into records, a 64 KiB memory array and byte
    /// blocks keyed by name (created zeroed when first used), opens the port at 19200 8N1 and calls
    /// Serve forever. Serve reads one frame that starts with 0x51 and whose length is set by its
    /// command, then checks the trailing byte sum. Only a 7-byte frame read with checksum off may
    /// come without that sum. It replies with 0x51, the command, the data from Answer and 0xA5,
    /// adding a sum only when the request had one. Writes change only this in-memory state and
    /// never the image file.
    /// </summary>
    public class Program {
        private bool checksumOn = true;
        private readonly List<byte[]> records = new List<byte[]>();
        private readonly byte[] memory = new byte[0x10000];
        /// <summary>info, firmware, clock, flags, "block ADDR", "eeprom ADDR" and "page N", made zeroed when first used.</summary>
        private readonly Dictionary<string, byte[]> stored = new Dictionary<string, byte[]>();

        public static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: MeterStandIn PORT IMAGE");
                return 2;
            }
            Program meter = new Program();
            meter.Load(args[1]);
            using (SerialPort port = new SerialPort(args[0], 19200, Parity.None, 8, StopBits.One)) {
                port.Open();
                Console.WriteLine("meter stand-in on " + args[0] + ", checksum " + (meter.checksumOn ? "on" : "off") + ", " + meter.records.Count + " records");
                while (true) {
                    meter.Serve(port);
                }
            }
        }

        private byte[] Stored(string key, int size) {
            if (!stored.ContainsKey(key)) {
                stored[key] = new byte[size];
            }
            return stored[key];
        }

        private void Load(string path) {
            foreach (string raw in File.ReadAllLines(path)) {
                string[] words = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) {
                    continue;
                }
                Func<int, byte[]> bytesFrom = i => words.Skip(i).Select(w => Convert.ToByte(w, 16)).ToArray();
                switch (words[0]) {
                    case "checksum":
                        checksumOn = words[1] == "on";
                        break;
                    case "info":
                    case "firmware":
                    case "clock":
                    case "flags":
                        bytesFrom(1).CopyTo(Stored(words[0], 4), 0);
                        break;
                    case "record":
                        records.Add(bytesFrom(1));
                        break;
                    case "memory":
                        bytesFrom(2).CopyTo(memory, Convert.ToInt32(words[1], 16));
                        break;
                    case "block":
                    case "eeprom":
                        byte[] address = bytesFrom(1);
                        address.Skip(2).ToArray().CopyTo(Stored(words[0] + " " + (address[0] + (address[1] << 8)), 16), 0);
                        break;
                    case "page":
                        bytesFrom(2).CopyTo(Stored("page " + Convert.ToByte(words[1], 16), 128), 0);
                        break;
                    default:
                        throw new FormatException("unknown image line: " + raw);
                }
            }
        }

        /// <summary>Reads one frame and answers it; a partial frame, a bad checksum or an unknown command gets no answer.</summary>
        private void Serve(SerialPort port) {
            List<byte> frame = ReadFrame(port);
            if (frame == null) {
                return;
            }
            bool withChecksum = frame.Count != 7;
            int length = withChecksum ? frame.Count - 1 : frame.Count;
            if (withChecksum && frame[length] != Sum(frame.Take(length))) {
                Console.WriteLine("IN  " + Hex(frame) + "  (bad checksum, no answer)");
                return;
            }
            byte[] data = Answer(frame[1], frame.GetRange(2, length - 3).ToArray());
            if (data == null) {
                Console.WriteLine("IN  " + Hex(frame) + "  (no answer)");
                return;
            }
            List<byte> reply = new List<byte> { 0x51, frame[1] };
            reply.AddRange(data);
            reply.Add(0xA5);
            if (withChecksum) {
                reply.Add(Sum(reply));
            }
            Console.WriteLine("IN  " + Hex(frame));
            Console.WriteLine("OUT " + Hex(reply));
            port.Write(reply.ToArray(), 0, reply.Count);
        }

        /// <summary>
        /// A frame starts at 0x51 and its command sets the length: 0x80-0x83 21 bytes, 0x16/0x17 133,
        /// the rest 7, each followed by the checksum. With checksum off, a 7-byte frame may end without it.
        /// </summary>
        private List<byte> ReadFrame(SerialPort port) {
            port.ReadTimeout = SerialPort.InfiniteTimeout;
            List<byte> frame = new List<byte> { (byte)port.ReadByte() };
            if (frame[0] != 0x51) {
                Console.WriteLine("IN  " + Hex(frame) + "  (not a frame start, skipped)");
                return null;
            }
            int length = 7;
            try {
                port.ReadTimeout = 500;
                frame.Add((byte)port.ReadByte());
                if (frame[1] >= 0x80 && frame[1] <= 0x83) {
                    length = 21;
                } else if (frame[1] == 0x16 || frame[1] == 0x17) {
                    length = 133;
                }
                while (frame.Count < length) {
                    frame.Add((byte)port.ReadByte());
                }
                if (length == 7 && !checksumOn) {
                    port.ReadTimeout = 200;
                }
                frame.Add((byte)port.ReadByte());
                return frame;
            } catch (TimeoutException) {
                if (frame.Count == 7 && length == 7 && !checksumOn) {
                    return frame;
                }
                Console.WriteLine("IN  " + Hex(frame) + "  (partial frame, dropped)");
                return null;
            }
        }

        /// <summary>The bytes between the command and 0xA5 of the answer to cmd, whose request carried d.</summary>
        private byte[] Answer(byte cmd, byte[] d) {
            int address = d[0] + (d[1] << 8);
            switch (cmd) {
                case 0x21: return Stored("flags", 4);
                case 0x31: return Write("flags", d, 0);
                case 0x23: return Stored("clock", 4);
                case 0x33: return Write("clock", d, 0);
                case 0x24: return Stored("info", 4);
                case 0x29: return Stored("firmware", 4);
                case 0x22: return new byte[] { d[0], d[1], memory[address], memory[(address + 1) & 0xFFFF] };
                case 0x32:
                    memory[address] = d[2];
                    memory[(address + 1) & 0xFFFF] = d[3];
                    return d;
                case 0x25:
                case 0x26:
                    return address < records.Count ? records[address].Skip(cmd == 0x25 ? 0 : 4).Take(4).ToArray() : null;
                case 0x2B: return new byte[] { (byte)records.Count, (byte)(records.Count >> 8), 0, 0 };
                case 0x52:
                    records.Clear();
                    return d;
                case 0x70: return d;
                case 0x80: return d.Take(2).Concat(Stored("block " + address, 16)).ToArray();
                case 0x81: return Write("block " + address, d, 2);
                case 0x82:
                    byte[] eeprom = Stored("eeprom " + address, 16);
                    int sum = 0;
                    for (int i = 0; i < 16; i += 2) {
                        sum += eeprom[i] + (eeprom[i + 1] << 8);
                    }
                    return new byte[] { (byte)sum, (byte)(sum >> 8) }.Concat(eeprom).ToArray();
                case 0x83: return Write("eeprom " + address, d, 2);
                case 0x16: return d.Take(2).Concat(Stored("page " + d[0], 128)).ToArray();
                case 0x17: return Write("page " + d[0], d, 2);
                default: return null;
            }
        }

        /// <summary>Stores the request's data from offset on under key, and answers the request's own bytes.</summary>
        private byte[] Write(string key, byte[] d, int offset) {
            byte[] target = Stored(key, d.Length - offset);
            Array.Copy(d, offset, target, 0, target.Length);
            return d;
        }

        private static byte Sum(IEnumerable<byte> bytes) {
            return (byte)bytes.Sum(b => b);
        }

        private static string Hex(IEnumerable<byte> bytes) {
            return BitConverter.ToString(bytes.ToArray()).Replace("-", " ");
        }
    }
}
