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

        public override bool ConnectMeter() { throw new NotSupportedException(); }
        public override void DisconnectMeter() { }
        public override void DisconnectBluetooth() { }
        public override void Send(byte[] txCmd) { Sent.Add(txCmd); }
        public override void Send(string txCmd) { Sent.Add(Encoding.ASCII.GetBytes(txCmd)); }
        public override byte[] Receive(int rxCmdLength) { return Receive(rxCmdLength, RxTimeoutInMs); }
        public override string Receive() { return Encoding.ASCII.GetString(Receive(0)); }
        protected override void ClearIOBuffer() { Clears++; }

        public override byte[] Receive(int rxCmdLength, int rxTimeoutInMS) {
            if (Replies.Count == 0) {
                throw new TimeoutException();
            }
            return Replies.Dequeue();
        }
    }
}
