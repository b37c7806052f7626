/*
 * Checks that a Td4222BloodGlucose record decodes its two-bit year offset, time, glucose and
 * raw-data text, with the year resolved against the current clock year.
 */
using System;
using TeldaLor.PcLink.Meter.Record;
using Xunit;

namespace LibPcLink.Tests {
    public class Td4222BloodGlucoseTests {
        /// <summary>14 December 10:30, glucose 366, with the two-bit year offset given.</summary>
        private static Td4222BloodGlucose Record(int yearOffset) {
            return new Td4222BloodGlucose(new byte[] { 0xCA, (byte)(0x31 | yearOffset << 6), 0x6E, 0x79 });
        }

        [Fact]
        public void DecodesTheYearFromTheLatestYearDivisibleByFour() {
            int now = DateTime.Now.Year;

            Td4222BloodGlucose record = Record(now % 4);

            Assert.Equal(new DateTime(now, 12, 14, 10, 30, 0), record.MeasureDateTime);
            Assert.Equal(366, record.Glucose);
            Assert.EndsWith(",RawData:CA" + (0x31 | now % 4 << 6).ToString("X2") + "6E79", record.ToString());
            // An offset one past the current year's offset, wrapping from 3 to 0, must resolve
            // three years back; for example, with now % 4 equal to 1, offset 2 gives now minus 3.
            Assert.Equal(now - 3, Record((now % 4 + 1) % 4).MeasureDateTime.Year);
        }
    }
}
