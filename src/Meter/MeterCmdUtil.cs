using System;
using System.Text;

namespace TeldaLor.PcLink.Meter {
    /// <summary>Byte helpers shared by the connection, the meters and the records.</summary>
    public static class MeterCmdUtil {
        /// <summary>Returns a copy of cmd with one byte appended: the low byte of the sum of all its bytes.</summary>
        public static byte[] AppendOneByteCheckSumToCmd(byte[] cmd) {
            byte[] ret = new byte[cmd.Length + 1];
            Array.Copy(cmd, ret, cmd.Length);
            ret[cmd.Length] = CheckSum(cmd, cmd.Length);
            return ret;
        }

        /// <summary>True when the last byte of rxCmd is the low byte of the sum of the others.</summary>
        public static bool IsDoLastByteCheckSumSuccess(byte[] rxCmd) {
            if (rxCmd == null || rxCmd.Length == 0) {
                return false;
            }
            return rxCmd[rxCmd.Length - 1] == CheckSum(rxCmd, rxCmd.Length - 1);
        }

        private static byte CheckSum(byte[] data, int length) {
            int sum = 0;
            for (int i = 0; i < length; i++) {
                sum += data[i];
            }
            return (byte)(sum & 0xFF);
        }

        /// <summary>The bytes as upper-case hex digits, two a byte.</summary>
        public static string ConvertToHexString(byte[] data) {
            return Convert.ToHexString(data);
        }

        /// <summary>One ASCII byte a character.</summary>
        public static byte[] ConvertStringToByte(string s) {
            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>One ASCII byte a character, zero-padded or cut to length; all zeros for null.</summary>
        public static byte[] ConvertStringToByte(string s, int length) {
            byte[] ret = new byte[length];
            if (s != null) {
                byte[] bytes = ConvertStringToByte(s);
                Array.Copy(bytes, ret, Math.Min(bytes.Length, length));
            }
            return ret;
        }

        /// <summary>ASCII text of data from start up to, not including, end; it stops at the first zero byte.</summary>
        public static string getString(byte[] data, int start, int end) {
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < end && data[i] != 0x00; i++) {
                sb.Append((char)data[i]);
            }
            return sb.ToString();
        }
    }
}
