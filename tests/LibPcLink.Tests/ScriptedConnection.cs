using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldaLor.PcLink.Connection;

namespace LibPcLink.Tests {
    /// <summary>A connection that records the frames sent and answers from a queue; an empty queue times out.</summary>
    public class ScriptedConnection : AbstractConnection {
        public readonly List<byte[]> Sent = new List<byte[]>();
        public readonly Queue<byte[]> Replies = new Queue<byte[]>();
        public int Clears;

        /// <summary>Records taken 2026-12-14 10:30: 120/80 mmHg pulse 72, and glucose 110.</summary>
        public static readonly byte[] Pressure = { 0x8E, 0x35, 0x9E, 0x0A, 120, 0, 80, 72 };
        public static readonly byte[] Glucose = { 0x8E, 0x35, 0x1E, 0x0A, 110, 0, 0, 0 };
        public static readonly DateTime Taken = new DateTime(2026, 12, 14, 10, 30, 0);

        /// <summary>A reply 0x51, body, 0xA5, with the checksum byte appended when withChecksum.</summary>
        public static byte[] Frame(bool withChecksum, params byte[] body) {
            byte[] frame = new byte[] { 0x51 }.Concat(body).Concat(new byte[] { 0xA5 }).ToArray();
            return withChecksum ? frame.Append((byte)frame.Sum(b => b)).ToArray() : frame;
        }

        public ScriptedConnection Answer(params byte[] body) {
            Replies.Enqueue(Frame(true, body));
            return this;
        }

        public ScriptedConnection AnswerNoChecksum(params byte[] body) {
            Replies.Enqueue(Frame(false, body));
            return this;
        }

        /// <summary>The meter stays silent once: that Receive times out.</summary>
        public ScriptedConnection Silence() {
            Replies.Enqueue(null);
            return this;
        }

        /// <summary>Answers cmd with the data of a frame sent before (its bytes 2 up to the 0xA3 end byte).</summary>
        public ScriptedConnection Echo(byte cmd, byte[] sentFrame) {
            return Answer(new byte[] { cmd }.Concat(sentFrame.Skip(2).Take(sentFrame.Length - 4)).ToArray());
        }

        /// <summary>Answers the 0x25 and 0x26 reads of one record: its first and last four bytes.</summary>
        public ScriptedConnection Record(bool withChecksum, byte[] record) {
            Replies.Enqueue(Frame(withChecksum, new byte[] { 0x25 }.Concat(record.Take(4)).ToArray()));
            Replies.Enqueue(Frame(withChecksum, new byte[] { 0x26 }.Concat(record.Skip(4)).ToArray()));
            return this;
        }

        /// <summary>Answers 0x22 memory reads, two bytes a read.</summary>
        public ScriptedConnection Words(bool withChecksum, params byte[] bytes) {
            for (int i = 0; i < bytes.Length; i += 2) {
                Replies.Enqueue(Frame(withChecksum, 0x22, 0x00, 0x00, bytes[i], bytes[i + 1]));
            }
            return this;
        }

        public override bool ConnectMeter() { throw new NotSupportedException(); }
        public override void DisconnectMeter() { }
        public override void DisconnectBluetooth() { }
        public override void Send(byte[] txCmd) { Sent.Add(txCmd); }
        public override void Send(string txCmd) { Sent.Add(Encoding.ASCII.GetBytes(txCmd)); }
        public override byte[] Receive(int rxCmdLength) { return Receive(rxCmdLength, RxTimeoutInMs); }
        public override string Receive() { return Encoding.ASCII.GetString(Receive(0)); }
        protected override void ClearIOBuffer() { Clears++; }

        public override byte[] Receive(int rxCmdLength, int rxTimeoutInMS) {
            byte[] reply = Replies.Count > 0 ? Replies.Dequeue() : null;
            if (reply == null) {
                throw new TimeoutException();
            }
            return reply;
        }
    }
}
