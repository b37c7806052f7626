namespace TeldaLor.PcLink.Meter.Record {
    /// <summary>儀器資訊, as the 0x24 command reports it.</summary>
    public class MeterInfo {
        private string projectNo;
        private string type;
        private int resolution;

        public MeterInfo(string projectNo, string type, int resolution) {
            this.projectNo = projectNo;
            this.type = type;
            this.resolution = resolution;
        }

        /// <value>Project number, four digits such as "3261"</value>
        public string ProjectNo {
            get { return projectNo; }
        }

        /// <value>Type letter</value>
        public string Type {
            get { return type; }
        }

        public int Resolution {
            get { return resolution; }
        }
    }
}
