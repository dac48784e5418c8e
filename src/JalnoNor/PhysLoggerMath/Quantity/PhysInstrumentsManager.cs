/*
 * Identifies quantity kinds by a one-byte class id and lists the ids known to the program, to the
 * community server and to the user's data folder. ClassIDs pairs the byte with a display name.
 * Built-in ids come from the Defined enum, where several names share one value, and NameOf picks
 * the first declared name for each. GenericClassIDs carries ids and names read from data instead
 * of the enum. Implicit conversions let a ClassIDs be compared with, or used as, a Defined value
 * or a byte.
 */
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// Takes its id and name from data rather than from Defined, so ToString gives that name even
    /// when the byte matches a Defined value.
    /// </summary>
    public class GenericClassIDs : ClassIDs
    {
        public string DataRoot { get; set; } = null;
        public GenericClassIDs(byte id, string name)
        {
            _value = id;
            _str = name;
        }

        public GenericClassIDs(byte id, string name, string root) :this(id,name)
        {
            DataRoot = root;
        }
    }



    public class ClassIDs
    {
        /// <summary>
        /// Some bytes carry no name, for instance 29 and 36. The aliases add no new values, so
        /// listing by value gives each value once.
        /// </summary>
        public enum Defined : byte
        {
            Unknown = 0,
            BinaryComparator = 1,
            BinaryAdder = 2,
            BinaryMultiplier = 3,
            BinaryDivider = 4,
            Exponent = 5,
            SawToothGenerator = 6,
            SquarePulseGenerator = 7,
            PID = 8,
            DACOutput = 9,
            ADCInput = 10,
            RGBOutput = 11,
            ClockTime = 12,
            ColorLCD = 13,
            ColorLCDOutput = 14,
            Constant = 15,
            GasFlowMeter = 16,
            SoftLoggerTerminalQuantity = 17,
            GenericI2CQuantity = 18,
            UIExtensionUnit = 19,
            UIExtensionComQuantity = 20,
            UserControlledQuantity = 21,
            ToggleSwitch = 22,
            VerticalSlider = 23,
            HorizontalSlider = 24,
            RotarySlider = 25,
            PushButton = 26,
            CloudHeader = 27,
            PhysCloudQuantity = 28,
            
            EdgeCounter = 30 ,
            _4PointDifferentiation =  31 ,
            Integrate = 32,
            SineGenerator = 33,
            Latch = 34,
            StepperMotorManagementQuantity =  35,
            Absolute = 37,
            Range = 38,
            PhysWattChannelVoltage = 39,
            PhysWattChannelCurrent = 40,
            PhysWattChannelPower = 41,
            PhysWattManager = 42,
            PhysWattChannelRelay = 43,
            LinearInterpolator = 44,
            LowPassFilter = 45,
            PhysLogger =  46,
            StepperMotorSpeedQuantity =  48,
            StepperMotorDisplacementQuantity =  49,
            LinearStageX =  50,
            LinearStageY =  51,
            TriangularWaveGenerator = 55,
            ManualQuantityValue = 61,

            // Other names the program uses for the values above.
            BIN_COMP = BinaryComparator,
            add = BinaryAdder,
            PROD = BinaryMultiplier,
            QUOTIENT = BinaryDivider,
            POWER = Exponent,
            genSawtooth = SawToothGenerator,
            SawToothGeneratorQuantity = SawToothGenerator,
            SawToothWaveGenerator = SawToothGenerator,
            genSquare = SquarePulseGenerator,
            SqrPulseGeneratorQuantity = SquarePulseGenerator,
            SquareWaveGenerator = SquarePulseGenerator,
            DAC = DACOutput,
            VoltageIn = ADCInput,
            PhysThermADC = ADCInput,
            HWTIME_REGISTER = ClockTime,
            NonHWLTQ = SoftLoggerTerminalQuantity,
            UIExtensionDevice = UIExtensionUnit,
            TerminalQuantity = UserControlledQuantity,
            ToggleButton = ToggleSwitch,
            VSlider = VerticalSlider,
            HSlider = HorizontalSlider,
            PhysCloudDevice = CloudHeader,
            EDGE_COUNTER = EdgeCounter,
            genSin = SineGenerator,
            SineGeneratorQuantity = SineGenerator,
            PhysWattPowerSupplyDevice = PhysWattManager,
            PhysWattRelayControl = PhysWattChannelRelay,
            LOWPASS_FILTER = LowPassFilter,
            StepperMotorPositionQuantity = StepperMotorDisplacementQuantity,
            Location = StepperMotorDisplacementQuantity,
            Speed = StepperMotorManagementQuantity,
            genTri = TriangularWaveGenerator,
            TriangularGeneratorQuantity = TriangularWaveGenerator,
            ManuallyChangableQuantity = ManualQuantityValue,

            SUB = 62,
            BAND = 63,
            BOR = 64,
            BXOR = 65,
            BNOT = 66,
            EQUALS = 67,
            CLOG = 68,
            BOOLSWITCH = 69,
            ALTERNATOR = 70,
            SAMPLE_AND_HOLD = 71,
            ButterworthLowpass = 72,
            DifferentiatorButterworth = 73,
            CombineLinear = 74,
            FrequencyCounter = 75,
            Generator = 76,
            FunctionPreviewTime = 77,
            SliderControl = UserControlledQuantity,
            RunTime = 79,
            TerminalTime = 80,
            NonHWQuantity = 81,
            X = 82,
            Y = 83,
            Z = 84,
            Length = 85,
            Output = 86,
            Reference = 87,
            IP = 88,
            Velocity = 89,
            VeloPlus = 90,
            VeloMinus = 91,
            Accelero = 92,
            AcceleroPlus = 93,
            AcceleroMinus = 94,
            Temperature = 95,
            Light = 96,
            AudioLevel = 97,
            SoundAmplitude = 98,
            ArduinoReader = 99,
            IProbeConvertedQuantity = 100,
            PhysGate = 101,
            PhysHall = 102,
            PhysTherm = 103,
            TThermocoupleThermistor = 104,
            RH_Constant = 105,
            PhysCloudWifiDevice = 106,
            UIExtensionPage = 107,
            Power = StepperMotorSpeedQuantity,
        }

        /// <summary>
        /// Any byte maps to a Defined, even one with no name, because enum casts don't check the
        /// value.
        /// </summary>
        public Defined ID { get { return (Defined)_value; } }


        /// <summary>
        /// Leaves _value at 0 and _str empty for subclasses that set them directly.
        /// </summary>
        protected ClassIDs()
        {
        }

        public ClassIDs(Defined id)
        {
            _value = (byte)id;
            _str = NameOf(id);
        }

        private static Dictionary<byte, string> _names = null;
        /// <summary>
        /// The name first declared for the value. Several names of Defined share a value, and
        /// Enum.ToString may give any of them.
        /// </summary>
        public static string NameOf(Defined id)
        {
            // The value-to-name map is built on first use and reused. Fields are visited in
            // metadata order, so for value 2 the name BinaryAdder wins over add. A value with no
            // field, such as 29, falls back to its number as text.
            if (_names == null)
            {
                var names = new Dictionary<byte, string>();
                foreach (var f in typeof(Defined).GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.MetadataToken))
                    if (!names.ContainsKey((byte)(Defined)f.GetValue(null)))
                        names[(byte)(Defined)f.GetValue(null)] = f.Name;
                _names = names;
            }
            return _names.TryGetValue((byte)id, out string name) ? name : ((byte)id).ToString();
        }

        protected string _str = "";
        protected  byte  _value = 0;

        public override string ToString()
        {
            return _str;
        }

        /// <summary>
        /// Only a byte or a Defined can be equal; another ClassIDs with the same value is not.
        /// Comparisons elsewhere use == with a Defined, which converts this object to Defined and
        /// compares the values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj is byte)
                return (byte)obj == _value;
            if (obj is Defined)
                return (byte)((Defined)obj) == _value;
            return false;
        }


        /// <summary>
        /// Each conversion creates a new object whose name comes from NameOf.
        /// </summary>
        public static implicit operator ClassIDs(Defined id)
        {
            return new ClassIDs(id);
        }

        /// <summary>
        /// Converting to byte or Defined returns the stored value without a lookup; a
        /// GenericClassIDs byte outside Defined still converts, giving an unnamed enum value.
        /// </summary>
        public static implicit operator byte(ClassIDs id)
        {
            return id._value;
        }

        public static implicit operator Defined(ClassIDs id)
        {
            return (Defined) id._value;
        }


    }


    public static class ClassIDsMethods
    {
        /// <summary>
        /// Each node of the server's answer becomes one id, built from its ID and code name
        /// arguments. An ID outside 0 to 255, or one that isn't a number, makes byte.Parse throw,
        /// and no list is returned.
        /// </summary>
        static public List<GenericClassIDs> GetCommunityClassIDs() 
        { 
            
            return DataSaver.Parse(SharedResources.GetResponseFromCommunityServer("community ids", false)).Nodes.Select(qn => new GenericClassIDs(byte.Parse(qn.Args["ID"]), qn.Args["code name"])).ToList();


        }

        static public List<ClassIDs> GetReservedClassIDs()
        {
            List<ClassIDs> ids = new List<ClassIDs>();

            // Tries every value from 0 to 254 and keeps those Defined names, so each aliased value
            // appears once and Unknown (0) is included.
            for(int i=0;i<255;i++)
            {
                if (Enum.IsDefined(typeof(ClassIDs.Defined), (byte)i))
                    ids.Add((ClassIDs.Defined)(byte)i);

            }
            return ids;
        } 
        static public List<ClassIDs> GetUserClassIDs(SharedResources themedResources)
        {
            List<ClassIDs> ids = new List<ClassIDs>();
            String path = System.IO.Path.Combine(themedResources.GetDataLocationRoot(), "quantities");
            // Each subfolder of "quantities" counts only if it holds qDef.plf with a "quantity"
            // head.
            themedResources.ConfirmDirectoryExists(path);
            // Only the immediate subfolders are listed.
            var all = System.IO.Directory.GetDirectories(path);
            foreach(var dir in all)
            {
                var target = System.IO.Path.Combine(dir, "qDef.plf" );
                if (!System.IO.File.Exists(target))
                    continue;
                // The folder name is ignored: the id and name come from the file's ID and code
                // name arguments. If building the id throws, the empty catch skips that folder.
                var props = DataSaver.Read(target);
                // The head is matched case-insensitively, so Quantity and QUANTITY both count.
                if (props.TagHead.ToLower() == "quantity")
                {
                    try
                    {
                        ids.Add(new GenericClassIDs(byte.Parse(props.Args["ID"]), props.Args["code name"]));
                    }
                    catch { }
                }
            }
            return ids;
        }
    }
}
