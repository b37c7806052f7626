using System;

namespace TeldaLor.PcLink.Exceptions {
    /// <summary>The meter answered with another command or without the 0xA5 end byte (meter忙線中).</summary>
    public class MeterCommandException : Exception {
    }
}
