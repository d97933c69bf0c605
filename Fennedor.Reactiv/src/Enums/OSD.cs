namespace Fennedor.Reactiv.Enums
{
    /// <summary>
    /// How an OSD command of the display is shown on the OSD settings page: a slider over a range
    /// of values, a choice from a list, or a single button.
    /// </summary>
    public enum CommandTypeEnums
    {
        Slider,
        Enumerable,
        SingleCommand
    }

    /// <summary>
    /// The auxiliary port of the ShadowSense bar that is wired to the display's serial line.
    /// </summary>
    public enum PortIdEnums
    {
        Port0 = 0,
        Port1 = 1
    }

    /// <summary>
    /// Serial line speeds; the value is the rate in baud.
    /// </summary>
    public enum BaudRateEnums
    {
        Baud2400 = 2400,
        Baud4800 = 4800,
        Baud9600 = 9600,
        Baud19200 = 19200,
        Baud38400 = 38400,
        Baud57600 = 57600,
        Baud115200 = 115200
    }
}
