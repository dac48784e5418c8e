using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// A configured input quantity: ConfigureHardware sets the device up and MainQuantity is the
    /// quantity to show.
    /// </summary>
    public interface IQuantityConfigurationInfo
    {
        LoggerTerminalQuantity MainQuantity { get; }
        void ConfigureHardware();
    }
}
