/*
 * Base reader type with two subclasses, each adding one settable property: a
 * LoggerTerminalQuantity or a SerialInstrumentFinder.Device.
 */
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Hardware;

public class DM3608Reader
{
    public DM3608Reader()
    {
    }
}

public class PhysInstrument_DM3608Reader : DM3608Reader
{
    public PhysInstrument_DM3608Reader()
    {
    }

    public LoggerTerminalQuantity Quantity { get; set; }
}

public class Serial_DM3608Reader : DM3608Reader
{
    public Serial_DM3608Reader()
    {
    }

    public SerialInstrumentFinder.Device Device { get; set; }
}
