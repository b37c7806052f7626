namespace TeldaLor.PcLink.Meter.CmdHandler.Bloodpressure {
    /// <summary>SIM fields in the EEPROM blocks of high address 3 (0x82 read, 0x83 write); the value is the low address.</summary>
    public enum SIM1Enum : byte {
        PhoneNumber = 0x00,
    }

    /// <summary>SIM fields in the EEPROM blocks of high address 2 (checked read); the value is the low address.</summary>
    public enum SIM2Enum : byte {
        ICCID = 0x00,
    }

    /// <summary>
    /// SIM fields in the 16-byte blocks of high address 1 (0x80 read); the value is the low address.
    /// 0x05-0x07 hold the APN and PIN code.
    /// </summary>
    public enum SIM3Enum : byte {
        IMEI = 0x08,
    }
}
