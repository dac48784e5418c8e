using System;
using System.Collections.Generic;
using System.Linq;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// The units a quantity of one type can be shown in, with the one selected. Quantity values are
    /// kept in the base unit of the type (SI, except ºC for temperatures and mm for DISTANCE);
    /// each unit's TF turns a base value into that unit and ITF turns it back.
    /// ToString gives "Type:symbol" (only "Type" for a unit without symbol), which Parse reads back.
    /// </summary>
    public class UnitCollection
    {
        public enum UnitTypesEnum
        {
            Unitless,
            UniversalNull,
            Time,
            TimeUS_MS_O_H,
            Potential,
            Voltage,
            voltage,
            V,
            Current,
            current,
            Power,
            Resistance,
            Frequency,
            Temperature,
            Celsius,
            MagneticFlux,
            FlowRate,
            DISTANCE,
            Angle,
            θ,
            AngularSpeed,
            Aangular_speed,
            dθ_dt,
        }

        public interface IUnit
        {
            string Symbol { get; }
            string Name { get; }
            /// <summary>
            /// The symbol written with plain ASCII letters only (µ → u, Ω → Ohm, ° → deg).
            /// </summary>
            string AlphabaticSymbol { get; }
            /// <summary>
            /// Base unit value to this unit.
            /// </summary>
            float TF(float value);
            /// <summary>
            /// This unit's value to the base unit.
            /// </summary>
            float ITF(float value);
        }

        public class GenericUnit : IUnit
        {
            private readonly Func<float, float> tf, itf;
            public string Symbol { get; }
            public string Name { get; }
            public string AlphabaticSymbol => ToAlphabatic(Symbol);

            public GenericUnit(string symbol, string name, Func<float, float> tf, Func<float, float> itf)
            {
                Symbol = symbol;
                Name = name;
                this.tf = tf;
                this.itf = itf;
            }

            public float TF(float value) { return tf(value); }
            public float ITF(float value) { return itf(value); }

            public override string ToString() { return Symbol; }
        }

        public UnitTypesEnum Type { get; }
        public List<IUnit> Units { get; }
        public IUnit Selected { get; set; }

        public UnitCollection(UnitTypesEnum type, string selectedUnitSymbol, params IUnit[] units)
        {
            Type = type;
            Units = new List<IUnit>(units);
            Selected = FindUnit(Units, selectedUnitSymbol) ?? Units.FirstOrDefault();
        }

        public virtual UnitCollection Clone()
        {
            return new UnitCollection(Type, Selected?.Symbol, Units.ToArray());
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Selected?.Symbol) ? Type.ToString() : Type + ":" + Selected.Symbol;
        }

        #region Creation and parsing
        /// <summary>
        /// Makes the standard collection of a unit type. The selected unit is the one with the given
        /// symbol; a symbol not in the list but made of an SI prefix and a listed unit (e.g. "nA",
        /// "kΩ") is added. Null or an unknown symbol selects the base unit.
        /// </summary>
        public static UnitCollection Create(UnitTypesEnum type, string selectedSymbol = null)
        {
            var units = StandardUnits(type);
            var unit = ParseUnit(units, selectedSymbol);
            // "uA" builds µA anew: the listed µA is taken instead, so it is not listed twice.
            if (unit != null) unit = units.Find(u => u.Symbol == unit.Symbol) ?? unit;
            if (unit != null && !units.Contains(unit)) units.Add(unit);
            return new UnitCollection(type, unit?.Symbol ?? BaseSymbol(type), units.ToArray());
        }

        /// <summary>
        /// As Create(type, symbol), but the quantity's values first pass through tf (raw value to the
        /// base unit of the type) and back through itf, e.g. a gear ratio in front of mm.
        /// </summary>
        public static UnitCollection Create(UnitTypesEnum type, string selectedSymbol, Func<float, float> tf, Func<float, float> itf)
        {
            var plain = Create(type, selectedSymbol);
            var units = plain.Units.Select(u => (IUnit)new GenericUnit(u.Symbol, u.Name, v => u.TF(tf(v)), v => itf(u.ITF(v)))).ToArray();
            return new UnitCollectionWithSecondaryUnit(type, plain.Selected?.Symbol, units);
        }

        /// <summary>
        /// A copy of another collection, with the same selection.
        /// </summary>
        public static UnitCollection Create(UnitCollection other)
        {
            return other.Clone();
        }

        /// <summary>
        /// Reads what ToString wrote ("Type:symbol"), a bare type name ("Time") or a bare unit
        /// symbol ("mV"), whose type is then the first one that knows the symbol.
        /// </summary>
        public static UnitCollection Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Create(UnitTypesEnum.Unitless);
            text = text.Trim();
            int sep = text.IndexOf(':');
            string typeStr = sep >= 0 ? text.Substring(0, sep) : text;
            string sym = sep >= 0 ? text.Substring(sep + 1) : null;
            if (Enum.TryParse(typeStr, false, out UnitTypesEnum type) || Enum.TryParse(typeStr, true, out type))
                return Create(type, sym);
            foreach (UnitTypesEnum t in Enum.GetValues(typeof(UnitTypesEnum)))
            {
                if (t == UnitTypesEnum.Unitless || t == UnitTypesEnum.UniversalNull) continue;
                if (ParseUnit(StandardUnits(t), text) != null)
                    return Create(t, text);
            }
            return Create(UnitTypesEnum.Unitless);
        }

        /// <summary>
        /// Finds the unit named by symbol among units, SI prefixes included, or null.
        /// </summary>
        private static IUnit ParseUnit(List<IUnit> units, string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return null;
            var found = FindUnit(units, symbol);
            if (found != null) return found;
            symbol = NormalizeSymbol(symbol);
            foreach (var p in Prefixes)
            {
                string ps = NormalizeSymbol(p.Symbol);
                if (!symbol.StartsWith(ps) && !(p.Symbol == "µ" && symbol.StartsWith("u"))) continue;
                string rest = symbol.Substring(ps.Length);
                if (rest == "") continue;
                var baseUnit = units.FirstOrDefault(u => PrefixableSymbols.Contains(u.Symbol) && NormalizeSymbol(u.Symbol) == rest);
                if (baseUnit != null)
                    return Prefixed(p, baseUnit.Symbol, baseUnit.Name, baseUnit);
            }
            return null;
        }

        private static IUnit FindUnit(List<IUnit> units, string symbol)
        {
            if (symbol == null) return null;
            return units.Find(u => u.Symbol == symbol) ?? units.Find(u => NormalizeSymbol(u.Symbol) == NormalizeSymbol(symbol));
        }

        /// <summary>
        /// º and ° are both written for degrees, μ (Greek mu) and µ (micro sign) for micro, Ω and the ohm sign
        /// for ohm.
        /// </summary>
        private static string NormalizeSymbol(string s)
        {
            return s.Replace('º', '°').Replace('μ', 'µ').Replace('\u2126', 'Ω');
        }
        #endregion

        #region Unit tables
        private class Prefix
        {
            public string Symbol, Name;
            public double Factor;
            public Prefix(string symbol, string name, double factor) { Symbol = symbol; Name = name; Factor = factor; }
        }

        private static readonly Prefix[] Prefixes =
        {
            new Prefix("p", "pico", 1e-12), new Prefix("n", "nano", 1e-9), new Prefix("µ", "micro", 1e-6),
            new Prefix("m", "milli", 1e-3), new Prefix("c", "centi", 1e-2), new Prefix("k", "kilo", 1e3),
            new Prefix("M", "mega", 1e6), new Prefix("G", "giga", 1e9),
        };

        /// <summary>
        /// Unit symbols that take an SI prefix.
        /// </summary>
        private static readonly HashSet<string> PrefixableSymbols = new HashSet<string> { "s", "V", "A", "W", "Ω", "Hz", "T", "m", "rad", "rad/s" };

        private static IUnit Linear(string symbol, string name, double factor)
        {
            return new GenericUnit(symbol, name, v => (float)(v / factor), v => (float)(v * factor));
        }

        /// <summary>
        /// The prefixed form of a unit; factor is how many of the unprefixed unit one of it holds.
        /// </summary>
        private static IUnit Prefixed(Prefix p, string symbol, string name, IUnit unprefixed)
        {
            return new GenericUnit(p.Symbol + symbol, p.Name + name, v => (float)(unprefixed.TF(v) / p.Factor), v => unprefixed.ITF((float)(v * p.Factor)));
        }

        private static IUnit WithPrefix(string prefix, IUnit unprefixed)
        {
            return Prefixed(Prefixes.First(p => p.Symbol == prefix), unprefixed.Symbol, unprefixed.Name, unprefixed);
        }

        private static string BaseSymbol(UnitTypesEnum type)
        {
            switch (type)
            {
                case UnitTypesEnum.Time:
                case UnitTypesEnum.TimeUS_MS_O_H: return "s";
                case UnitTypesEnum.Potential:
                case UnitTypesEnum.Voltage:
                case UnitTypesEnum.voltage:
                case UnitTypesEnum.V: return "V";
                case UnitTypesEnum.Current:
                case UnitTypesEnum.current: return "A";
                case UnitTypesEnum.Power: return "W";
                case UnitTypesEnum.Resistance: return "Ω";
                case UnitTypesEnum.Frequency: return "Hz";
                case UnitTypesEnum.Temperature:
                case UnitTypesEnum.Celsius: return "ºC";
                case UnitTypesEnum.MagneticFlux: return "T";
                case UnitTypesEnum.FlowRate: return "m³/s";
                case UnitTypesEnum.DISTANCE: return "mm";
                case UnitTypesEnum.Angle:
                case UnitTypesEnum.θ: return "rad";
                case UnitTypesEnum.AngularSpeed:
                case UnitTypesEnum.Aangular_speed:
                case UnitTypesEnum.dθ_dt: return "rad/s";
                default: return "";
            }
        }

        /// <summary>
        /// A new list of the units offered for a type, smallest first.
        /// </summary>
        private static List<IUnit> StandardUnits(UnitTypesEnum type)
        {
            IUnit b;
            switch (type)
            {
                case UnitTypesEnum.Time:
                case UnitTypesEnum.TimeUS_MS_O_H:
                    b = Linear("s", "second", 1);
                    return new List<IUnit> { WithPrefix("µ", b), WithPrefix("m", b), b, Linear("min", "minute", 60), Linear("h", "hour", 3600) };
                case UnitTypesEnum.Potential:
                case UnitTypesEnum.Voltage:
                case UnitTypesEnum.voltage:
                case UnitTypesEnum.V:
                    b = Linear("V", "volt", 1);
                    return new List<IUnit> { WithPrefix("µ", b), WithPrefix("m", b), b, WithPrefix("k", b) };
                case UnitTypesEnum.Current:
                case UnitTypesEnum.current:
                    b = Linear("A", "ampere", 1);
                    return new List<IUnit> { WithPrefix("µ", b), WithPrefix("m", b), b };
                case UnitTypesEnum.Power:
                    b = Linear("W", "watt", 1);
                    return new List<IUnit> { WithPrefix("µ", b), WithPrefix("m", b), b, WithPrefix("k", b) };
                case UnitTypesEnum.Resistance:
                    b = Linear("Ω", "ohm", 1);
                    return new List<IUnit> { WithPrefix("m", b), b, WithPrefix("k", b), WithPrefix("M", b) };
                case UnitTypesEnum.Frequency:
                    b = Linear("Hz", "hertz", 1);
                    return new List<IUnit> { WithPrefix("m", b), b, WithPrefix("k", b), WithPrefix("M", b), Linear("rpm", "revolutions per minute", 1 / 60.0) };
                case UnitTypesEnum.Temperature:
                case UnitTypesEnum.Celsius:
                    return new List<IUnit>
                    {
                        Linear("ºC", "degree Celsius", 1),
                        new GenericUnit("K", "kelvin", v => v + 273.15f, v => v - 273.15f),
                        new GenericUnit("ºF", "degree Fahrenheit", v => v * 9f / 5f + 32f, v => (v - 32f) * 5f / 9f),
                    };
                case UnitTypesEnum.MagneticFlux:
                    b = Linear("T", "tesla", 1);
                    return new List<IUnit> { WithPrefix("µ", b), WithPrefix("m", b), b, Linear("G", "gauss", 1e-4) };
                case UnitTypesEnum.FlowRate:
                    return new List<IUnit>
                    {
                        Linear("µl/s", "microlitre per second", 1e-9),
                        Linear("ml/min", "millilitre per minute", 1e-6 / 60),
                        Linear("ml/s", "millilitre per second", 1e-6),
                        Linear("l/min", "litre per minute", 1e-3 / 60),
                        Linear("l/s", "litre per second", 1e-3),
                        Linear("m³/s", "cubic metre per second", 1),
                    };
                case UnitTypesEnum.DISTANCE:
                    b = Linear("m", "metre", 1000);
                    return new List<IUnit> { WithPrefix("µ", b), WithPrefix("m", b), WithPrefix("c", b), b };
                case UnitTypesEnum.Angle:
                case UnitTypesEnum.θ:
                    return new List<IUnit> { Linear("°", "degree", Math.PI / 180), Linear("rad", "radian", 1), Linear("rev", "revolution", 2 * Math.PI) };
                case UnitTypesEnum.AngularSpeed:
                case UnitTypesEnum.Aangular_speed:
                case UnitTypesEnum.dθ_dt:
                    return new List<IUnit>
                    {
                        Linear("°/s", "degree per second", Math.PI / 180),
                        Linear("rad/s", "radian per second", 1),
                        Linear("rev/s", "revolution per second", 2 * Math.PI),
                        Linear("rpm", "revolution per minute", 2 * Math.PI / 60),
                    };
                case UnitTypesEnum.UniversalNull:
                    return new List<IUnit> { Linear("", "none", 1) };
                default:
                    return new List<IUnit> { Linear("", "unitless", 1) };
            }
        }

        private static readonly Dictionary<char, string> AlphabaticReplacements = new Dictionary<char, string>
        {
            { 'µ', "u" }, { 'μ', "u" }, { 'Ω', "Ohm" }, { '\u2126', "Ohm" }, { '°', "deg" }, { 'º', "deg" }, { '³', "3" }, { '²', "2" }, { 'θ', "theta" },
        };

        private static string ToAlphabatic(string symbol)
        {
            if (symbol == null) return null;
            var sb = new System.Text.StringBuilder();
            foreach (char c in symbol)
            {
                if (AlphabaticReplacements.TryGetValue(c, out string r)) sb.Append(r);
                else if (c < 128) sb.Append(c);
            }
            return sb.ToString();
        }
        #endregion
    }
}
