using System;

namespace TeldaLor.PcLink.Exceptions {
    /// <summary>The checksum of a reply from the meter does not match its bytes.</summary>
    public class CheckSumException : Exception {
    }
}
