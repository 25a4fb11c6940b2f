namespace CommProt
{
    /// <summary>
    /// Class (kind of quantity) of a measured value. INVALID is 0 and so is the default.
    /// </summary>
    public enum MVClass
    {
        INVALID = 0,
        Temperature,
        Humidity,
        Td,
        aw,
        Pressure,
        Velocity,
        CO2,
        CO2Raw,
        Specific,
        Global,
        FlowMeasurand,
        VolumeMeasurand,
        RPM,
        None
    }
}
