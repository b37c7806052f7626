namespace TeldaLor.PcLink.Meter.Record
{
    /// <summary>
    /// 單位
    /// </summary>
    public enum GlucoseUnitEnum : byte
    {
        /// <summary>
        /// 單位 mg/dl
        /// </summary>
        mgdL = 0x00,

        /// <summary>
        /// 單位 mmol/L
        /// </summary>
        mmolL = 0x01,
    }

    /// <summary>
    /// 單位
    /// </summary>
    public enum KetoneUnitEnum : byte
    {
        /// <summary>
        /// 單位 mmol/L
        /// </summary>
        mmolL = 0x01,
    }

    /// <summary>
    /// 單位
    /// </summary>
    public enum LACUnitEnum : byte
    {
        /// <summary>
        /// 單位 mmol/L
        /// </summary>
        mmolL = 0x01,
    }
    
    /// <summary>
    /// 單位 g/dL, mmol/L
    /// </summary>
    public enum HbUnitEnum : byte
    {
        /// <summary>
        /// g/dL
        /// </summary>
        gdL = 0x00,

        /// <summary>
        /// mmol/L
        /// </summary>
        mmolL = 0x01,
    }

    /// <summary>
    /// 單位
    /// </summary>
    public enum TGUnitEnum : byte
    {
        /// <summary>
        /// 單位 mg/dl
        /// </summary>
        mgdL = 0x00,

        /// <summary>
        /// 單位 mmol/L
        /// </summary>
        mmolL = 0x01,
    }

    /// <summary>
    /// Unit
    /// </summary>
    public enum UAUnitEnum : byte
    {
        /// <summary>
        /// Unit mg/dl
        /// </summary>
        mgdL = 0x00,

        /// <summary>
        /// Unit umol/L
        /// </summary>
        umolL = 0x01,
    }

    /// <summary>
    /// unit %
    /// </summary>
    public enum HCTUnitEnum : byte
    {
        /// <summary>
        /// unit %
        /// </summary>
        percentage = 0x00,
    }

    /// <summary>
    /// 血糖機紀錄的日期與時間格式
    /// 包括12小時制與24小時制
    /// </summary>
    public enum TimeExpressionEnum : byte
    {
        /// <summary>
        /// 24小時制
        /// </summary>
        Exp24 = 0x00,

        /// <summary>
        /// 12小時制
        /// </summary>
        Exp12 = 0x01,
    }

    /// <summary>
    /// 心電狀態
    /// </summary>
    public enum IHBStatusEnum
    {
        /// <summary>
        /// 正常
        /// </summary>
        Normal,
        /// <summary>
        /// 心動過速或過緩
        /// </summary>
        TachycardiaOrBradycardia,
        /// <summary>
        /// 心跳變化大
        /// </summary>
        VariedHeartRate,
        /// <summary>
        /// 可能有心房顫動
        /// </summary>
        AtrailFibrillation = 0x03
    }

    /// <summary>
    /// 使用者
    /// </summary>
    public enum MeterUserNo
    {
        /// <summary>
        /// None (系統預設為使用者 1)
        /// </summary>
        CurrentUser = 0x00,
        /// <summary>
        /// User 1
        /// </summary>
        User1 = 0x01,
        /// <summary>
        /// User 2
        /// </summary>
        User2 = 0x02,
        /// <summary>
        /// User 3
        /// </summary>
        User3 = 0x03,
        /// <summary>
        /// User 4
        /// </summary>
        User4 = 0x04,
    }

    /// <summary>
    /// 時間格式
    /// </summary>
    public enum TimeExpEnum
    {
        /// <summary>
        /// 24 小時制
        /// </summary>
        Exp24 = 0,

        /// <summary>
        /// 12 小時制
        /// </summary>
        Exp12 = 1,
    }

    /// <summary>
    /// Gender choices for weight scale records. No member has an explicit value, so the numbers
    /// come from declaration order: Female is 0, Male is 1 and NotDefined is 2. Unlike the unit and
    /// clock enums above, this one keeps the default int base type rather than byte.
    /// </summary>
    public enum WeightScaleGenderType
    {
        /// <summary>
        /// Female is 0, which is also the default value of this enum. An unset field or a zeroed
        /// value therefore reads as Female, not as NotDefined.
        /// </summary>
        Female,
        /// <summary>
        /// Male is 1 only because it is declared second. Inserting, removing or reordering members
        /// shifts this and every later number, which changes any value that has been stored or cast
        /// as a plain integer.
        /// </summary>
        Male,
        /// <summary>
        /// NotDefined is 2 and is the last member. A raw integer of 3 or more can still be cast to
        /// this enum without error, and it will then match none of the named members.
        /// </summary>
        NotDefined,
    }

    /// <summary>
    /// 測量類型
    /// </summary>
    public enum MeasurementType
    {
        /// <summary>
        /// 血糖
        /// </summary>
        BG = 1,
        /// <summary>
        /// 血壓
        /// </summary>
        BP = 2,
        /// <summary>
        /// 耳溫
        /// </summary>
        Ear = 60,
        /// <summary>
        /// 額溫
        /// </summary>
        Forhead = 61,
        /// <summary>
        /// 血氧
        /// </summary>
        SPO2 = 7,
        /// <summary>
        /// 秤重
        /// </summary>
        BW = 8,
    }

    /// <summary>
    /// 溫度類型
    /// </summary>
    public enum TemperatureType
    {
        /// <summary>
        /// 耳溫
        /// </summary>
        Ear,
        /// <summary>
        /// 額溫
        /// </summary>
        Forehead,
        /// <summary>
        /// 直腸溫
        /// </summary>
        Rectal,
        /// <summary>
        /// 腋溫
        /// </summary>
        Armpit,
        /// <summary>
        /// 物體表面溫度
        /// </summary>
        ObjectSurface,
        /// <summary>
        /// 室溫
        /// </summary>
        Room,
    }

    /// <summary>
    /// 血液檢體種類
    /// </summary>
    public enum BloodParameter1
    {
        /// <summary>
        /// General
        /// </summary>
        Gen,
    }

    /// <summary>
    /// 量測項目
    /// </summary>
    public enum BloodParameter2
    {
        /// <summary>
        /// 血糖
        /// </summary>
        Glucose,
    }
}
