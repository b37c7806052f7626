/*
 * Holds the build date of a meter's firmware as three strings, together with its major and minor
 * revision numbers. Every value is set by the constructor and can only be read afterwards.
 */
namespace TeldaLor.PcLink.Meter.Record {
    /// <summary>韌體資訊, as the 0x29 command reports it.</summary>
    public class FirmwareInfo {
        private string year;
        private string month;
        private string day;
        private int majorRev;
        private int minorRev;

        public FirmwareInfo(string year, string month, string day, int majorRev, int minorRev) {
            this.year = year;
            this.month = month;
            this.day = day;
            this.majorRev = majorRev;
            this.minorRev = minorRev;
        }

        /// <summary>
        /// The date parts are kept as the strings given, with no parsing or range check, so leading
        /// zeros stay as they came.
        /// </summary>
        public string Year {
            get { return year; }
        }

        public string Month {
            get { return month; }
        }

        public string Day {
            get { return day; }
        }

        /// <value>The major revision</value>
        public int FirmwareRev {
            get { return majorRev; }
        }

        public int MinorRev {
            get { return minorRev; }
        }
    }
}
