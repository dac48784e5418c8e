using JalnoNor.PhysLoggerMath;
using static JalnoNor.SerialInstrumentFinder;

namespace JalnoNor.Hardware
{
    /// <summary>
    /// Represents a virtual PhysLogger hardware setup, backed by a simulated machine whose serial output is read through a listener stream.
    /// </summary>
    public class VirtualPhysLoggerHW : PhysLoggerHW
    {
        protected override string tag => "VHW";
        private VirtualPhysLoggerHW(SharedResources themedResources, ArduinoStream stream, PhysLoggerMachine machine, Device? baseDevice) : base(themedResources, stream, baseDevice)
        {
            Machine = machine;
        }
        /// <summary>
        /// The only way to build one, so the stream always reads from the same machine that Machine
        /// exposes.
        /// </summary>
        public static VirtualPhysLoggerHW Create(SharedResources themedResources, Device? baseDevice = null)
        {
            PhysLoggerMachine vMachine = new();
            // The listener wraps the simulated machine's serial side, so the base class reads it
            // like a real device.
            return new VirtualPhysLoggerHW(themedResources, new ListenerStream(vMachine.Serial), vMachine, baseDevice);
        }
        public PhysLoggerMachine Machine { get; set; }
    }
}
