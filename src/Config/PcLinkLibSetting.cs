using System;

namespace TeldaLor.PcLink.Config {
    /// <summary>
    /// Holds build-time settings; Version is a compile-time constant that selects which library
    /// build is produced.
    /// </summary>
    class PcLinkLibSetting {
        /// <value>
        /// Decide which version LibPcLink.dll will be build.
        /// </value>
        public const PcLinkLibVer Version = PcLinkLibVer.EndUser;
    }
}
