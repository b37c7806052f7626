/*
 * Unit tests that drive AbstractConnection's framing through ScriptedConnection, which queues the
 * replies each test expects and records every frame sent. They cover checksum appending, a retry
 * after a bad reply, which error surfaces after the last attempt, exchanges without checksum or as
 * text, decoding of the 0x24 info reply, and HID lookup with no device present.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Exceptions;
using Xunit;

namespace LibPcLink.Tests {
    public class ConnectionTests {
        [Fact]
        public void SendAndReceiveAppendsChecksumAndRetriesABadReply() {
            ScriptedConnection connection = new ScriptedConnection();
            byte[] good = ScriptedConnection.Frame(true, 0x22, 0x02, 0x00, 0xB9, 0x0B);
            byte[] corrupted = (byte[])good.Clone();
            // Flipping one bit of byte 4 spoils the first reply. The asserts then expect one
            // retry, one clear and the good copy returned.
            corrupted[4] ^= 0x01;
            connection.Replies.Enqueue(corrupted);
            connection.Replies.Enqueue(good);

            byte[] reply = connection.SendAndReceive(new byte[] { 0x51, 0x22, 0x02, 0x00, 0x00, 0x00, 0xA3 }, 8);

            Assert.Equal(good, reply);
            Assert.Equal(2, connection.Sent.Count);
            // The eighth byte is the low byte of the frame's sum: 0x51 + 0x22 + 0x02 + 0xA3 =
            // 0x118, giving 0x18.
            Assert.Equal(new byte[] { 0x51, 0x22, 0x02, 0x00, 0x00, 0x00, 0xA3, 0x18 }, connection.Sent[1]);
            Assert.Equal(1, connection.Clears);
        }

        [Fact]
        public void SendAndReceiveThrowsTheLastErrorOnceEveryAttemptFails() {
            byte[] frame = { 0x51, 0x24, 0x00, 0x00, 0x00, 0x00, 0xA3 };
            // The scripted reply carries command 0x22 for a 0x24 request, so the single attempt
            // ends in a command error.
            ScriptedConnection connection = new ScriptedConnection().Answer(0x22, 0, 0, 0, 0);
            Assert.Throws<MeterCommandException>(() => connection.SendAndReceive(frame, 8, 1));

            byte[] noEndByte = ScriptedConnection.Frame(true, 0x24, 0, 0, 0, 0);
            // Clearing byte 6 and taking 0xA5 off byte 7 keeps a checksum over the first seven
            // bytes matching, if byte 6 held the 0xA5 end mark, so only the end mark is wrong.
            noEndByte[6] = 0x00;
            noEndByte[7] = (byte)(noEndByte[7] - 0xA5);
            connection.Replies.Enqueue(noEndByte);
            Assert.Throws<MeterCommandException>(() => connection.SendAndReceive(frame, 8, 1));

            connection.Answer(0x22, 0, 0, 0, 0);
            // Three attempts share one queued reply. The first gets the wrong command and the next
            // two time out, so the timeout surfaces as the last error; 1 + 1 + 3 frames gives the
            // 5 sent.
            Assert.Throws<TimeoutException>(() => connection.SendAndReceive(frame, 8, 3));
            Assert.Equal(5, connection.Sent.Count);
        }

        [Fact]
        public void NoChecksumAndTextExchangesSendTheFrameAsItIs() {
            ScriptedConnection connection = new ScriptedConnection().AnswerNoChecksum(0x22, 0, 0, 0x13, 0x32);
            byte[] frame = { 0x51, 0x22, 0x00, 0x00, 0x00, 0x00, 0xA3 };

            Assert.Equal(0x32, connection.SendAndReceiveNoChecksum(frame, 7, 1)[5]);
            // Same instance: without checksum the caller's array is sent as it is, not a
            // lengthened copy.
            Assert.Same(frame, connection.Sent[0]);

            connection.AnswerNoChecksum(0x23, 0, 0, 0, 0);
            Assert.Throws<MeterCommandException>(() => connection.SendAndReceiveNoChecksum(frame, 7, 1));

            connection.Replies.Enqueue(Encoding.ASCII.GetBytes("OK"));
            Assert.Equal("OK", connection.SendAndReceive("$PcLinkCmd"));
            // Index 2, because the two frame exchanges above filled the first two entries.
            Assert.Equal("$PcLinkCmd", Encoding.ASCII.GetString(connection.Sent[2]));
        }

        [Fact]
        public void GetMeterInfoDecodesTheReplyOrGivesNull() {
            ScriptedConnection connection = new ScriptedConnection().Answer(0x24, 0x61, 0x32, 0x01, 0x05);

            TeldaLor.PcLink.Meter.Record.MeterInfo info = connection.GetMeterInfo();

            Assert.Equal(new byte[] { 0x51, 0x24, 0x00, 0x00, 0x00, 0x00, 0xA3, 0x18 }, connection.Sent[0]);
            // The data bytes 0x61 and 0x32, taken low byte first, give 0x3261, which comes out as
            // the text "3261".
            Assert.Equal("3261", info.ProjectNo);
            Assert.Equal("A", info.Type);
            Assert.Equal(5, info.Resolution);
            // Nothing is queued for this second call, which gives null rather than throwing.
            Assert.Null(connection.GetMeterInfo());
        }

        [Fact]
        public void HidConnectWayFindsNoMeterWhereNoneIsPluggedIn() {
            AbstractConnection.HIDConnectWay way = new ScriptedConnection().HIDDeviceConnectWay(
                out List<AbstractConnection.DeviceInfo> devices, out ushort vid, out ushort pid);

            Assert.Empty(devices);
            Assert.Equal(0, vid);
            Assert.Equal(0, pid);
            Assert.Equal(AbstractConnection.HIDConnectWay.NoDefine, way);
        }
    }
}
