using System;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Meter.Record;

namespace TeldaLor.PcLink.Meter {
    /// <summary>
    /// Reads blood pressure records from a ring buffer in meter memory, two bytes per read,
    /// tracking the newest and oldest slot indexes read by GetRecordAmount.
    /// </summary>
    public class Td3018_527 : AbstractMeter
    {
        private const int MemoryBase = 0x0400;
        private const int MemoryOffset = 8;
        /// <summary>
        /// The ring holds MaxRecord slots; the wrap-around arithmetic in GetRecord uses this count,
        /// so change both together.
        /// </summary>
        private const int MaxRecord = 350 + 1;
        private int NewestIdx = 0; //最新一筆
        private int OldestIdx = 0; //最舊一筆
        private int TotalIdx = 0;  //有效量測數

        /// <summary>
        /// Td3018_527
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="txOneByteDelayInMs"></param>
        /// <param name="txCommandDelayInMs"></param>
        /// <param name="rxTimeoutInMS"></param>
        /// <param name="retryTimes"></param>
        public Td3018_527(AbstractConnection connection, int txOneByteDelayInMs, int txCommandDelayInMs, int rxTimeoutInMS, int retryTimes)
            : base(connection, txOneByteDelayInMs, txCommandDelayInMs, rxTimeoutInMS, retryTimes) {
        }//Td3018 End
	
        /// <summary>
        /// 取記憶體資料
        /// </summary>
        /// <param name="lowByteAddress">低位址</param>
        /// <param name="highByteAddress">高位址</param>
        /// <returns></returns>
        public override byte[] GetMemoryData(Byte lowByteAddress, Byte highByteAddress) {
            {
                // Reads one 16-bit word from meter memory; the reply carries the low byte at index
                // 4 and the high byte at index 5, returned low byte first.
                byte[] rxData;
                byte[] txData = new byte[] { 0x51, 0x22, 0x00, 0x00, 0x00, 0x00, 0xA3 };
                byte[] retData = new byte[2];

                txData[2] = lowByteAddress;
                txData[3] = highByteAddress;
                rxData = connection.SendAndReceiveNoChecksum(txData, 7, 2);
                retData[0] = rxData[4];
                retData[1] = rxData[5];
                return retData;
            }
        }//GetMemoryData End

        //取得儀器型號
        /// <summary>
        /// 取得儀器型號
        /// </summary>
        /// <returns>MeterType</returns>
        public override MeterType GetMeterType() {
            // The model number is a little-endian word at address 2, padded to four digits; for
            // example bytes 0x0A,0x0C give 3082 and parse as "Td3082". Enum.Parse throws when no
            // MeterType member has that name.
            byte[] rxData = GetMemoryData(2, 0);
            String s = String.Format("{0:d4}", (rxData[1] * 256 + rxData[0]));
            return (MeterType)Enum.Parse(typeof(MeterType), ("Td" + s));
        }//GetMeterType() End

		/// <summary>
        /// 取得量測筆數
		/// </summary>
		/// <param name="userNo">MeterUserNo</param>
		/// <returns>量測筆數</returns>
        public override int GetRecordAmount(MeterUserNo userNo) {
            return GetRecordAmount();
        }//GetRecordAmount End

		/// <summary>
        /// 取得量測筆數
		/// </summary>
		/// <returns>int 量測筆數</returns>
        public int GetRecordAmount() {
            // Must run before GetRecord, which relies on NewestIdx and OldestIdx set here. The
            // count sits at 58, newest index at 60 and oldest index at 62.
            byte[] rxData = GetMemoryData(58, 0);
            int readTotalRecords = ((rxData[1] << 8) + rxData[0]);
            rxData = GetMemoryData(60, 0);
            NewestIdx = ((rxData[1] << 8) + rxData[0]);
            // 0xFFFF is the value ClearAllRecords writes to these words, so it is treated as index
            // 0.
            if (NewestIdx == 65535) NewestIdx = 0;
            rxData = GetMemoryData(62, 0);
            OldestIdx = ((rxData[1] << 8) + rxData[0]);
            if (OldestIdx == 65535) OldestIdx = 0;
		
            TotalIdx = readTotalRecords;
            return readTotalRecords;
        }//GetRecordAmount End

		/// <summary>
        /// 讀取指定量測筆數的資料
		/// </summary>
		/// <param name="recIndex">紀錄索引</param><param name="userNo">MeterUserNo</param>
		/// <returns>AbstractRecord 回傳指定量測筆數的資料</returns>
        public override AbstractRecord GetRecord(int recIndex, MeterUserNo userNo) {
            return GetRecord(recIndex);
        }//GetRecord End

		/// <summary>
        /// 讀取指定量測筆數的資料
		/// </summary>
		/// <param name="recIndex">紀錄索引</param>
		/// <returns>AbstractRecord 回傳指定量測筆數的資料</returns>
        public AbstractRecord GetRecord(int recIndex) {
            Byte addrLo = 0;
            Byte addrHi = 0;
            int baseAddr = 0;
            byte[] retByte = new byte[8];

            // With OldestIdx zero the ring has not wrapped, so records run back from NewestIdx.
            // For example NewestIdx 5 and recIndex 2 give 0x0400 + 3*8 = 0x0418.
            if (OldestIdx == 0) { // 0 ~ NewestIdx
                baseAddr = MemoryBase + (NewestIdx - recIndex) * MemoryOffset;

            }
            else if (OldestIdx > 0) {
                if (recIndex <= NewestIdx) {   // NewestIdx ~ 0
                    baseAddr = MemoryBase + (NewestIdx - recIndex) * MemoryOffset;
                }
                else {                             // OldestIdx ~ MaxRecord
                    // Past NewestIdx the index wraps to the top of the ring. For example OldestIdx
                    // 6, NewestIdx 5, recIndex 7 gives 0x0400 + (351+5-7)*8 = 0x0EE8.
                    baseAddr = MemoryBase + ((MaxRecord + NewestIdx - recIndex) * MemoryOffset);
                }
            }//if End
		
            // Each record is 8 bytes, read as four consecutive 2-byte words.
            for (int i = 0; i < 4; i++) {
                    addrLo = Convert.ToByte((baseAddr + i * 2) & 0xFF);
                    addrHi = Convert.ToByte((baseAddr + i * 2) >> 8);
                    byte[] rxData = GetMemoryData(addrLo, addrHi);
                    retByte[i * 2] = rxData[0];
                    retByte[i * 2 + 1] = rxData[1];
            }
            return new BloodPressure(retByte);
        }//GetRecord End
		
		/// <summary>
        /// 刪除所有量測記錄
		/// </summary>
        public void ClearAllRecords() {
            ClearAllRecords(MeterUserNo.CurrentUser);
        }//ClearAllRecords End

		/// <summary>
        /// 刪除指定使用者的所有量測記錄
		/// </summary>
		/// <param name="userNo">MeterUserNo</param>
        public override void ClearAllRecords(MeterUserNo userNo) {
            // Writes 0xFFFF to the oldest and newest index words and 0 to the record count, in
            // that order, which marks memory as empty for GetRecordAmount.
            byte[] txData1 = new byte[] { 0x51, 0x32, 0x3E, 0x00, 0xFF, 0xFF, 0xA3 };
            byte[] txData2 = new byte[] { 0x51, 0x32, 0x3C, 0x00, 0xFF, 0xFF, 0xA3 };
            byte[] txData3 = new byte[] { 0x51, 0x32, 0x3A, 0x00, 0x00, 0x00, 0xA3 };
            byte[] rxData1 = connection.SendAndReceiveNoChecksum(txData1, 7, 1);
            byte[] rxData2 = connection.SendAndReceiveNoChecksum(txData2, 7, 1);
            byte[] rxData3 = connection.SendAndReceiveNoChecksum(txData3, 7, 1);
        }//ClearAllRecords End

		/// <summary>
        /// 讀取儀器日期時間
		/// </summary>
		/// <returns>DateTime 儀器日期時間</returns>
		[Obsolete("not support this method", true)]
        public override DateTime GetDateTime() {
            throw new NotSupportedException();
        }//GetDateTime End

		/// <summary>
        /// 同步.NET日期時間到儀器
		/// </summary>
		/// <param name="dateTime">設定日期時間</param>
		[Obsolete("not support this method", true)]
        public override void SetDateTime(DateTime dateTime) {
            throw new NotSupportedException();
        }//SetDateTime End

    }//Class End
}//namespace End
