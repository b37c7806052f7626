using System;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Meter.Record;

namespace TeldaLor.PcLink.Meter {
    /// <summary>
    /// The base protocol of the meters: checksummed 7-byte frames 0x51, cmd, d0..d3, 0xA3 whose
    /// 8-byte replies carry their data in bytes 2..5. Drivers override what their meter does otherwise.
    /// </summary>
    public abstract class AbstractMeter {
        /// <summary>The connection every command of this meter goes through.</summary>
        protected AbstractConnection connection;

        /// <summary>Uses the connection with the settings it has.</summary>
        protected AbstractMeter(AbstractConnection connection) {
            this.connection = connection;
        }

        /// <summary>Uses the connection and sets its transfer timing and retry count.</summary>
        protected AbstractMeter(AbstractConnection connection, int txOneByteDelayInMs, int txCommandDelayInMs, int rxTimeoutInMS, int retryTimes) {
            this.connection = connection;
            connection.TxOneByteDelayInMs = txOneByteDelayInMs;
            connection.TxCommandDelayInMs = txCommandDelayInMs;
            connection.RxTimeoutInMs = rxTimeoutInMS;
            connection.RetryTimes = retryTimes;
        }

        /// <summary>取記憶體資料: the 16-bit word at the address, low byte first</summary>
        public virtual byte[] GetMemoryData(byte lowByteAddress, byte highByteAddress) {
            byte[] rxData = connection.SendAndReceive(new byte[] { 0x51, 0x22, lowByteAddress, highByteAddress, 0x00, 0x00, 0xA3 }, 8);
            return new byte[] { rxData[4], rxData[5] };
        }

        /// <summary>取得儀器資訊</summary>
        public virtual MeterInfo GetMeterInfo() {
            return connection.GetMeterInfo();
        }

        /// <summary>取得儀器型號: "Td" plus the project number of GetMeterInfo</summary>
        public virtual MeterType GetMeterType() {
            return (MeterType)Enum.Parse(typeof(MeterType), "Td" + GetMeterInfo().ProjectNo);
        }

        /// <summary>取得韌體資訊: the date packed as the clock, then the major and minor revision</summary>
        public virtual FirmwareInfo GetFirmwareInfo() {
            byte[] buffer = connection.SendAndReceive(new byte[] { 0x51, 0x29, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 8);
            int day = buffer[2] & 0x1F;
            int month = (buffer[2] >> 5) + ((buffer[3] & 0x01) << 3);
            int year = (buffer[3] >> 1) + 2000;
            return new FirmwareInfo(string.Format("{0:D4}", year), string.Format("{0:D2}", month), string.Format("{0:D2}", day), buffer[4], buffer[5]);
        }

        /// <summary>取得量測筆數: reply byte 2 is the low byte, byte 3 the high byte</summary>
        public virtual int GetRecordAmount(MeterUserNo userNo) {
            byte[] rxData = connection.SendAndReceive(new byte[] { 0x51, 0x2B, 0x00, 0x00, 0x00, (byte)userNo, 0xA3 }, 8);
            return (rxData[3] << 8) + rxData[2];
        }

        /// <summary>讀取指定量測筆數的資料</summary>
        public abstract AbstractRecord GetRecord(int recIndex, MeterUserNo userNo);

        /// <summary>讀取儀器日期時間</summary>
        public virtual DateTime GetDateTime() {
            byte[] response = connection.SendAndReceive(new byte[] { 0x51, 0x23, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 8);
            return AbstractRecord.DecodeDateTime(response, 2);
        }

        /// <summary>同步.NET日期時間到儀器, packed as GetDateTime reads it</summary>
        public virtual void SetDateTime(DateTime dateTime) {
            byte[] data = new byte[] { 0x51, 0x33, 0x00, 0x00, 0x00, 0x00, 0xA3 };
            data[2] = (byte)(((dateTime.Month & 0x07) << 5) + dateTime.Day);
            data[3] = (byte)(((dateTime.Year - 2000) << 1) + (dateTime.Month >> 3));
            data[4] = (byte)dateTime.Minute;
            data[5] = (byte)dateTime.Hour;
            connection.SendAndReceive(data, 8);
        }

        /// <summary>刪除指定使用者的所有量測記錄</summary>
        public virtual void ClearAllRecords(MeterUserNo userNo) {
            connection.SendAndReceive(new byte[] { 0x51, 0x52, 0x00, 0x00, 0x00, (byte)userNo, 0xA3 }, 8);
        }
    }
}
