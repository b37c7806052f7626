/*
 * Tests the memory-based drivers Td3018_527 and Td3213 against ScriptedConnection, pinning the
 * exact addresses they read and write. The Td3213 model that answers the probe with 0x37, 0x04
 * reads records by index with 0x25 and its clock with 0x23. The model that answers 0x13, 0x32
 * after two silent tries reads the firmware revision and then pulls records out of memory. Each
 * driver call probes the model first, so every script queues that reply ahead of the command's
 * own.
 */
using System;
using System.Linq;
using TeldaLor.PcLink.Meter;
using TeldaLor.PcLink.Meter.Record;
using Xunit;

namespace LibPcLink.Tests {
    public class Td3018Td3213Tests {
        private static readonly byte[] P = ScriptedConnection.Pressure;
        private static readonly byte[] G = ScriptedConnection.Glucose;

        /// <summary>
        /// Bytes 2 and 3 of a 0x22 or 0x32 frame hold the address, low byte first. This lists the
        /// addresses of every frame sent from index from on.
        /// </summary>
        private static byte[] Addresses(ScriptedConnection c, int from) {
            return c.Sent.Skip(from).SelectMany(f => new[] { f[2], f[3] }).ToArray();
        }

        [Fact]
        public void Td3018ReadsTypeAmountAndRecordsFromMemoryAndClears() {
            ScriptedConnection c = new ScriptedConnection();
            Td3018_527 meter = new Td3018_527(c, 0, 0, 100, 2);

            c.Words(false, 0xCA, 0x0B);
            Assert.Equal(MeterType.Td3018, meter.GetMeterType());
            c.Words(false, 2, 0, 1, 0, 0xFF, 0xFF);
            Assert.Equal(2, meter.GetRecordAmount(MeterUserNo.CurrentUser));
            c.Words(false, P);
            BloodPressure record = (BloodPressure)meter.GetRecord(0, MeterUserNo.CurrentUser);

            Assert.Equal(new byte[] { 0x51, 0x22, 0x02, 0x00, 0x00, 0x00, 0xA3 }, c.Sent[0]);
            // The amount comes from the words at 0x3A, 0x3C and 0x3E. Record 0 is then read as
            // four words, 0x0408 to 0x040E.
            Assert.Equal(new byte[] { 58, 0, 60, 0, 62, 0, 0x08, 0x04, 0x0A, 0x04, 0x0C, 0x04, 0x0E, 0x04 }, Addresses(c, 1));
            Assert.Equal(ScriptedConnection.Taken, record.MeasureDateTime);
            Assert.Equal(new[] { 120, 80, 72 }, new[] { record.Systolic, record.Diastolic, record.Pulse });

            c.Words(false, 3, 0, 1, 0, 2, 0);
            meter.GetRecordAmount();
            int read = c.Sent.Count;
            c.Words(false, P);
            // With pointer words 3, 1 and 2, record 2 lies at 0x0EF0 to 0x0EF6.
            meter.GetRecord(2);
            Assert.Equal(new byte[] { 0xF0, 0x0E, 0xF2, 0x0E, 0xF4, 0x0E, 0xF6, 0x0E }, Addresses(c, read));

            c.Sent.Clear();
            c.AnswerNoChecksum(0x32, 0, 0, 0, 0).AnswerNoChecksum(0x32, 0, 0, 0, 0).AnswerNoChecksum(0x32, 0, 0, 0, 0);
            meter.ClearAllRecords();
            Assert.Equal(new byte[] { 0x51, 0x32, 0x3E, 0x00, 0xFF, 0xFF, 0xA3 }, c.Sent[0]);
            // The first write sets 0x3E to 0xFFFF and the third sets 0x3A to 0, each as a 7-byte
            // frame without checksum.
            Assert.Equal(new byte[] { 0x51, 0x32, 0x3A, 0x00, 0x00, 0x00, 0xA3 }, c.Sent[2]);
        }

        [Fact]
        public void Td3213TiModelReadsInfoRecordsAndClockWithoutChecksum() {
            ScriptedConnection c = new ScriptedConnection();
            Td3213 meter = new Td3213(c, 0, 0, 100, 2);

            c.Words(false, 0x37, 0x04).Answer(0x24, 0x13, 0x32, 1, 1);
            Assert.Equal("Td3213", meter.GetMeterInfo().ProjectNo);
            c.Words(false, 0x37, 0x04).AnswerNoChecksum(0x2B, 0x2C, 0x01, 0, 0);
            // The reply bytes 0x2C, 0x01, low byte first, give 0x012C = 300.
            Assert.Equal(300, meter.GetRecordAmount());
            c.Words(false, 0x37, 0x04).Record(false, G);
            BloodGlucose record = (BloodGlucose)meter.GetRecord(299);

            // With one probe ahead of each command, the sixth frame is the 0x25 request for index
            // 299 = 0x012B, low byte first.
            Assert.Equal(new byte[] { 0x51, 0x25, 0x2B, 0x01, 0x00, 0x00, 0xA3 }, c.Sent[5]);
            Assert.Equal(ScriptedConnection.Taken, record.MeasureDateTime);
            Assert.Equal(110, record.Glucose);

            c.Words(false, 0x37, 0x04).AnswerNoChecksum(0x23, 0x8E, 0x35, 30, 10);
            Assert.Equal(ScriptedConnection.Taken, meter.GetDateTime());
            c.Words(false, 0x37, 0x04).AnswerNoChecksum(0x33, 0, 0, 0, 0);
            meter.SetDateTime(ScriptedConnection.Taken);
            // The clock is set with the same four bytes that the 0x23 read decoded to Taken.
            Assert.Equal(new byte[] { 0x51, 0x33, 0x8E, 0x35, 30, 10, 0xA3 }, c.Sent.Last());
        }

        [Fact]
        public void Td3213ChecksumModelWithPointerFirmwareReadsRecordsFromMemory() {
            ScriptedConnection c = new ScriptedConnection();
            Td3213 meter = new Td3213(c, 0, 0, 100, 2);
            Action checksumModel = () => c.Silence().Silence().Words(true, 0x13, 0x32);
            Action firmwareRev20 = () => { checksumModel(); c.Answer(0x29, 0x83, 0x21, 20, 1); };

            firmwareRev20();
            FirmwareInfo firmware = meter.GetFirmwareInfo();
            Assert.Equal(new[] { "2016", "12", "03" }, new[] { firmware.Year, firmware.Month, firmware.Day });
            Assert.Equal(20, firmware.FirmwareRev);

            checksumModel();
            // GetRecordAmount on this model probes twice and reads the firmware before the pointer
            // words, so the script queues replies in that order.
            firmwareRev20();
            c.Words(true, 1, 0, 0, 0, 0xFF, 0xFF);
            Assert.Equal(1, meter.GetRecordAmount());
            int read = c.Sent.Count;
            checksumModel();
            firmwareRev20();
            c.Words(true, P);
            BloodPressure record = (BloodPressure)meter.GetRecord(0);

            // Stepping back three frames lands on the pointer words, which for this firmware lie
            // at 0x94, 0x96 and 0x98.
            Assert.Equal(new byte[] { 0x94, 0, 0x96, 0, 0x98, 0 }, Addresses(c, read - 3).Take(6).ToArray());
            Assert.Equal(new byte[] { 0x00, 0x05, 0x02, 0x05, 0x04, 0x05, 0x06, 0x05 }, Addresses(c, c.Sent.Count - 4));
            Assert.Equal(8, c.Sent.Last().Length);
            Assert.Equal(120, record.Systolic);

            checksumModel();
            firmwareRev20();
            c.Words(true, 3, 0, 1, 0, 2, 0);
            meter.GetRecordAmount();
            checksumModel();
            firmwareRev20();
            c.Words(true, P);
            meter.GetRecord(2);
            // The same pointer words 3, 1, 2 place record 2 at 0x0FF0, which is 0x100 above where
            // Td3018_527 read it.
            Assert.Equal(new byte[] { 0xF0, 0x0F, 0xF2, 0x0F, 0xF4, 0x0F, 0xF6, 0x0F }, Addresses(c, c.Sent.Count - 4));
        }

        [Fact]
        public void Td3213ClearWithoutChecksumResetsThePointerWordsItReads() {
            ScriptedConnection c = new ScriptedConnection();
            Td3213 meter = new Td3213(c, 0, 0, 100, 2);
            // The probe replies take the first two frames, so the 0x29 firmware request is
            // Sent[2].
            c.Words(false, 0x13, 0x32, 0x13, 0x32).AnswerNoChecksum(0x29, 0x83, 0x21, 20, 1);
            for (int i = 0; i < 3; i++) {
                c.AnswerNoChecksum(0x32, 0, 0, 0, 0);
            }

            meter.ClearAllRecords();

            Assert.Equal(new byte[] { 0x51, 0x29, 0x00, 0x00, 0x00, 0x00, 0xA3 }, c.Sent[2]);
            // The pointer words read in the test above are cleared from the top down: 0x98 and
            // 0x96 to 0xFFFF, then 0x94 to 0.
            Assert.Equal(new byte[] { 0x51, 0x32, 0x98, 0x00, 0xFF, 0xFF, 0xA3 }, c.Sent[3]);
            Assert.Equal(new byte[] { 0x51, 0x32, 0x96, 0x00, 0xFF, 0xFF, 0xA3 }, c.Sent[4]);
            Assert.Equal(new byte[] { 0x51, 0x32, 0x94, 0x00, 0x00, 0x00, 0xA3 }, c.Sent[5]);
        }
    }
}
