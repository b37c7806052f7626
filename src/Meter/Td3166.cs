/*
 * Controls a meter through fixed frames that start 0x51 and end 0xA3, sent with SendAndReceive and
 * a reply length one more than the frame. Records, flags, count and unlock use 7-byte frames, the
 * 16-byte GPRS and EEPROM fields use 21-byte frames, and 128-byte configuration blocks use
 * 133-byte frames. Records are read in two halves and always returned as BloodPressure. System
 * flags can be written raw, read raw, or read and unpacked bit by bit into Td3166_SysConfig. The
 * APN, PIN, AES key, gateway type and ID, and URLs each have a getter and a setter over the same
 * sub-command bytes. SetGateWayTypeID reads its block before writing so that the bytes it does not
 * set are kept.
 */
using System;
using System.Text;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Meter.Record;
using TeldaLor.PcLink.Exceptions;
using log4net;

namespace TeldaLor.PcLink.Meter
{
    public class Td3166 : AbstractMeter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Td3166));

        private MeterInfo meterInfo;

        public Td3166(AbstractConnection connection, int txOneByteDelayInMs, int txCommandDelayInMs, int rxTimeoutInMS, int retryTimes) :
            base(connection, txOneByteDelayInMs, txCommandDelayInMs, rxTimeoutInMS, retryTimes)
        {
        }

        public Td3166(AbstractConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// The userNo argument is replaced by CurrentUser before use and sent in byte 5 of both
        /// commands. The index goes into bytes 2 and 3 low byte first, so 300 becomes 0x2C, 0x01.
        /// </summary>
        public override AbstractRecord GetRecord(int recIndex, MeterUserNo userNo)
        {

            int address1 = 0;
            int address2 = 0;

            if (recIndex > 255)
            {
                address1 = recIndex & 0xff;//Lo
                address2 = recIndex >> 8;//Hi
            }
            else
            {
                address1 = recIndex;//Lo
            }
            userNo = MeterUserNo.CurrentUser;
            byte[] b = connection.SendAndReceive(new byte[] { 0x51, 0x25, (byte)address1, (byte)address2, 0x00, (byte)userNo, 0xA3 }, 0x08);
            // Commands 0x25 and 0x26 return the first and second four record bytes at reply
            // positions 2 to 5. There is no type-bit check as in Td3213, so every record is built
            // as BloodPressure.
            byte[] b2 = connection.SendAndReceive(new byte[] { 0x51, 0x26, (byte)address1, (byte)address2, 0x00, (byte)userNo, 0xA3 }, 0x08);

            byte[] recData = new byte[] { 
                                    b[2] , 
                                    b[3] , 
                                    b[4] , 
                                    b[5] , 
                                    b2[2] , 
                                    b2[3] , 
                                    b2[4] , 
                                    b2[5]
                                };
            return new BloodPressure(recData);
        }

        /// <summary>
        /// Sends command 49 (0x31) with the first four bytes of sysFlag in frame bytes 2 to 5. Any
        /// exception, including one from a sysFlag shorter than four bytes, gives false instead of
        /// propagating.
        /// </summary>
        public bool SetSystemFlag(Byte[] sysFlag)
        {
            #region sendCommand
            try
            {
                byte[] buffer = new Byte[7] 
                    {81, 49, 0, 0, 0, 0, 163};
                for (int i = 0; i < 4; i++) { buffer[2 + i] = sysFlag[i]; }

                byte[] data = this.connection.SendAndReceive(buffer, 8);
                // The reply content is not checked: any reply of at least 8 bytes counts as
                // success.
                if (data != null && data.Length >= 8) { return true; }

                else { return false; }
            }
            catch { return false; }
            #endregion
        }


        /// <summary>
        /// Sends command 33 (0x21) with zero arguments. The four flag bytes come back at reply
        /// positions 2 to 5, the same positions SetSystemFlag fills. A null or short reply gives
        /// null, and exceptions from the connection propagate.
        /// </summary>
        public byte[] ReadSystemFlag()
        {
            #region sendCommand
            try
            {
                byte[] buffer = new Byte[7] 
                    {81, 33, 0, 0, 0, 0, 163};
                for (int i = 0; i < 4; i++) { buffer[2 + i] = 00; }

                byte[] data = this.connection.SendAndReceive(buffer, 8);

                if (data != null && data.Length >= 8)
                {
                    byte[] sysFlag = new byte[4];
                    for (int i = 0; i < 4; i++) { sysFlag[i] = data[2 + i]; }

                    return sysFlag; //Byte0,1,2,Byte3


                }
                else { return null; }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public Td3166_SysConfig ReadSystemFlag2()
        {
            #region sendCommand
            try
            {
                byte[] buffer = new Byte[7] 
                    {81, 33, 0, 0, 0, 0, 163};
                for (int i = 0; i < 4; i++) { buffer[2 + i] = 00; }

                byte[] data = this.connection.SendAndReceive(buffer, 8);

                if (data != null && data.Length >= 8)
                {
                    byte[] sysFlag = new byte[4];
                    Td3166_SysConfig td3166SysConfig = new Td3166_SysConfig();
                    for (int i = 0; i < 4; i++) { sysFlag[i] = data[2 + i]; }
                    // Each field is a masked and shifted bit group. For example byte 0 = 0x35
                    // (binary 00110101) gives AbnormalIndicator 1, HRV 0, IOT 1, Language 3,
                    // AutoSend 0 and VoiceChip 0.
                    td3166SysConfig.AbnormalIndicator = sysFlag[0] & 0x01;
                    td3166SysConfig.HRV = (sysFlag[0] & 0x02) >> 1;
                    td3166SysConfig.IOT = (sysFlag[0] & 0x0C) >> 2;
                    td3166SysConfig.Language = (sysFlag[0] & 0x30) >> 4;
                    td3166SysConfig.AutoSend = (sysFlag[0] & 0x40) >> 6;
                    td3166SysConfig.VoiceChip = (sysFlag[0] & 0x80) >> 7;
                    td3166SysConfig.CycleMode = sysFlag[1] & 0x01;
                    td3166SysConfig.WaveformReadout = (sysFlag[1] & 0x02) >> 1;
                    td3166SysConfig.DateFormat = (sysFlag[1] & 0x04) >> 2;
                    td3166SysConfig.TimeFormat = (sysFlag[1] & 0x08) >> 3;
                    // Voice is the three-bit group in bits 4 to 6 of byte 1. Byte 2 adds only bits
                    // 3 and 4, and byte 3 of the flags is not decoded.
                    td3166SysConfig.Voice = (sysFlag[1] & 0x70) >> 4;
                    td3166SysConfig.DualLanguage = (sysFlag[1] & 0x80) >> 7;
                    td3166SysConfig.IoTShow = (sysFlag[2] & 0x08) >> 3;
                    td3166SysConfig.cuff = (sysFlag[2] & 0x10) >> 4;
                    
                    return td3166SysConfig; 
                }
                else { return null; }
            }
            catch (Exception ex) { throw ex; }
            #endregion
        }


        /// <summary>
        /// The count is little-endian, as the index GetRecord sends: reply byte 2 is the low byte.
        /// For example 0x2C, 0x01 gives 300.
        /// </summary>
        public int GetRecordCount()
        {
            #region sendCommand
            byte[] buffer = new Byte[7] 
                    {81, 43, 00, 00, 00, 00, 163};
            try
            {
                byte[] data = connection.SendAndReceive(buffer, 8);
                // A reply shorter than four bytes throws IndexOutOfRangeException, which the catch
                // rethrows.
                return data[3] * 256 + data[2];

            }
            catch (Exception ex) { throw ex; }
            #endregion
        }

        /// <summary>
        /// Sends command 112 (0x70) with four fixed argument bytes and discards the reply, so only
        /// an exception from the connection signals failure.
        /// </summary>
        public void UnLock()
        {
            #region sendCommand
            byte[] buffer = new Byte[7] 
                    {81, 112, 0x34, 0x12, 0x78, 0x56, 163};
            try
            {
                byte[] data = connection.SendAndReceive(buffer, 8);

            }
            catch (Exception ex) { throw ex; }
            #endregion
        }

        #region GPRS Function(Set/Get)
        public string GetAPN()
        {
            #region GetAPN()
            //81 80 05 01 XXXXXXXXXXXXXXXXXXXX S
            //51 80 .. .. D0 D1 ... D15 S
            //Hi :: D15 - D0
            //81 80 06 01 XXXXXXXXXXXXXXXXXXXX S
            //51 80 .. .. D16 D17 ... D31 S
            //Lo :: D31 - D16
            byte[] buffer_hi;
            byte[] buffer_lo;
            string APN = string.Empty;
            try
            {
                // Sub-command 0x05 returns the first 16 APN bytes at reply positions 4 to 19 and
                // 0x06 returns the next 16, so the full APN is up to 32 characters. Zero bytes are
                // skipped rather than ending the string. Each remaining byte becomes one char by
                // its numeric value.
                buffer_hi = new byte[21] 
                    {0x51, 0x80, 0x05, 0x01, 
                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                       0xA3};

                byte[] data = connection.SendAndReceive(buffer_hi, 22);
                for (int i = 0; i < 0x10; i++)
                {
                    if (data[i + 4] != 0x00)
                    {
                        APN += Convert.ToChar(data[i + 4]);
                    }
                }


                buffer_lo = new byte[21] 
                        {0x51, 0x80, 0x06, 0x01, 
                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                        0xA3};
                data = connection.SendAndReceive(buffer_lo, 22);
                for (int i = 0; i < 0x10; i++)
                {
                    if (data[i + 4] != 0x00)
                    {
                        APN += Convert.ToChar(data[i + 4]);
                    }
                }

                return APN;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public string GetPINCode()
        {
            #region GetAPNPin()
            //81 80 07 01 XXXXXXXXXXXXXXXXXXXX S
            //51 80 .. .. D0 D1 ... D15 S
            byte[] buffer;
            string PINCode = string.Empty;
            try
            {
                // Sub-command 0x07 holds the PIN in one 16-byte field, and zero bytes are skipped
                // as in GetAPN. SetPINCode writes the same field but accepts at most 8 characters.
                buffer = new byte[21] 
                        {0x51, 0x80, 0x07, 0x01,
                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                        0xA3};

                byte[] data = connection.SendAndReceive(buffer, 22);
                for (int i = 0; i < 0x10; i++)
                {
                    if (data[i + 4] != 0x00)
                    {
                        PINCode += Convert.ToChar(data[i + 4]);
                    }
                }
                return PINCode;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }


        public void SetAESKey(string aesKey)
        {
            #region SetAESKey
            //81 81 36 47 k1 k2 k3 … … k16 S
            //51 81 36 47 S
            byte[] buffer;
            string key = "";
            // aesKey is read as 32 hex digits, two per byte, and a longer string is rejected here.
            // A shorter one makes Substring throw ArgumentOutOfRangeException in the loop, and a
            // non-hex pair makes Convert.ToByte throw FormatException; both are rethrown.
            if (aesKey.Length > 32) { throw new Exception("Exceed the length limit"); }




            try
            {
                buffer = new byte[21] {
                    0x51, 0x81, 0x36, 0x47,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3};
                // For example "0A1B..." puts 0x0A and 0x1B in frame bytes 4 and 5, up to byte 19
                // for the sixteenth pair. The reply is not examined.
                for (int i = 1; i < 17; i++)
                {
                    key = aesKey.Substring((i - 1) * 2, 2);
                    buffer[i + 3] = Convert.ToByte(key, 16);
                }

                byte[] data = connection.SendAndReceive(buffer, 22);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public string GetAesKey()
        {
            #region Get AES Key
            //81 80 36 47 S
            //51 80 36 47 d1 d2 d3 … … d16 S
            byte[] buffer;
            string result = string.Empty;

            // Uses the same fixed argument bytes 0x36, 0x47 as SetAESKey but command 0x80. Reply
            // bytes 4 to 19 become 32 uppercase hex digits, the form SetAESKey accepts, so a key
            // read here can be written back unchanged.
            buffer = new byte[21] {
                   0x51, 0x80, 0x36, 0x47,
                   0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                   0xA3};
            try
            {
                byte[] data = connection.SendAndReceive(buffer, 22);

                for (int i = 1; i < 17; i++)
                {
                    result += data[i + 3].ToString("X2");
                }


                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public byte[] ReadEEPROM(Byte lowByteAddress, Byte highByteAddress)
        {
            #region 
            //81 82 lo hi 00 … 00 S
            //51 82 lo hi d0 d1 … d15 CS-lo CS-hi S
            byte[] buffer, data_temp;
            // On success data is replaced by the whole reply, so the caller gets all 22 bytes,
            // with the 16 data bytes at positions 4 to 19.
            byte[] data = new byte[15];
            int checksum_temp = 0;
            byte cs_lo, cs_hi;
            buffer = new byte[21] 
                { 0x51, 0x82, lowByteAddress, highByteAddress, 
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3
            };
            try
            {
                data_temp = connection.SendAndReceive(buffer, 22);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #region checksum
            // The checksum adds the eight words in reply bytes 4 to 19, each with the odd byte
            // high, and compares the result with reply bytes 2 (low) and 3 (high). For example
            // words 0x0102 and 0x0003 with the rest zero sum to 0x0105, so byte 2 must be 0x05 and
            // byte 3 must be 0x01. A mismatch throws CheckSumException.
            for (int i = 2; i < 10; i++)
            {
                checksum_temp += data_temp[i * 2 + 1] * 0x100 + data_temp[i * 2];
            }
            // Masking keeps only the low 16 bits of the sum, which can be wider: eight words of
            // 0xFFFF add up to 0x7FFF8.
            cs_lo = Convert.ToByte(checksum_temp & 0xff);
            cs_hi = Convert.ToByte((checksum_temp & 0xff00) >> 0x08);

            if ((cs_lo == data_temp[2]) && (cs_hi == data_temp[3]))
            {
                data = data_temp;
            }
            else
            {
                throw new CheckSumException();
            }
            #endregion
            return data;


            #endregion
        }

        /// <summary>
        /// content must be exactly 16 bytes. Any other length returns false without sending
        /// anything. True requires a 22-byte reply that starts 0x51, 0x83.
        /// </summary>
        public bool writeEEPROM(Byte lowByteAddress, Byte highByteAddress, Byte[] content)
        {
            #region
            //81 83 lo hi d0 d1 … d15 S
            //51 83 S
            byte[] buffer, data_temp;
            bool bResult = false;
            if (content.Length != 0x10) { return bResult; }
            buffer = new byte[21] 
                { 0x51, 0x83, lowByteAddress, highByteAddress, 
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3
            };
            // The address goes in bytes 2 and 3, low byte first, and the content fills bytes 4 to
            // 19.
            for (int i = 0; i < 0x10; i++) { buffer[i + 4] = content[i]; }
            try
            {
                data_temp = connection.SendAndReceive(buffer, 22);

                if ((data_temp.Length == 22) && (data_temp[0] == 0x51) && (data_temp[1] == 0x83))
                {
                    bResult = true;
                }
                return bResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            #endregion
        }

        /// <summary>
        /// Splits the APN over the same two 16-byte blocks that GetAPN reads: bytes 0..15 go to
        /// sub-command 0x05 and bytes 16..31 go to 0x06, zero-padded. Both replies must start 0x51,
        /// 0x81 for the method to return true.
        /// </summary>
        public bool SetAPN(string APN)
        {
            #region SetAPN
            //81 80 05 01 XXXXXXXXXXXXXXXXXXXX S
            //51 80 .. .. D0 D1 ... D15 S

            //81 80 06 01 XXXXXXXXXXXXXXXXXXXX S
            //51 80 .. .. D16 D17 ... D31 S

            byte[] buffer_hi;
            byte[] buffer_lo;
            byte[] data_hi;
            byte[] data_lo;
            byte[] APN_temp;
            bool result = false;
            int i;
            // The 32-character limit applies to the string. The bytes sent are whatever
            // ConvertStringToByte returns, cut to 32 by the two loops below.
            if (APN.Length > 0x20)
            {
                throw new Exception("Exceed the length limit");
            }
            APN_temp = MeterCmdUtil.ConvertStringToByte(APN);

            buffer_hi = new byte[21] 
                { 0x51, 0x81, 0x05, 0x01, 
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3  
            };

            for (i = 0; i < 0x10; i++)
            {
                if (i < APN_temp.Length) { buffer_hi[i + 4] = APN_temp[i]; }
                else { buffer_hi[i + 4] = 0x00; }
            }

            buffer_lo = new byte[21] 
                { 0x51, 0x81, 0x06, 0x01, 
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3  
            };
            for (i = 0; i < 0x10; i++)
            {
                // For an APN of 16 bytes or fewer the bound is zero or negative, so this block is
                // all zeros and clears any old second half. A 20-byte APN puts bytes 16 to 19
                // here, followed by zeros.
                if (i < APN_temp.Length - 16) { buffer_lo[i + 4] = APN_temp[i + 16]; }
                else { buffer_lo[i + 4] = 0x00; }
            }
            try
            {
                // Both blocks are sent in order with command 0x81 and the sub-commands GetAPN
                // reads with 0x80. If the second send throws, the first half has already been
                // written.
                data_hi = connection.SendAndReceive(buffer_hi, 22);
                data_lo = connection.SendAndReceive(buffer_lo, 22);

                if ((data_hi.Length == 22) && (data_hi[0] == 0x51) && (data_hi[1] == 0x81)
                    && (data_lo.Length == 22) && (data_lo[0] == 0x51) && (data_lo[1] == 0x81))
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public bool SetPINCode(string PINCode)
        {
            #region SetAPNPinCode
            //81 80 07 01 XXXXXXXXXXXXXXXXXXXX S
            //51 80 .. .. D0 D1 ... D15 S
            byte[] buffer, data;
            byte[] pin_temp;
            bool result = false;

            // Accepts at most 8 characters, zero-padded to the 16-byte field of sub-command 0x07.
            // Returns true only for a 22-byte reply that starts 0x51, 0x81.
            if (PINCode.Length > 0x08)
            {
                throw new Exception("Exceed the length limit");
            }

            pin_temp = MeterCmdUtil.ConvertStringToByte(PINCode);
            buffer = new byte[21] 
                { 0x51, 0x81, 0x07, 0x01, 
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3  
            };
            for (int i = 0; i < 0x10; i++)
            {
                if (i < pin_temp.Length) { buffer[i + 4] = pin_temp[i]; }
                else { buffer[i + 4] = 0x00; }
            }
            try
            {
                data = connection.SendAndReceive(buffer, 22);
                if ((data.Length == 22) && (data[0] == 0x51) && (data[1] == 0x81))
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            #endregion
        }

        /// <summary>
        /// Sends a command with fixed argument bytes 0x58, 0x69. Returns true only for a 22-byte
        /// reply that starts 0x51, 0x81.
        /// </summary>
        public bool CalcPage2Chksum()
        {
            #region
            //81 81 58 69 S
            //51 81 S
            byte[] buffer, data;
            bool result = false;
            buffer = new byte[21] 
                { 0x51, 0x81, 0x58, 0x69,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0xA3
            };

            try
            {
                data = connection.SendAndReceive(buffer, 22);
                if ((data.Length == 22) && (data[0] == 0x51) && (data[1] == 0x81))
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion

        }




        public void SetGateWayTypeID(string gateWayType, string gatewayID)
        {
            #region
            //81 16 1 0 S
            //51 16 1 -- D0 D1 … DFF ..S   [write cmd to  buffer]

            //81 17 1 0 (8 ASCII code for Gateway Type),(16 ASCII code for Gateway Encoding) (112 padding bytes)[write cmd]
            //51 17 1 0 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F (28bytes) (Gyraetor ID 16bytes) (1 byte 42) (1 byte 46) (1 byte 48) (1 byte 4C)
            byte[] readBuffer;
            byte[] data;
            byte[] writeBuffer;

            // The strings are converted before the length check below, which limits the type to 8
            // characters.
            byte[] inputGateWayType = MeterCmdUtil.ConvertStringToByte(gateWayType);
            byte[] inputGatewayEncoding = MeterCmdUtil.ConvertStringToByte(gatewayID);
            // The ID field holds 16 bytes, so a longer ID is rejected.
            if ((gateWayType.Length > 0x08) || (gatewayID.Length > 0x10))
            {
                throw new Exception("Exceed the length limit");
            }


            // Block 1 is read first with command 0x16, so the rest of it can be copied into the
            // write that follows.
            readBuffer = new byte[133] {
                0x51, 0x16, 1, 0,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0xA3};

            try
            {
                data = connection.SendAndReceive(readBuffer, 134);

            }
            catch (Exception ex)
            {
                throw ex;
            }

            // The write uses command 0x17 on the same block: the type goes in bytes 4 to 11 and
            // the ID in bytes 12 to 27.
            writeBuffer = new byte[133] {
                0x51, 0x17, 1, 0,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0xA3};

            try
            {
                for (int i = 0; i < 8; i++)
                {
                    if (i > inputGateWayType.Length - 1)
                    {
                        // Short values are padded with spaces (0x20), not zeros; for example type
                        // "AB" gives A, B and six 0x20 bytes.
                        writeBuffer[i + 4] = 0x20;
                    }
                    else
                    {
                        writeBuffer[i + 4] = inputGateWayType[i];
                    }
                }

                for (int i = 0; i < 0x10; i++)
                {
                    if (i > inputGatewayEncoding.Length - 1)
                    {
                        writeBuffer[i + 4 + 8] = 0x20;
                    }
                    else
                    {
                        writeBuffer[i + 4 + 8] = inputGatewayEncoding[i];
                    }
                }

                // Bytes 28 to 131 (0x1C to 0x83) are copied from the read reply at the same
                // positions, so the rest of the block is kept. A read reply shorter than 132 bytes
                // throws IndexOutOfRangeException, which is rethrown below.
                for (int i = 0x1c; i < 0x84; i++)
                {
                    writeBuffer[i] = data[i];
                }
                writeBuffer[0x84] = 0xA3;
                // The write reply is stored but not checked, so only an exception signals failure.
                data = connection.SendAndReceive(writeBuffer, 134);

            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public Td3261_GPRSConfig GetGateWayTypeID()
        {
            #region
            //81 16 1 0 S
            //51 16 1 -- D0 D1 … DFF ..S
            byte[] buffer;
            byte[] data;
            Td3261_GPRSConfig gprsConfig = new Td3261_GPRSConfig();

            buffer = new byte[133] {
                0x51, 0x16, 1, 0,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0xA3};


            try
            {
                data = connection.SendAndReceive(buffer, 134);

                // The type comes from bytes 4 to 11 and the ID from bytes 12 to 27, one char per
                // byte with no trimming. The space padding written by SetGateWayTypeID therefore
                // stays in the strings.
                for (int i = 4; i < 4 + 8; i++)
                {
                    gprsConfig.GateWayType += Convert.ToChar(data[i]);
                }

                for (int i = 4 + 8; i < 4 + 8 + 0x10; i++)
                {
                    gprsConfig.GateWayID += Convert.ToChar(data[i]);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return gprsConfig;
            #endregion
        }

        public void SetURL(URLEnum URLType, string URL)
        {
            #region
            //81 23 2 0 S
            if (URL.Length > 128) { throw new Exception("Exceed the length limit"); }
            byte[] buffer;
            byte[] data;
            byte[] url_temp = MeterCmdUtil.ConvertStringToByte(URL);
            buffer = new byte[133] {
                   0x51, 0x17, 1, 0,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0xA3};
            // URLType sets the block number in byte 2 of a command 0x17 write. There is no read
            // first, unlike SetGateWayTypeID, so bytes 4 to 131 are all replaced.
            buffer[2] = (byte)URLType;
            // The loop index is 1-based: URL byte i-1 goes to frame byte i+3, and positions past
            // the string length are zeroed. For example a 10-character URL fills bytes 4 to 13 and
            // zeros 14 to 131. The reply is not checked.
            for (int i = 1; i < 128 + 1; i++)
            {
                if (i > URL.Length)
                {
                    buffer[i + 3] = 0x00;
                }
                else
                {
                    buffer[i + 3] = url_temp[i - 1];
                }
            }

            try
            {
                data = connection.SendAndReceive(buffer, 134);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        public string GetURL(URLEnum URLType)
        {
            #region
            //81 16 2 0 S

            byte[] buffer;
            byte[] data;
            string URL = string.Empty;
            buffer = new byte[133] {
                    0x51, 0x16, 1, 0,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0xA3};
            // Reads the block chosen by URLType with command 0x16, the read counterpart of
            // SetURL's 0x17.
            buffer[2] = (byte)URLType;

            try
            {
                data = connection.SendAndReceive(buffer, 134);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Stops at the first zero byte, unlike GetAPN, which skips zeros. A URL written by
            // SetURL therefore reads back without its zero padding, and at most 128 characters
            // come back.
            for (int i = 4; i < 132; i++)
            {
                if (data[i] == 0x00) { break; }
                URL += Convert.ToChar(data[i]);
            }
            return URL;
            #endregion
        }


        #endregion
    }


    /// <summary>
    /// Holds the fields ReadSystemFlag2 unpacks from the flag bytes. They are plain ints with no
    /// range check, but ReadSystemFlag2 fills each with 0 or 1, except IOT and Language (0 to 3)
    /// and Voice (0 to 7).
    /// </summary>
    public class Td3166_SysConfig
    {
        private int _AbnormalIndicator;
        private int _HRV;
        private int _IOT;
        private int _Language;
        private int _AutoSend;
        private int _VoiceChip;
        private int _CycleMode;
        private int _WaveformReadout;
        private int _DateFormat;
        private int _TimeFormat;
        private int _Voice;
        private int _DualLanguage;
        private int _IoTShow;
        private int _cuff;

        public int AbnormalIndicator
        {
            get { return _AbnormalIndicator; }
            set { _AbnormalIndicator = value; }
        }

        public int HRV
        {
            get { return _HRV; }
            set { _HRV = value; }
        }

        public int IOT
        {
            get { return _IOT; }
            set { _IOT = value; }
        }

        public int Language
        {
            get { return _Language; }
            set { _Language = value; }
        }

        public int AutoSend
        {
            get { return _AutoSend; }
            set { _AutoSend = value; }
        }

        public int VoiceChip
        {
            get { return _VoiceChip; }
            set { _VoiceChip = value; }
        }

        public int CycleMode
        {
            get { return _CycleMode; }
            set { _CycleMode = value; }
        }

        public int WaveformReadout
        {
            get { return _WaveformReadout; }
            set { _WaveformReadout = value; }
        }

        public int DateFormat
        {
            get { return _DateFormat; }
            set { _DateFormat = value; }
        }

        public int TimeFormat
        {
            get { return _TimeFormat; }
            set { _TimeFormat = value; }
        }

        public int Voice
        {
            get { return _Voice; }
            set { _Voice = value; }
        }

        public int DualLanguage
        {
            get { return _DualLanguage; }
            set { _DualLanguage = value; }
        }

        public int IoTShow
        {
            get { return _IoTShow; }
            set { _IoTShow = value; }
        }

        public int cuff
        {
            get { return _cuff; }
            set { _cuff = value; }
        }
        
    }
}
