namespace TeldaLor.PcLink.Config {
    /// <summary>The library builds that PcLinkLibSetting.Version can select.</summary>
    public enum PcLinkLibVer {
        EndUser,
    }
}
