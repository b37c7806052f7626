/*
 * Talks to a meter that can answer in two framings, one with a checksum byte and one without, and
 * reads its type, firmware, clock and stored records. Most public operations first probe the meter
 * by reading address 0 without a checksum. When that read throws, they repeat it through the base
 * class and leave the result in IsHasCheckSum, which then picks the framing for the rest of that
 * operation. Record count, record reads and clearing use one of two protocols. Models with device
 * code 0437, and other models outside firmware revision 10 through 37, use the indexed commands
 * 0x2B, 0x25 and 0x26; the rest read memory words directly. On the direct path GetRecordAmount
 * must run before GetRecord, because it loads the newest and oldest indices that the address
 * calculation needs.
 */
using System;
using log4net;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Exceptions;


namespace TeldaLor.PcLink.Meter.Record
{
    public class Td3213 : AbstractMeter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Td3213));

        private const int MemoryBase = 1280;
        private const int MemoryOffset = 8;
        private const int MaxRecord = 351;

        /// <summary>
        /// Only GetRecordAmountNotTI fills these indices, from the memory words at 0x96 and 0x98.
        /// They stay 0 until it runs, and a stored 0xFFFF is also read as 0.
        /// </summary>
        private int NewestIdx = 0;
        private int OldestIdx = 0;
        private int TotalIdx = 0;

        /// <summary>
        /// IsTIModel and checkHasCheckSum set this flag to true when the checksum-free read of
        /// address 0 threw. The methods below then send through SendAndReceive or the base read
        /// with an 8-byte reply instead of the 7-byte checksum-free form.
        /// </summary>
        private bool IsHasCheckSum = false;
        private bool IsTIFlag = false;

        public Td3213(AbstractConnection connection, int txOneByteDelayInMs, int txCommandDelayInMs, int rxTimeoutInMS, int retryTimes) :
            base(connection, txOneByteDelayInMs, txCommandDelayInMs, rxTimeoutInMS, retryTimes)
        {

        }

        /// <summary>
        /// Reads one 16-bit word at the given address with command 0x22 in the checksum-free
        /// framing and a 7-byte reply. It returns reply bytes 4 and 5 in that order, low byte
        /// first, as callers combine them. IsTIModel and checkHasCheckSum treat any exception from
        /// this call as meaning the checksummed framing is needed.
        /// </summary>
        public override byte[] GetMemoryData(byte lowByteAddress, byte highByteAddress)
        {
            byte[] command = new byte[] { 0x51, 0x22, 0x00, 0x00, 0x00, 0x00, 0xA3 };
            command[2] = lowByteAddress;
            command[3] = highByteAddress;
            byte[] data = connection.SendAndReceiveNoChecksum(command, 7, 2);

            byte[] memData = new byte[] { data[4], data[5] };

            return memData;

        }

        //回傳是否為 TI
        public bool IsTIModel()
        {
            bool isTi = false;
            byte[] deviceCode;
            // The try decides the framing: if the checksum-free read throws for any reason, the
            // same word is read through the base class and IsHasCheckSum is set. Callers that test
            // the flag after this call therefore use the matching command form.
            try
            {
                deviceCode = GetMemoryData(0x00, 0x00);
                IsHasCheckSum = false;
            }
            catch (Exception)
            {
                deviceCode = base.GetMemoryData(0x00, 0x00);
                IsHasCheckSum = true;
            }            

            // The word is written high byte first, so reply bytes 0x37, 0x04 give "0437". That is
            // the only code treated as TI, and any other code returns false.
            string devCode = deviceCode[1].ToString("X2") + deviceCode[0].ToString("X2");
            switch (devCode)
            {
                case "0437"://Td3213(TI)
                    isTi = true;
                    break;
                default:
                    isTi = false;
                    break;
            }

            return isTi;
        }

        /// <summary>
        /// Runs the same probe as IsTIModel but discards the word and skips the device-code check.
        /// GetFirmwareInfo, GetDateTime and SetDateTime call it so the flag is current before they
        /// choose a framing.
        /// </summary>
        private void checkHasCheckSum()
        {
            byte[] deviceCode;
            try
            {
                deviceCode = GetMemoryData(0x00, 0x00);
                IsHasCheckSum = false;
            }
            catch (Exception)
            {
                deviceCode = base.GetMemoryData(0x00, 0x00);
                IsHasCheckSum = true;
            }            
        }

        /// <summary>
        /// On TI models the type name comes from base.GetMeterInfo, not the override below, so
        /// there is no recursion. Otherwise the word at address 2 becomes four lowercase hex
        /// digits, high byte first, prefixed with "Td"; for example bytes 0x13, 0x32 give "Td3213".
        /// Enum.Parse throws ArgumentException when no MeterType member has that name.
        /// </summary>
        public override MeterType GetMeterType()
        {
            byte[] data;
            string data_string;
            if (IsTIModel())
            {
                data_string = base.GetMeterInfo().ProjectNo;
            }
            else
            {
                // IsHasCheckSum is current here because IsTIModel set it in the condition above.
                if (IsHasCheckSum)
                    data = base.GetMemoryData(0x02, 0x00);
                else
                    data = GetMemoryData(0x02, 0x00);

                data_string = string.Format("{0:x2}", data[1]) + string.Format("{0:x2}", data[0]);
            }
            return (MeterType)Enum.Parse(typeof(MeterType), "Td" + data_string);
        }

        /// <summary>
        /// The name comes from GetMeterType, so this costs the same probe and memory reads; the
        /// other two arguments are fixed.
        /// </summary>
        public override MeterInfo GetMeterInfo()
        {
            MeterInfo meterInfo = new MeterInfo(GetMeterType().ToString(), "", 1);
            return meterInfo;
        }


        public override int GetRecordAmount(MeterUserNo userNo)
        {
            return GetRecordAmount();
        }

        /// <summary>
        /// Re-probes the model and firmware on every call. The pointer-based read is used only for
        /// non-TI meters whose FirmwareRev is 10 through 37; revisions below 10 or from 38 up take
        /// the command path like TI models.
        /// </summary>
        public int GetRecordAmount()
        {
             IsTIFlag = IsTIModel();
             if (IsTIFlag)
             {
                 return GetRecordAmountTI();
             }
             else
             {
                 FirmwareInfo firmwareInfo = GetFirmwareInfo();
                 if (firmwareInfo.FirmwareRev >= 10 && firmwareInfo.FirmwareRev < 38)
                     return GetRecordAmountNotTI();
                 else
                     return GetRecordAmountTI();
             }
        }


        /// <summary>
        /// The framing follows IsHasCheckSum, which the IsTIModel call in GetRecordAmount has just
        /// set.
        /// </summary>
        private int GetRecordAmountTI()
        {
            byte[] bufferData;
            if (IsHasCheckSum)
                bufferData = connection.SendAndReceive(new byte[] { 0x51, 0x2B, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 0x08);
            else
                bufferData = connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x2B, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 0x07, 0x01);
            // Like the Td3166 count, this value is little-endian: byte 3 is the high byte.
            int recordAmount = (bufferData[3] << 8) + bufferData[2];
            log.Debug("Storage Number : " + recordAmount);
            return recordAmount;
        }

        private int GetRecordAmountNotTI()
        {

            // The words at 0x94, 0x96 and 0x98 hold the record count, the newest slot index and
            // the oldest slot index. The two indices are kept in fields for GetRecordNotTI.
            byte[] bufferData;
            //-->讀取 sk_cnt(目前有幾筆資料==>給Get Record)
            if (IsHasCheckSum)
                bufferData = base.GetMemoryData(0x94, 0x00);
            else
                bufferData = GetMemoryData(0x94, 0x00);
            int recordAmount = (bufferData[1] << 8) + bufferData[0];

            //--> NewestIdx 
            if (IsHasCheckSum)
                bufferData = base.GetMemoryData(0x96, 0x00);
            else
                bufferData = GetMemoryData(0x96, 0x00);
            NewestIdx = (bufferData[1] << 8) + bufferData[0];
            // ClearAllRecords writes 0xFFFF to both index words, so an emptied ring reads back
            // with both indices 0.
            if (NewestIdx == 65535) NewestIdx = 0;

            //-->OldestIdx
            if (IsHasCheckSum)
                bufferData = base.GetMemoryData(0x98, 0x00);
            else
                bufferData = GetMemoryData(0x98, 0x00);
            OldestIdx = (bufferData[1] << 8) + bufferData[0];
            if (OldestIdx == 65535) OldestIdx = 0;

            TotalIdx = recordAmount;

            return recordAmount;

        }

        public override AbstractRecord GetRecord(int recIndex, MeterUserNo userNo)
        {
            return GetRecord(recIndex);
        }
        /// <summary>
        /// Uses the same dispatch as GetRecordAmount, including the model and firmware probes, so
        /// each record read costs those extra round trips.
        /// </summary>
        public AbstractRecord GetRecord(int recIndex)
        {
           
            if (IsTIModel())
            {
                return  GetRecordTI(recIndex);
            }
            else
            {
                FirmwareInfo firmwareInfo = GetFirmwareInfo();
                if (firmwareInfo.FirmwareRev >= 10 && firmwareInfo.FirmwareRev < 38)
                    return GetRecordNotTI(recIndex);
                else
                    return GetRecordTI(recIndex);
            }
        }

        private AbstractRecord GetRecordTI(int recIndex)
        {
            int address1 = 0;
            int address2 = 0;

            // The index goes into bytes 2 and 3 low byte first; for example 300 gives 0x2C, 0x01.
            // Any index up to 255 leaves the high byte 0, which the split would also give.
            if (recIndex > 255)
            {
                address1 = recIndex & 0xff;//Lo
                address2 = recIndex >> 8;//Hi
            }
            else
            {
                address1 = recIndex;//Lo
            }
            byte[] data1, data2;
            // Commands 0x25 and 0x26 each return four data bytes at reply positions 2 to 5, the
            // first and second halves of the 8-byte record.
            if (IsHasCheckSum)
            {
                data1 = connection.SendAndReceive(new byte[] { 0x51, 0x25, (byte)address1, (byte)address2, 0x00, 0x00, 0xA3 }, 0x08, 0x01);
                data2 = connection.SendAndReceive(new byte[] { 0x51, 0x26, (byte)address1, (byte)address2, 0x00, 0x00, 0xA3 }, 0x08, 0x01);
            }
            else
            {
                data1 = connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x25, (byte)address1, (byte)address2, 0x00, 0x00, 0xA3 }, 0x07, 0x01);
                data2 = connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x26, (byte)address1, (byte)address2, 0x00, 0x00, 0xA3 }, 0x07, 0x01);
            }

            byte[] recData = new byte[] { 
                                    data1[2] , 
                                    data1[3] , 
                                    data1[4] , 
                                    data1[5] , 
                                    data2[2] , 
                                    data2[3] , 
                                    data2[4] , 
                                    data2[5]
                                };

            // Bit 7 of record byte 2 picks the type: clear gives BloodGlucose, set gives
            // BloodPressure. For example 0x85 in that byte gives blood pressure.
            if ((recData[2] & 0x80) / 0x80 == 0)
            {
                return new BloodGlucose(recData);
            }
            else
            {
                return new BloodPressure(recData);
            }
        }

        /// <summary>
        /// Maps a logical index to a memory address in a ring of MaxRecord 8-byte slots starting at
        /// 1280. For example, with NewestIdx 5 and index 2 the address is 1280 + 3*8 = 1304. Once
        /// the ring has wrapped, indices past NewestIdx count back from the top of the ring.
        /// </summary>
        private AbstractRecord GetRecordNotTI(int recIndex)
        {

            byte addrLo = 0;
            byte addrHi = 0;

            int baseAddr = 0;
            byte[] data = new byte[8];

            // With OldestIdx 0 the ring counts as not wrapped and index 0 sits at slot NewestIdx.
            // Once it has wrapped, NewestIdx 5 and index 10 give 1280 + (351 + 5 - 10) * 8 = 4048.
            if (OldestIdx == 0)
            {
                baseAddr = MemoryBase + (NewestIdx - recIndex) * MemoryOffset;
            }
            else if (OldestIdx > 0)
            {
                if (recIndex <= NewestIdx)
                    baseAddr = MemoryBase + (NewestIdx - recIndex) * MemoryOffset;
                else
                    baseAddr = MemoryBase + (MaxRecord + NewestIdx - recIndex) * MemoryOffset;
            }

            // 讀取一筆資料 由4個 word組合而成
            byte[] bufferData;
            for (int i = 0; i < 4; ++i)
            {
                // Each record is four consecutive words, so the loop reads addresses baseAddr,
                // +2, +4 and +6.
                addrLo = Convert.ToByte(((baseAddr + i * 2) & 0xFF));
                // For example baseAddr 1304 (0x0518) reads low bytes 0x18, 0x1A, 0x1C and 0x1E,
                // each with high byte 0x05.
                addrHi = Convert.ToByte((baseAddr + i * 2) >> 8);

                if (IsHasCheckSum)
                { bufferData = base.GetMemoryData(addrLo, addrHi); }
                else
                { bufferData = GetMemoryData(addrLo, addrHi); }

                data[i * 2] = bufferData[0];
                data[i * 2 + 1] = bufferData[1];
            }

            // Same type rule as GetRecordTI: bit 7 of byte 2 set means BloodPressure.
            if ((data[2] & 0x80) / 0x80 == 0)
            {
                return new BloodGlucose(data);
            }
            else
            {
                return new BloodPressure(data);
            }
        }

        /// <summary>
        /// Forwards with CurrentUser. The override also ignores its own argument and passes
        /// CurrentUser to the base.
        /// </summary>
        public void ClearAllRecords()
        {
            ClearAllRecords(MeterUserNo.CurrentUser);
        }

        /// <summary>
        /// On pointer-based firmware, clearing resets the oldest and newest pointers to 0xFFFF and
        /// the count to 0. Both forms write the same words with 0x32.
        /// </summary>
        public override void ClearAllRecords(MeterUserNo userNo)
        {
            if (IsTIModel())
            {
                base.ClearAllRecords(MeterUserNo.CurrentUser);
            }
            else
            {
                FirmwareInfo firmwareInfo = GetFirmwareInfo();
                if (firmwareInfo.FirmwareRev >= 10 && firmwareInfo.FirmwareRev < 38)
                {
                    // Byte 2 is the word address and bytes 4 and 5 the value, so these writes
                    // reset the words GetRecordAmountNotTI reads. The cached NewestIdx, OldestIdx
                    // and TotalIdx keep their old values until the next GetRecordAmount.
                    if (IsHasCheckSum)
                    {
                        connection.SendAndReceive(new byte[] { 0x51, 0x32, 0x98, 0x00, 0xFF, 0xFF, 0xA3 }, 0x08, 1);
                        connection.SendAndReceive(new byte[] { 0x51, 0x32, 0x96, 0x00, 0xFF, 0xFF, 0xA3 }, 0x08, 1);
                        connection.SendAndReceive(new byte[] { 0x51, 0x32, 0x94, 0x00, 0x00, 0x00, 0xA3 }, 0x08, 1);
                    }
                    else
                    {
                        connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x32, 0x98, 0x00, 0xFF, 0xFF, 0xA3 }, 0x07, 1);
                        connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x32, 0x96, 0x00, 0xFF, 0xFF, 0xA3 }, 0x07, 1);
                        connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x32, 0x94, 0x00, 0x00, 0x00, 0xA3 }, 0x07, 1);
                    }
                }
                else
                {
                    base.ClearAllRecords(MeterUserNo.CurrentUser);
                }
            }
            
        }


        /// <summary>
        /// Probes the framing first. Checksummed meters use the base implementation; the others
        /// send command 0x29, decode a packed date, and take the major and minor revision from
        /// reply bytes 4 and 5.
        /// </summary>
        public override FirmwareInfo GetFirmwareInfo()
        {
            checkHasCheckSum();
            if (IsHasCheckSum)
            {
                return base.GetFirmwareInfo();
            }
            else
            {
                byte[] buffer = connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x29, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 0x07, 0x01);

                int day = buffer[2] & 0x1F;             // Lo byte : 5 bits
                // Month spans both bytes: its low three bits are bits 5 to 7 of byte 2 and its top
                // bit is bit 0 of byte 3. So month 9 (binary 1001) is stored as 001 in byte 2 and
                // 1 in byte 3. The year is the upper seven bits of byte 3 added to 2000.
                int month = (buffer[2] >> 5) + ((buffer[3] & 0x01) << 3);           // Lo byte : 3 bits, Hi byte : 1 bit
                int year = (buffer[3] >> 1) + 2000;            // Hi byte : 7 bits
                int majorRev = buffer[4];
                int minorRev = buffer[5];
                // The date parts are passed as zero-padded strings: four digits for the year, two
                // for month and day.
                FirmwareInfo info = new FirmwareInfo(string.Format("{0:D4}", year), string.Format("{0:D2}", month), string.Format("{0:D2}", day), majorRev, minorRev);

                return info;
            }
        }

        /// <summary>
        /// Command 0x23 returns the same packed date as the firmware reply, plus the minute in byte
        /// 4 and the hour in byte 5; seconds are always 0. The DateTime constructor throws
        /// ArgumentOutOfRangeException for fields out of range, such as day 0 or hour 24.
        /// </summary>
        public override DateTime GetDateTime()
        {
            checkHasCheckSum();
            byte[] response;
            if (IsHasCheckSum)
                response = connection.SendAndReceive(new byte[] { 0x51, 0x23, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 0x08, 0x01);
            else
                response = connection.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x23, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 0x07, 0x01);

            int day = response[2] & 0x1F;             // Lo byte : 5 bits
            int month = (response[2] >> 5) + ((response[3] & 0x01) << 3);           // Lo byte : 3 bits, Hi byte : 1 bit
            int year = (response[3] >> 1) + 2000;            // Hi byte : 7 bits
            int minute = (response[4] & 0x3F);                  // Only Lo byte : 6 bits
            int hour = (response[5] & 0x1F);                    // Only Lo byte : 5 bits
            DateTime gdt = new DateTime(year, month, day, hour, minute, 0);
            log.Debug("Get System Clock Time : " + gdt.ToString("yyyy/MM/dd HH:mm:ss"));
            return gdt;
        }

        public override void SetDateTime(DateTime dateTime)
        {
            log.Debug("Set System Clock Time : " + dateTime.ToString("yyyy/MM/dd HH:mm:ss"));
            int year = dateTime.Year;
            int month = dateTime.Month;
            int day = dateTime.Day;
            int hour = dateTime.Hour;
            int minute = dateTime.Minute;

            byte[] data = new byte[7] { 0x51, 0x33, 0x00, 0x00, 0x00, 0x00, 0xA3 };

            // Reverses GetDateTime's decoding: the day fills the low five bits of byte 2 and month
            // bits 0 to 2 fill its top three. Month bit 3 goes to bit 0 of byte 3, under the
            // seven-bit year offset. For example month 12 (binary 1100) puts 100 in byte 2 and 1
            // in byte 3.
            data[2] = (byte)(((month & 0x07) << 5) + day);
            data[3] = (byte)(((year - 2000) << 1) + (month >> 3));
            data[4] = (byte)(minute);
            data[5] = (byte)(hour);

            // The probe runs after the frame is built but before it is sent, so the reply length
            // matches the framing: 8 with a checksum, 7 without.
            checkHasCheckSum();
            if (IsHasCheckSum)
                connection.SendAndReceive(data, 8, 1);
            else
                connection.SendAndReceiveNoChecksum(data, 7, 1);
        }
    }
}
