/*
 * Runs SerialPortConnection against a SerialPair. The tests cover connecting with the alive frame,
 * a checksummed exchange, a receive timeout and the port closing on disconnect. They also run the
 * listener thread both when the meter answers and when it never does.
 */
using System;
using System.Threading;
using TeldaLor.PcLink.Connection;
using Xunit;

namespace LibPcLink.Tests {
    public class SerialPortConnectionTests {
        private static SerialPortConnection Connect(SerialPair pair) {
            // No send delays, a 300 ms receive timeout and a single attempt keep the failing cases
            // short.
            return new SerialPortConnection(pair.PcPort) { TxOneByteDelayInMs = 0, TxCommandDelayInMs = 0, RxTimeoutInMs = 300, RetryTimes = 1 };
        }

        [Fact]
        public void ConnectsSendsReceivesAndTimesOutOnARealPort() {
            using (SerialPair pair = new SerialPair()) {
                SerialPortConnection connection = Connect(pair);

                // The meter end starts reading before ConnectMeter, so the request finds a reader.
                // Its result is the frame the library sent.
                var alive = pair.Answer(8, ScriptedConnection.Frame(true, 0x22, 0, 0, 0, 0));
                Assert.True(connection.ConnectMeter());
                // 0x51 + 0x22 + 0xA3 = 0x116, so the appended checksum byte is 0x16.
                Assert.Equal(new byte[] { 0x51, 0x22, 0, 0, 0, 0, 0xA3, 0x16 }, alive.Result);

                byte[] reply = ScriptedConnection.Frame(true, 0x24, 0x61, 0x32, 1, 5);
                var info = pair.Answer(8, reply);
                Assert.Equal(reply, connection.SendAndReceive(new byte[] { 0x51, 0x24, 0, 0, 0, 0, 0xA3 }, 8));
                Assert.Equal(0x24, info.Result[1]);

                // Nothing more is answered, so this receive runs out after RxTimeoutInMs.
                Assert.Throws<TimeoutException>(() => connection.Receive(8));
                connection.DisconnectMeter();
                // Once DisconnectMeter has run, Send is expected to throw as it does on a closed
                // port.
                Assert.Throws<InvalidOperationException>(() => connection.Send(new byte[] { 0x51 }));
            }
        }

        [Fact]
        public void ListenerCallsBackOnceTheMeterAnswersThenCloses() {
            using (SerialPair pair = new SerialPair()) {
                SerialPortConnection connection = Connect(pair);
                ManualResetEventSlim called = new ManualResetEventSlim();
                pair.Answer(8, ScriptedConnection.Frame(true, 0x22, 0, 0, 0, 0));

                // The callback must receive the very connection the listener was started on.
                connection.StartListenMeter(c => { Assert.Same(connection, c); called.Set(); });

                Assert.True(called.Wait(5000));
                connection.StopListenMeter();
                Assert.Throws<InvalidOperationException>(() => connection.Send(new byte[] { 0x51 }));
            }
        }

        [Fact]
        public void StopListenMeterEndsAListenerThatNeverConnects() {
            using (SerialPair pair = new SerialPair()) {
                SerialPortConnection connection = Connect(pair);
                bool called = false;

                connection.StartListenMeter(c => called = true);
                // No reply is ever queued, so the listener gets nothing for these 500 ms. Stopping
                // it must end it with no callback and leave the port closed.
                Thread.Sleep(500);
                connection.StopListenMeter();

                Assert.False(called);
                Assert.Throws<InvalidOperationException>(() => connection.Send(new byte[] { 0x51 }));
            }
        }
    }
}
