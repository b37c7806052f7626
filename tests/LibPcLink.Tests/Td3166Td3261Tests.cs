/*
 * Tests the Td3166 and Td3261 drivers, whose frames carry a checksum. The tests cover record reads
 * by index and user, the 4-byte system flags and the 0x70 unlock. They also cover 16-byte block
 * and EEPROM writes with read-back, and the 128-byte pages that hold gateway, profile and URL
 * settings. The helpers build reply bodies in these commands' layouts. c.Echo is handed the frame
 * a write sent, and the matching getter is expected to return the written value.
 */
using System;
using System.Linq;
using TeldaLor.PcLink.Exceptions;
using TeldaLor.PcLink.Meter;
using TeldaLor.PcLink.Meter.CmdHandler.Bloodpressure;
using TeldaLor.PcLink.Meter.Record;
using Xunit;

namespace LibPcLink.Tests {
    public class Td3166Td3261Tests {
        private const string Key = "000102030405060708090A0B0C0D0E0F";

        /// <summary>The body of a 16-byte block reply: command, address, data.</summary>
        private static byte[] Block(byte cmd, byte lo = 0, byte hi = 0, string text = "") {
            // Bytes 1 and 2 are the block address, low byte first, in the same place as bytes 2
            // and 3 of a request frame.
            return new byte[] { cmd, lo, hi }.Concat(MeterCmdUtil.ConvertStringToByte(text, 16)).ToArray();
        }

        /// <summary>The body of an EEPROM block reply, its bytes 2-3 the 16-bit sum of the eight words.</summary>
        private static byte[] Eeprom(string text, int sumError = 0) {
            byte[] data = MeterCmdUtil.ConvertStringToByte(text, 16);
            int sum = sumError;
            for (int i = 0; i < 16; i += 2) {
                // Words are summed low byte first. With sumError 0 the stored sum matches; any
                // other value gives a reply whose sum the driver rejects.
                sum += data[i] + data[i + 1] * 256;
            }
            return new byte[] { 0x82, (byte)sum, (byte)(sum >> 8) }.Concat(data).ToArray();
        }

        /// <summary>The body of a 128-byte page reply.</summary>
        private static byte[] Page(byte cmd, byte page, byte[] data = null) {
            // Page data defaults to 128 zeros, and byte 2 is always 0.
            return new byte[] { cmd, page, 0 }.Concat(data ?? new byte[128]).ToArray();
        }

        [Fact]
        public void Td3166ReadsRecordsFlagsAndCountAndUnlocks() {
            ScriptedConnection c = new ScriptedConnection();
            Td3166 meter = new Td3166(c);

            c.Record(true, ScriptedConnection.Pressure);
            BloodPressure record = (BloodPressure)meter.GetRecord(300, MeterUserNo.User2);
            // 300 = 0x012C, sent low byte first in bytes 2 and 3.
            Assert.Equal(new byte[] { 0x51, 0x25, 0x2C, 0x01, 0x00, 0x00, 0xA3 }, c.Sent[0].Take(7));
            Assert.Equal(ScriptedConnection.Taken, record.MeasureDateTime);
            Assert.Equal(72, record.Pulse);

            c.Answer(0x21, 0x4D, 0x5A, 0x18, 0x00);
            Td3166_SysConfig f = meter.ReadSystemFlag2();
            Assert.Equal(new[] { 1, 0, 3, 0, 1, 0, 0, 1, 0, 1, 5, 0, 1, 1 }, new[] { f.AbnormalIndicator, f.HRV, f.IOT, f.Language,
                f.AutoSend, f.VoiceChip, f.CycleMode, f.WaveformReadout, f.DateFormat, f.TimeFormat, f.Voice, f.DualLanguage, f.IoTShow, f.cuff });
            c.Answer(0x31, 1, 2, 3, 4).Answer(0x21, 1, 2, 3, 4);
            Assert.True(meter.SetSystemFlag(new byte[] { 1, 2, 3, 4 }));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, meter.ReadSystemFlag());
            // Nothing is queued for this second write, which the driver reports as false rather
            // than throwing.
            Assert.False(meter.SetSystemFlag(new byte[] { 1, 2, 3, 4 }));

            c.Answer(0x2B, 0x2C, 0x01, 0, 0).Answer(0x70, 0x34, 0x12, 0x78, 0x56);
            Assert.Equal(300, meter.GetRecordCount());
            meter.UnLock();
            Assert.Equal(new byte[] { 0x51, 0x70, 0x34, 0x12, 0x78, 0x56, 0xA3 }, c.Sent.Last().Take(7));
        }

        [Fact]
        public void Td3166WritesAreAcceptedAndReadBack() {
            ScriptedConnection c = new ScriptedConnection();
            Td3166 meter = new Td3166(c);

            c.Answer(Block(0x81)).Answer(Block(0x81));
            // The 24-character APN needs two 16-byte block writes, hence the two 0x81 replies.
            Assert.True(meter.SetAPN("internet.telecom.example"));
            c.Echo(0x80, c.Sent[0]).Echo(0x80, c.Sent[1]);
            Assert.Equal("internet.telecom.example", meter.GetAPN());
            c.Answer(Block(0x81));
            Assert.True(meter.SetPINCode("1234"));
            c.Echo(0x80, c.Sent.Last());
            Assert.Equal("1234", meter.GetPINCode());
            c.Answer(Block(0x81));
            // Only one reply is queued, so the 32-digit key goes out in a single block write.
            meter.SetAESKey(Key);
            c.Echo(0x80, c.Sent.Last());
            Assert.Equal(Key, meter.GetAesKey());
            c.Answer(Block(0x81));
            Assert.True(meter.CalcPage2Chksum());

            c.Answer(Block(0x83)).Answer(Eeprom("eeprom contents")).Answer(Eeprom("eeprom contents", 1));
            Assert.True(meter.writeEEPROM(0x10, 0x02, MeterCmdUtil.ConvertStringToByte("eeprom contents", 16)));
            Assert.Equal("eeprom contents", MeterCmdUtil.getString(meter.ReadEEPROM(0x10, 0x02), 4, 20));
            // The third reply's sum is one too high, so the same read now throws
            // CheckSumException.
            Assert.Throws<CheckSumException>(() => meter.ReadEEPROM(0x10, 0x02));

            byte[] page = Enumerable.Repeat((byte)0x41, 128).ToArray();
            c.Answer(Page(0x16, 1, page)).Answer(Page(0x17, 1));
            meter.SetGateWayTypeID("GW01", "ID-0001");
            byte[] written = c.Sent.Last();
            // Page 1 is read first and written back. After the 4-byte frame header, data bytes 24
            // to 127 still hold the 0x41 filler. Only the first 24 bytes change: 8 for the gateway
            // type and 16 for its ID, as the space-padded read-back shows.
            Assert.Equal(page.Skip(24).Take(104), written.Skip(28).Take(104));
            c.Echo(0x16, written);
            Td3261_GPRSConfig gateway = meter.GetGateWayTypeID();
            Assert.Equal("GW01    ", gateway.GateWayType);
            Assert.Equal("ID-0001         ", gateway.GateWayID);

            c.Answer(Page(0x17, 2));
            meter.SetURL(URLEnum.URL1, "https://meter.example/upload");
            c.Echo(0x16, c.Sent.Last());
            Assert.Equal("https://meter.example/upload", meter.GetURL(URLEnum.URL1));
            // The URL write needs no page read first. The last two frames are the write and the
            // read of page 2.
            Assert.Equal(new byte[] { 0x17, 2, 0x16, 2 }, c.Sent.Skip(c.Sent.Count - 2).SelectMany(f => f.Skip(1).Take(2)));
        }

        [Fact]
        public void Td3166RunsTheInheritedBaseProtocol() {
            ScriptedConnection c = new ScriptedConnection();
            Td3166 meter = new Td3166(c, 0, 0, 100, 1);

            c.Answer(0x24, 0x66, 0x31, 1, 1).Answer(0x2B, 0x05, 0x01, 0, 0);
            Assert.Equal(MeterType.Td3166, meter.GetMeterType());
            // 0x05, 0x01, low byte first, give 0x0105 = 261. This request carries user 2 in byte
            // 5.
            Assert.Equal(261, meter.GetRecordAmount(MeterUserNo.User2));
            c.Answer(0x23, 0x8E, 0x35, 30, 10).Answer(0x33, 0, 0, 0, 0).Answer(0x52, 0, 0, 0, 0);
            Assert.Equal(ScriptedConnection.Taken, meter.GetDateTime());
            meter.SetDateTime(ScriptedConnection.Taken);
            meter.ClearAllRecords(MeterUserNo.User1);

            Assert.Equal(new byte[] { 0x51, 0x2B, 0, 0, 0, 2, 0xA3 }, c.Sent[1].Take(7));
            Assert.Equal(new byte[] { 0x51, 0x33, 0x8E, 0x35, 30, 10, 0xA3 }, c.Sent[3].Take(7));
            // The clear request carries user 1 in byte 5. The clock write repeats the four bytes
            // that were read.
            Assert.Equal(new byte[] { 0x51, 0x52, 0, 0, 0, 1, 0xA3 }, c.Sent[4].Take(7));
        }

        [Fact]
        public void Td3261ReadsBothRecordKindsFlagsSimAndEeprom() {
            ScriptedConnection c = new ScriptedConnection();
            Td3261 meter = new Td3261(c);

            c.Record(true, ScriptedConnection.Glucose).Record(true, ScriptedConnection.Pressure);
            BloodGlucose glucose = (BloodGlucose)meter.GetRecord(0, MeterUserNo.User1);
            BloodPressure pressure = (BloodPressure)meter.GetRecord(1, MeterUserNo.User1);
            // Each record takes two requests, 0x25 then 0x26, so Sent[3] is the second request for
            // index 1, which sits in byte 2.
            Assert.Equal(new byte[] { 0x51, 0x26, 1, 0, 0, 1, 0xA3 }, c.Sent[3].Take(7));
            Assert.Equal(110, glucose.Glucose);
            Assert.Equal(80, pressure.Diastolic);

            c.Answer(0x31, 9, 8, 7, 6).Answer(0x21, 9, 8, 7, 6).Answer(0x70, 0x34, 0x12, 0x78, 0x56);
            Assert.True(meter.setSystemFlag(new byte[] { 9, 8, 7, 6 }));
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, meter.readSystemFlag());
            meter.UnLock();

            c.Answer(Block(0x83));
            Assert.True(meter.setSIMInfo(SIM1Enum.PhoneNumber, "0912345678"));
            // The phone number and ICCID come from EEPROM blocks 0x0300 and 0x0200, and the IMEI
            // from the 16-byte block 0x0108, as the last assert shows.
            c.Echo(0x82, c.Sent.Last()).Answer(Eeprom("8988600000000000")).Answer(Block(0x80, 0x08, 0x01, "35693803564380"));
            Assert.Equal("0912345678", meter.readSIMInfo(SIM1Enum.PhoneNumber));
            Assert.Equal("8988600000000000", meter.readSIMInfo(SIM2Enum.ICCID));
            Assert.Equal("35693803564380", meter.readSIMInfo(SIM3Enum.IMEI));
            Assert.Equal(new byte[] { 0x82, 0, 3, 0x82, 0, 2, 0x80, 0x08, 1 }, c.Sent.Skip(c.Sent.Count - 3).SelectMany(f => f.Skip(1).Take(3)));

            c.Answer(Eeprom("8988600000000000", 0x100));
            // An error of 0x100 leaves the low sum byte right and only the high byte wrong, and
            // that is still rejected.
            Assert.Throws<CheckSumException>(() => meter.readEEPROM(0x00, 0x02));
        }

        [Fact]
        public void Td3261WritesTelemetrySettingsAndReadsThemBack() {
            ScriptedConnection c = new ScriptedConnection();
            Td3261 meter = new Td3261(c);

            // The APN spans two blocks, 0x0105 with the first 16 characters and 0x0106 with the
            // rest, joined on read.
            c.Answer(Block(0x80, 5, 1, "internet.telecom")).Answer(Block(0x80, 6, 1, ".example"));
            Assert.Equal("internet.telecom.example", meter.readAPN());

            c.Answer(Block(0x81));
            meter.setAESKey(Key);
            c.Echo(0x80, c.Sent.Last());
            Assert.Equal(Key, meter.readAesKey());
            // Both the key write and its read-back address the block 0x4736.
            Assert.All(c.Sent.Skip(c.Sent.Count - 2), frame => Assert.Equal(new byte[] { 0x36, 0x47 }, frame.Skip(2).Take(2)));

            byte[] page = new byte[128];
            MeterCmdUtil.ConvertStringToByte("0000").CopyTo(page, 8);
            // The profile leaves PIN2Code unset, so the "0000" at page offset 8 must survive the
            // read-and-write of page 1.
            c.Answer(Page(0x16, 1, page)).Answer(Page(0x17, 1));
            Td3261_GPRSConfig profile = new Td3261_GPRSConfig {
                GateWayType = "GW01", GateWayID = "ID-0001", DeviceType = "BP", PINCode = "1234", DeviceID = "D-42", APN = "internet"
            };
            Assert.True(meter.setTeleProfile(profile));
            c.Echo(0x16, c.Sent.Last());
            Td3261_GPRSConfig back = meter.readTeleProfile();
            Assert.Equal(new[] { "GW01", "0000", "ID-0001", "BP", "1234", "D-42", "internet" },
                new[] { back.GateWayType, back.PIN2Code, back.GateWayID, back.DeviceType, back.PINCode, back.DeviceID, back.APN });

            c.Answer(Page(0x17, 3));
            // 22 characters of prefix plus 106 make 128, which fills a whole page.
            string url = "https://meter.example/" + new string('u', 106);
            meter.setURL(URLEnum.URL2, url);
            c.Echo(0x16, c.Sent.Last());
            Assert.Equal(url, meter.readURL(URLEnum.URL2));
            // URL2 is kept in page 3.
            Assert.Equal(3, c.Sent.Last()[2]);
        }
    }
}
