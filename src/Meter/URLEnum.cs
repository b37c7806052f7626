namespace TeldaLor.PcLink.Meter {
    /// <summary>
    /// URL pages of the 133-byte configuration frame; the value is the page number sent in byte 2.
    /// Page 1 holds the gateway profile, so URL pages start at 2.
    /// </summary>
    public enum URLEnum : byte {
        URL1 = 0x02,
        URL2 = 0x03,
    }
}
