namespace TeldaLor.PcLink.Meter.Record {
    /// <summary>
    /// 血壓紀錄: the four data bytes of 0x25, then the four of 0x26. Bytes 0-3 hold the date and
    /// time (bit 7 of byte 2 set), byte 4 the systolic, byte 6 the diastolic and byte 7 the pulse.
    /// </summary>
    public class BloodPressure : AbstractRecord {
        private int systolic;
        private int diastolic;
        private int pulse;

        public BloodPressure(byte[] recordBytes) {
            recordRawBytes = recordBytes;
            measureDateTime = DecodeDateTime(recordBytes, 0);
            systolic = recordBytes[4];
            diastolic = recordBytes[6];
            pulse = recordBytes[7];
        }

        /// <summary>
        /// 收縮壓
        /// </summary>
        public int Systolic {
            get { return systolic; }
        }

        /// <summary>
        /// 舒張壓
        /// </summary>
        public int Diastolic {
            get { return diastolic; }
        }

        /// <summary>
        /// 脈搏
        /// </summary>
        public int Pulse {
            get { return pulse; }
        }

        public override string ToString() {
            return "MeasureTime:" + this.MeasureDateTime + ",Systolic:" + this.Systolic + ",Diastolic:" + this.Diastolic
                + ",Pulse:" + this.Pulse + ",RawData:" + MeterCmdUtil.ConvertToHexString(recordRawBytes);
        }
    }
}
