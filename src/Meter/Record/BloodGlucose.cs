namespace TeldaLor.PcLink.Meter.Record {
    /// <summary>
    /// 血糖紀錄: the four data bytes of 0x25, then the four of 0x26. Bytes 0-3 hold the date and
    /// time, bytes 4-5 the glucose value, low byte first.
    /// </summary>
    public class BloodGlucose : AbstractRecord {
        private int glucose;

        public BloodGlucose(byte[] recordBytes) {
            recordRawBytes = recordBytes;
            measureDateTime = DecodeDateTime(recordBytes, 0);
            glucose = recordBytes[4] + 256 * recordBytes[5];
        }

        /// <summary>
        /// 血糖量測值
        /// </summary>
        public int Glucose {
            get { return glucose; }
        }

        public override string ToString() {
            return "MeasureTime:" + this.MeasureDateTime + ",Glucose:" + this.Glucose + ",RawData:" + MeterCmdUtil.ConvertToHexString(recordRawBytes);
        }
    }
}
