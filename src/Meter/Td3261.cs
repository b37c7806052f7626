/*
 * Drives a meter through the inherited connection by building fixed-size command frames that all
 * start with 0x51, carry a command byte and payload, and end with 0xA3: 7-byte frames for records
 * and flags, 21-byte frames for SIM, APN, key and EEPROM data, and 133-byte frames for the GPRS
 * profile and URLs. Replies are picked apart by fixed offsets, with data starting at byte 2 for
 * short replies and byte 4 for the longer ones. Td3261_GPRSConfig carries profile fields both
 * ways: readTeleProfile fills every field, and setTeleProfile treats a null field as "keep what
 * the meter has", so it reads the profile before writing it. EEPROM reads are checked against a
 * 16-bit sum before being returned.
 */
using System;
using log4net;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Exceptions;
using TeldaLor.PcLink.Meter.CmdHandler.Bloodpressure;
using TeldaLor.PcLink.Meter.Record;

namespace TeldaLor.PcLink.Meter
{
    /// <summary>
    /// Plain holder for the GPRS profile text fields; setTeleProfile writes only the non-null ones
    /// and caps GateWayType, PIN2Code, DeviceType and PINCode at 8 characters and GateWayID and APN
    /// at 32, while readTeleProfile fills every field from the meter.
    /// </summary>
    public class Td3261_GPRSConfig
    {
        /// <summary>
        /// gateWay Type
        /// </summary>
        public string GateWayType;
        /// <summary>
        /// device Type
        /// </summary>
        public string DeviceType;

        /// <summary>
        /// gateWay ID
        /// </summary>
        public string GateWayID;

        /// <summary>
        /// SIM PIN code
        /// </summary>
        public string PINCode;
        /// <summary>
        /// SIM PIN2 code
        /// </summary>
        public string PIN2Code;
        /// <summary>
        /// device id
        /// </summary>
        public string DeviceID;
        /// <summary>
        /// SIM card APN
        /// </summary>
        public string APN;
    }
    /// <summary>
    /// Meter type whose record reads pick the record kind from the data itself, and which adds
    /// GPRS, SIM, URL, key and system-flag commands on top of AbstractMeter.
    /// </summary>
    public class Td3261 : AbstractMeter
    {

        /// <summary>
        /// 儀器資訊
        /// </summary>
        private Record.MeterInfo meterInfo;

        #region 建構式
        /// <summary>
        /// Td3261
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="txOneByteDelayInMs"></param>
        /// <param name="txCommandDelayInMs"></param>
        /// <param name="rxTimeoutInMS"></param>
        /// <param name="retryTimes"></param>
        public Td3261(AbstractConnection connection, int txOneByteDelayInMs, int txCommandDelayInMs, int rxTimeoutInMS, int retryTimes) : base(connection, txOneByteDelayInMs, txCommandDelayInMs, rxTimeoutInMS, retryTimes) { }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="connection"></param>
        public Td3261(AbstractConnection connection)
            : base(connection)
        {
        }//Td3261 End
        #endregion


        #region 儀器資訊相關
        /// <summary>
        /// 讀取指定紀錄資料, blood pressur 不使用 userNo
        /// </summary>
        /// <param name="recIndex"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
		public override Record.AbstractRecord GetRecord(Int32 recIndex, MeterUserNo userNo) {
            // The record index is sent as a low byte and a high byte; for indexes up to 255 the
            // high byte stays 0.
            Int32 newRecIndex = 0;
            Int32 newRecIndexH = 0;
            if (recIndex > 255)
            {
                // Example: recIndex 300 (0x12C) gives low byte 0x2C and high byte 0x01.
                newRecIndex = recIndex & 0xff;
                newRecIndexH = recIndex >> 8;
            }
            else
            {
                newRecIndex = recIndex;
            }
            // Each record takes two requests, 0x25 and 0x26, with the same index and userNo in
            // byte 5; each reply contributes four data bytes starting at offset 2.
            byte[] rxData25 = connection.SendAndReceive(new byte[] { 0x51, 0x25, (byte)newRecIndex, (byte)newRecIndexH, 0x00, (byte)userNo, 0xA3 }, 8);
            byte[] rxData26 = connection.SendAndReceive(new byte[] { 0x51, 0x26, (byte)newRecIndex, (byte)newRecIndexH, 0x00, (byte)userNo, 0xA3 }, 8);

            // The two four-byte halves are joined in request order, 0x25 first, into the 8-byte
            // layout the record constructors parse.
            byte[] retBytes = new byte[8];
            retBytes[0] = rxData25[2];
            retBytes[1] = rxData25[3];
            retBytes[2] = rxData25[4];
            retBytes[3] = rxData25[5];

            retBytes[4] = rxData26[2];
            retBytes[5] = rxData26[3];
            retBytes[6] = rxData26[4];
            retBytes[7] = rxData26[5];

            // Bit 7 of the third data byte selects the record kind: clear builds a BloodGlucose,
            // set builds a BloodPressure. Example: retBytes[2] = 0x85 has the bit set, so a
            // BloodPressure is returned.
            if ((retBytes[2] & 0x80) / 0x80 == 0)
            {
                return new Record.BloodGlucose(retBytes);
            }
            else
            {
                return new Record.BloodPressure(retBytes);
            }
        }

        /// <summary>
        /// 設定系統旗標
        /// </summary>
        /// <param name="sysFlag">系統旗標byte陣列</param>
        public bool setSystemFlag(byte[] sysFlag)
        {
            // Every failure, including a sysFlag shorter than four bytes or a connection
            // exception, is turned into a false result rather than thrown.
            try{
                byte[] command = new byte[7];
                command[0] = 0x51;
                command[1] = 0x31;
                // Only the first four bytes of sysFlag are sent; any further bytes are ignored.
                for(int i = 0; i < 0x04; i++) command[2 + i] = sysFlag[i];
                command[6] = 0xA3;

                byte[] rxData = connection.SendAndReceive(command, 8);
                // Success is judged only by the reply being at least 8 bytes long; its content is
                // not inspected.
                if (rxData != null && rxData.Length >= 8) //回應內容正常
                    return true;
                return false;
            }
            catch { return false; }
        }//setSystemFlag End

        /// <summary>
        /// 讀取系統旗標
        /// </summary>
        public byte[] readSystemFlag()
        {
            try
            {
                byte[] command = new byte[7];
                command[0] = 0x51;
                command[1] = 0x21;
                // The read request carries four zero payload bytes; the command byte alone selects
                // the flag read.
                for (int i = 0; i < 0x04; i++) command[2 + i] = 0x00;
                command[6] = 0xA3;

                byte[] rxData = connection.SendAndReceive(command, 8);
                // A reply shorter than 8 bytes yields null instead of an array, so callers must
                // check for null.
                if (rxData != null && rxData.Length >= 8)
                {
                    byte[] ret = new byte[4];
                    // The four flag bytes sit at reply offsets 2 to 5, the same positions
                    // setSystemFlag writes them to in its command.
                    for (int i = 0; i < 0x04; i++) ret[i] = rxData[2 + i];
                    return ret;
                }
                else
                    return null;
            }
            catch (Exception e)
            {
                throw e;
            }
        }//readSystemFlag End

        /// <summary>
        /// 解除鎖定
        /// </summary>
        public void UnLock()
        {
            try
            {
                byte[] command = new byte[7];
                command[0] = 0x51;
                command[1] = 0x70;
                command[2] = 0x34;
                command[3] = 0x12;
                command[4] = 0x78;
                command[5] = 0x56;
                command[6] = 0xA3;

                // The reply is received but not examined, so a completed call says nothing about
                // whether the meter accepted the command.
                byte[] rxData = connection.SendAndReceive(command, 8);
            }
            catch (Exception e)
            {
                throw e;
            }
        }//UnLock End

        /// <summary>
        /// Read SIM card APN
        /// </summary>
        /// <returns></returns>
        public string readAPN()
        {
            try
            {
                // Reading the APN takes two 21-byte requests that differ only in byte 2 (0x05,
                // then 0x06); each reply holds one part of the text from offset 4.
                byte[] command = new byte[0x15];
                command[0] = 0x51;
                command[1] = 0x80;
                command[2] = 0x05;
                command[3] = 0x01;
                for (int i = 0x04; i <= 0x13; i++) command[i] = 0x00;
                command[0x14] = 0xa3;

                byte[] rxData = connection.SendAndReceive(command, 22);
                string apn1 = MeterCmdUtil.getString(rxData, 4, 20);

                command = new byte[0x15];
                command[0] = 0x51;
                command[1] = 0x80;
                command[2] = 0x06;
                command[3] = 0x01;
                for (int i = 0x04; i <= 0x13; i++) command[i] = 0x00;
                command[0x14] = 0xa3;

                rxData = connection.SendAndReceive(command, 22);
                string apn2 = MeterCmdUtil.getString(rxData, 4, 20);
                // The two parts are concatenated in request order to give the whole APN.
                return apn1+apn2;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void setAESKey(string aesKey)
        {
            // The length check only rejects keys over 32 characters; the loop below reads 32
            // characters, so a shorter key makes Substring throw.
            if (aesKey.Length > 32)
                throw new Exception("Exceed the length limit");
            string one = "";
            try
            {
                byte[] command;
                command = new byte[0x15];
                command[0] = 0x51;
                command[1] = 0x81;
                command[2] = 0x36;
                command[3] = 0x47;
                // Each pair of hex characters becomes one byte at command offsets 4 to 19.
                // Example: a key starting "0A1B" puts 0x0A at offset 4 and 0x1B at offset 5; a
                // non-hex pair makes Convert.ToByte throw.
                for (int i = 1; i < 17; i++)
                {
                    one = aesKey.Substring((i - 1) * 2, 2);
                    command[i + 3] = Convert.ToByte(one, 16);
                }
                command[0x14] = 0xa3;

                byte[] rxData = connection.SendAndReceive(command, 22); 
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read AES key
        /// </summary>
        /// <returns></returns>
        public string readAesKey()
        {
            byte[] command;
            string aesKey = string.Empty;
            // Uses command 0x80 with the same bytes 2 and 3 as setAESKey's 0x81 write, so the read
            // targets the same key slot.
            command = new byte[0x15];
            command[0] = 0x51;
            command[1] = 0x80;
            command[2] = 0x36;
            command[3] = 0x47;
            for (int i = 0x04; i <= 0x13; i++) command[i] = 0x00;
            command[0x14] = 0xa3;
            byte[] rxData;
            try
            {
                rxData = connection.SendAndReceive(command, 22);
            }
            catch (Exception e)
            {
                throw e;
            }

            // Reply bytes 4 to 19 are formatted as two uppercase hex digits each, giving a
            // 32-character string in the same form setAESKey accepts.
            for (int i = 1; i < 17; i++)
            {
                aesKey = aesKey + rxData[i + 3].ToString("X2");
            }
            return aesKey.Trim();
        }

        /// <summary>
        /// Read SIM card information
        /// </summary>
        /// <param name="simType">SIM1Enum</param>
        /// <returns></returns>
        public string readSIMInfo(SIM1Enum simType)
        {
            byte[] command;
            string simInfo = null;
            try
            {
                // Uses command byte 0x82, the same as readEEPROM, with simType in byte 2 and 0x03
                // in byte 3, but unlike readEEPROM this path does no checksum check.
                command = new byte[0x15];
                command[0] = 0x51;
                command[1] = 0x82;
                command[2] = (byte)simType;
                command[3] = 0x03;
                for (int i = 0x01; i <= 0x10; i++) command[i + 3] = 0x00;
                command[0x14] = 0xa3;

                byte[] rxData = connection.SendAndReceive(command, 22);
                
                // A missing or short reply leaves the result null rather than empty.
                if (rxData != null && rxData.Length >= 22)
                    simInfo = MeterCmdUtil.getString(rxData, 4, 20);
            
                return simInfo;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read SIM card information
        /// </summary>
        /// <param name="SIMType">SIM2Enum</param>
        /// <returns></returns>
        public string readSIMInfo(SIM2Enum SIMType)
        {
            string contents=null;
            try
            {
                // This overload goes through readEEPROM with simType as the low address and 0x02
                // as the high address, so its reply is checksum-verified and a mismatch surfaces
                // as CheckSumException.
                byte[] res = readEEPROM((byte)SIMType, 0x02);
                if (res != null && res.Length >= 22)
                    contents = MeterCmdUtil.getString(res, 4, 20);

                return contents;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read SIM card information
        /// </summary>
        /// <param name="simType">SIM3Enum</param>
        /// <returns></returns>
        public string readSIMInfo(SIM3Enum simType)
        {
            byte[] command;
            string simInfo = null;
            // The text normally ends at offset 0x13; for IMEI it ends one byte earlier, at 0x12.
            int endIndex = 0x13;
            try
            {
                command = new byte[0x15];
                command[0] = 0x51;
                command[1] = 0x80;
                command[2] = (byte)simType;
                command[3] = 0x01;
                for (int i = 0x01; i <= 0x10; i++) command[i + 3] = 0x00;
                command[0x14] = 0xa3;
                byte[] rxData = connection.SendAndReceive(command, 22);

                // With a full reply the result is trimmed text; with a missing or short one it
                // stays null.
                if (rxData != null && rxData.Length >= 22)
                {
                    simInfo = string.Empty;
                    if (simType == SIM3Enum.IMEI) endIndex = 0x12;
                    simInfo = MeterCmdUtil.getString(rxData, 4, endIndex).Trim();
                }
                return simInfo;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set SIM card information 
        /// </summary>
        /// <param name="simType">SIM1Enum</param>
        /// <param name="content">content of SIM</param>
        /// <returns></returns>
        public Boolean setSIMInfo(SIM1Enum simType, string content)
        {
            // The limit is on characters, while the payload below copies at most 16 converted
            // bytes and drops any beyond that.
            if (content.Length > 16)
                throw new Exception("Exceed the length limit");
            byte[] command;
            byte[] contents = MeterCmdUtil.ConvertStringToByte(content);
            try
            {
                command = new byte[0x15];
                command[0] = 0x51;
                command[1] = 0x83;
                command[2] = (byte)simType;
                command[3] = 0x03;
                // Content bytes fill offsets 4 to 19 in order, and the remainder is zero-filled.
                // Example: "1234" fills offsets 4 to 7 and leaves 8 to 19 as 0x00.
                for (int i = 1; i <= 16; i++)
                {
                    if (i <= contents.Length) command[i + 3] = contents[i - 1];
                    else command[i + 3] = 0x00;
                }
                command[0x14] = 0xa3;
                byte[] rxData = connection.SendAndReceive(command, 22);

                // Any non-null reply counts as success; its content is not checked.
                if (rxData==null)
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        #region GPRS 設定
        /// <summary>
        /// Set GPRS profile
        /// </summary>
        /// <param name="gprsConfig">Td3261_GPRSConfig</param>
        public bool setTeleProfile(Td3261_GPRSConfig gprsConfig)
        {
            // Validation runs before anything is sent, so an over-long field never results in a
            // partial write. DeviceID is not part of this check.
            if (((gprsConfig.GateWayType != null) && (gprsConfig.GateWayType.Length > 8)) || ((gprsConfig.PIN2Code != null) && (gprsConfig.PIN2Code.Length > 8)) || ((gprsConfig.GateWayID != null) && (gprsConfig.GateWayID.Length > 32)) || ((gprsConfig.DeviceType != null) && (gprsConfig.DeviceType.Length > 8)) || ((gprsConfig.PINCode != null) && (gprsConfig.PINCode.Length > 8)) || ((gprsConfig.APN != null) && (gprsConfig.APN.Length > 32)))
                throw new Exception("Exceed the length limit");
            try
            {
                byte[] command;
                byte[] APN = MeterCmdUtil.ConvertStringToByte(gprsConfig.APN, 32);

                command = new byte[0x85];//133
                command[0] = 0x51;
                command[1] = 0x16;//0x51,0x16,01,00,.....
                command[2] = 0x01;
                command[3] = 0x00;
                for (int i = 4; i <= 0x83; i++) command[i] = 0x00;
                command[132] = 0xa3;
                // Reads the current profile first so null fields can be copied back unchanged.
                byte[] orRxData = connection.SendAndReceive(command, 134);
                // Without a full 134-byte copy of the current profile the null fields below could
                // not be filled, so the write is abandoned and false is returned.
                if ((orRxData == null) || (orRxData.Length < 134)) return false;

                // The read frame is reused for the write: only the command byte changes from 0x16
                // to 0x17, and the payload is rebuilt field by field below.
                command[0] = 0x51;
                command[1] = 0x17;
                command[2] = 0x01;
                command[3] = 0x00;

                // Profile layout by offset: GateWayType 4-11, PIN2Code 12-19, GateWayID 20-51,
                // DeviceType 52-59, PINCode 60-67, DeviceID 68-99, APN 100-131. The read reply
                // uses the same offsets, so kept fields are copied position for position.
                if (gprsConfig.GateWayType != null)
                {
                    byte[] buffer = MeterCmdUtil.ConvertStringToByte(gprsConfig.GateWayType, 0x08);
                    for (int i = 0; i < 8; i++) command[i + 4] = buffer[i];
                }
                else
                {
                    for (int i = 0; i < 8; i++) command[i + 4] = orRxData[i + 4];
                }

                if (gprsConfig.PIN2Code != null)
                {
                    byte[] buffer2 = MeterCmdUtil.ConvertStringToByte(gprsConfig.PIN2Code, 0x08);
                    for (int i = 0; i < 8; i++) command[i + 0x0c] = buffer2[i];
                }
                else
                {
                    for (int i = 0; i < 8; i++) command[i + 0x0c] = orRxData[i + 0x0c];
                }

                if (gprsConfig.GateWayID != null)
                {
                    byte[] buffer3 = MeterCmdUtil.ConvertStringToByte(gprsConfig.GateWayID, 0x20);
                    for (int i = 0; i < 32; i++) command[i + 0x14] = buffer3[i];
                }
                else
                {
                    for (int i = 0; i < 32; i++) command[i + 0x14] = orRxData[i + 0x14];
                }

                if (gprsConfig.DeviceType != null)
                {
                    byte[] buffer4 = MeterCmdUtil.ConvertStringToByte(gprsConfig.DeviceType, 0x08);
                    for (int i = 0; i < 8; i++) command[i + 0x34] = buffer4[i];
                }
                else
                {
                    for (int i = 0; i < 8; i++) command[i + 0x34] = orRxData[i + 0x34];
                }

                if (gprsConfig.PINCode != null)
                {
                    byte[] buffer5 = MeterCmdUtil.ConvertStringToByte(gprsConfig.PINCode, 0x08);
                    for (int i = 0; i < 8; i++) command[i + 0x3c] = buffer5[i];
                }
                else
                {
                    for (int i = 0; i < 8; i++) command[i + 0x3c] = orRxData[i + 0x3c];
                }

                if (gprsConfig.DeviceID != null)
                {
                    byte[] buffer6 = MeterCmdUtil.ConvertStringToByte(gprsConfig.DeviceID, 0x20);
                    for (int i = 0; i < 32; i++) command[i + 0x44] = buffer6[i];
                }
                else
                {
                    for (int i = 0; i < 32; i++) command[i + 0x44] = orRxData[i + 0x44];
                }

                if (gprsConfig.APN != null)
                {
                    APN = MeterCmdUtil.ConvertStringToByte(gprsConfig.APN, 0x20);
                    for (int i = 0; i < 32; i++) command[i + 100] = APN[i];
                }
                else
                {
                    for (int i = 0; i < 32; i++) command[i + 100] = orRxData[i + 100];
                }

                // Offset 132 is the closing byte, the last slot of the 133-byte frame.
                command[0x84] = 0xa3;//132
                orRxData = connection.SendAndReceive(command, 0x86);
                // As with the other setters, success only means some reply arrived; its content is
                // not checked.
                if (orRxData == null)
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }//setTeleProfile

        /// <summary>
        /// Read GPRS profile
        /// </summary>
        /// <returns>Td3261_GPRSConfig</returns>
        public Td3261_GPRSConfig readTeleProfile()
        {
            byte[] command;
            byte[] res;
            Td3261_GPRSConfig gprsConfig = new Td3261_GPRSConfig();
            try
            {
                // This is the same 0x16 read frame that setTeleProfile sends before writing.
                command = new byte[0x85];
                command[0] = 0x51;
                command[1] = 0x16;
                command[2] = 0x01;
                command[3] = 0x00;
                for (int i = 0x04; i <= 0x83; i++) command[i] = 0x00;
                command[0x84] = 0xa3;

                res = connection.SendAndReceive(command, 134);

                // Each field is cut from the reply with the offsets setTeleProfile uses when
                // writing, so a read followed by a write with unchanged values round-trips the
                // profile.
                gprsConfig.GateWayType = MeterCmdUtil.getString(res, 0x04, 0x0c);
                gprsConfig.PIN2Code = MeterCmdUtil.getString(res, 0x0c, 0x14);
                gprsConfig.GateWayID = MeterCmdUtil.getString(res, 0x14, 0x34);
                gprsConfig.DeviceType = MeterCmdUtil.getString(res, 0x34, 0x3c);
                gprsConfig.PINCode = MeterCmdUtil.getString(res, 0x3c, 0x44);
                gprsConfig.DeviceID = MeterCmdUtil.getString(res, 0x44, 0x64);
                gprsConfig.APN = MeterCmdUtil.getString(res, 100, 0x84);
            }
            catch (Exception e)
            {
                throw e;
            }
            return gprsConfig;
        }


        /// <summary>
        /// 設定URL
        /// </summary>
        /// <param name="URLType">URLEnum</param>
        /// <param name="URL">URL</param>
        public void setURL(URLEnum URLType, string URL)
        {
            // Up to 128 characters fit in the payload at offsets 4 to 131.
            if (URL.Length > 128)
                throw new Exception("Exceed the length limit");
            byte[] command;
            byte[] urlByte = MeterCmdUtil.ConvertStringToByte(URL);

            command = new byte[0x85];
            command[0] = 0x51;
            command[1] = 0x17;
            // The URL type goes in byte 2, the slot where the profile write puts 0x01, so URLs and
            // the GPRS profile share the 0x17 write command.
            command[2] = (byte)URLType;
            command[3] = 0x00;
            for (int i = 1; i < 129; i++)
            {
                // Positions past the URL's character count are zero-filled; earlier positions take
                // the converted bytes in order.
                if (i > URL.Length) command[i + 3] = 0x00;
                else command[i + 3] = urlByte[i - 1];
            }
            command[0x84] = 0xa3;

            try
            {
                // The reply is received but not checked, so a completed call does not confirm the
                // meter stored the URL.
                byte[] res = connection.SendAndReceive(command, 134);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 讀取URL
        /// </summary>
        /// <param name="URLType">URLEnum</param>
        /// <returns></returns>
        public string readURL(URLEnum URLType)
        {
            byte[] command;
            byte[] res=null;
            string rxurl=string.Empty;

            // Mirrors setURL with command 0x16, the profile read command, with the URL type in
            // byte 2.
            command = new byte[0x85];
            command[0] = 0x51;
            command[1] = 0x16;
            command[2] = (byte)URLType;
            command[3] = 0x00;
            for (int i = 0x04; i <= 0x83; i++) command[i] = 0x00;
            command[0x84] = 0xa3;
            try
            {
                res = connection.SendAndReceive(command, 134);
            }
            catch (Exception e)
            {
                throw e;
            }
            // The URL text is taken from offsets 4 to 132 of the 134-byte reply, the same span
            // setURL fills.
            rxurl = MeterCmdUtil.getString(res, 4, 132);
            
            return rxurl;
        }
        #endregion

        #region GPRS 工具
        /// <summary>
        /// 讀取EEPROM
        /// </summary>
        /// <param name="lowByteAddress">低位址</param>
        /// <param name="highByteAddress">高位址</param>
        /// <returns></returns>
        public byte[] readEEPROM(Byte lowByteAddress, Byte highByteAddress)
        {
            byte[] command;
            byte[] res;
            byte[] retData;
            int checksum = 0;

            // Reads through command 0x82 with the two address bytes in bytes 2 and 3; the reply's
            // bytes 2 and 3 hold a checksum of its data.
            command = new byte[0x15];
            command[0] = 0x51;
            command[1] = 0x82;
            command[2] = lowByteAddress;
            command[3] = highByteAddress;
            for (int i = 0x04; i <= 0x13; i++) command[i] = 0x00;
            command[0x14] = 0xa3;
            try
            {
                res = connection.SendAndReceive(command, 22);
            }
            catch (Exception e)
            {
                throw e;
            }

            // The checksum adds the eight little-endian 16-bit words at reply offsets 4 to 19.
            // Example: if only bytes 4 and 5 are nonzero, at 0x34 and 0x12, the sum is 0x1234.
            for (int i = 2; i <= 9; i++) checksum += res[(2 * i) + 1] * 0x100 + res[2 * i];

            // Only the low 16 bits of the sum are compared, low byte against reply byte 2 and high
            // byte against reply byte 3.
            Byte lowChkSumByte = Convert.ToByte(checksum & 0xff);
            Byte highChkSumByte = Convert.ToByte((checksum & 0xff00) >> 8);
            // On a match the whole reply is returned, header bytes included, which is why callers
            // read data from offset 4.
            if ((lowChkSumByte == res[2]) && (highChkSumByte == res[3]))
            {
                retData = res;
            }
            else
            {
                // A mismatch throws instead of returning, so callers such as readSIMInfo(SIM2Enum)
                // never see a reply that failed the check.
                throw new CheckSumException();
            }
            return retData;

        }
        #endregion

	    /// <summary>
        /// 日誌物件
	    /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Td3166));
    }
}
