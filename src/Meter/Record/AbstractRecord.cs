using System;

namespace TeldaLor.PcLink.Meter.Record {
    /// <summary>One measurement read from a meter, with the raw bytes it was decoded from.</summary>
    public abstract class AbstractRecord {
        protected byte[] recordRawBytes;
        protected DateTime measureDateTime;

        /// <value>量測時間</value>
        public DateTime MeasureDateTime {
            get { return this.measureDateTime; }
        }

        /// <summary>
        /// Decodes four bytes packed as the 0x23 clock: day bits 0-4, month bits 5-8 and year
        /// bits 9-15 (+ 2000) of the first word, then the minute (bits 0-5) and the hour (bits 0-4).
        /// </summary>
        internal static DateTime DecodeDateTime(byte[] data, int offset) {
            int day = data[offset] & 0x1F;
            int month = (data[offset] >> 5) + ((data[offset + 1] & 0x01) << 3);
            int year = (data[offset + 1] >> 1) + 2000;
            int minute = data[offset + 2] & 0x3F;
            int hour = data[offset + 3] & 0x1F;
            return new DateTime(year, month, day, hour, minute, 0);
        }
    }
}
