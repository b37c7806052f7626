namespace TeldaLor.PcLink.Meter {
    /// <summary>儀器型號, named "Td" plus the four-digit project number</summary>
    public enum MeterType {
        Td3018,
        Td3166,
        Td3213,
        Td3261,
    }
}
