using System;
using log4net;

namespace TeldaLor.PcLink.Meter.Record {
    /// <summary>
    /// Decodes a 4-byte glucose record whose date packs only a two-bit year offset.
    /// </summary>
    public class Td4222BloodGlucose : AbstractRecord {
        private int glucose;
        private int codeNo;
        private BloodParameter1 _bloodPara1;
        private BloodParameter2 _bloodPara2;
        private int ambient;

        public Td4222BloodGlucose(byte[] rx22DataBytes) { //for 4222T
            int now = DateTime.Now.Year;
            // The base year is the latest year divisible by 4; the two-bit offset is added to it.
            int baseYear = now - now % 4;
            recordRawBytes = rx22DataBytes;
            int recordYear = ((rx22DataBytes[1] & 0xC0) / 0x40) + baseYear;
            // A year beyond the current one is stepped back by four. For example in 2024 offset 3
            // gives 2027, which becomes 2023.
            recordYear = recordYear > now ? recordYear - 4 : recordYear;
            int month = (rx22DataBytes[1] & 0x3C) >> 2;
            int day = (rx22DataBytes[1] & 3) * 8 + ((rx22DataBytes[0] & 0xE0) / 0x20);
            int hour = rx22DataBytes[0] & 0x1F;
            int minute = (rx22DataBytes[3] & 0xFC) / 0x04;
            // DateTime throws if the packed month, day, hour or minute is out of range.
            measureDateTime = new DateTime(recordYear, month, day, hour, minute, 0);
            // Glucose is 10 bits: the low two bits of byte 3 above all of byte 2, so 0..1023.
            glucose = (rx22DataBytes[3] & 0x03) * 256 + rx22DataBytes[2];
            codeNo = 0;
            ambient = 0;
            _bloodPara1 = BloodParameter1.Gen;
            _bloodPara2 = BloodParameter2.Glucose;
        }//Td4222BloodGlucose End
	
		/// <summary>
        /// 血糖量測值
		/// </summary>
        public int Glucose {
            get { return glucose; }
        }//Glucose End

        /// <summary>
        /// 血液檢體種類
        /// </summary>
        public BloodParameter1 BloodPara1 {
            get { return _bloodPara1; }
        }//BloodPara1 End

        /// <summary>
        /// 量測單位
        /// </summary>
        public BloodParameter2 BloodPara2 {
            get { return _bloodPara2; }
        }//BloodPara2 End

		/// <summary>
        /// 固定為0
		/// </summary>
        public int CodeNo {
            get { return codeNo; }
        }//CodeNo End

		/// <summary>
        /// 固定為0
		/// </summary>
        public int Ambient {
            get { return ambient; }
        }//Ambient End

        public override string ToString() {
            return "MeasureTime:" + this.MeasureDateTime + ",Glucose:" + this.Glucose + ",CodeNo:" + this.CodeNo
                + ",BloodPara1:" + _bloodPara1 + ",BloodPara2:" + _bloodPara2 + ",Ambient:" + this.Ambient + ",RawData:" + MeterCmdUtil.ConvertToHexString(recordRawBytes);
        }//ToString

        private static readonly ILog log = LogManager.GetLogger(typeof(BloodGlucose));
}//Class End
}//namespace End
