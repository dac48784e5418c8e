/*
 * Checks UnitCollection: how a symbol with a prefix selects a unit, how TF converts a value in the
 * type's base unit into a unit and ITF converts it back, how a secondary transform runs ahead of
 * every unit and is kept by a copy, and how Parse reads the Type:Symbol text that ToString writes.
 */
using System;
using System.Linq;
using JalnoNor.PhysLoggerMath.Quantity;
using Xunit;
using static JalnoNor.PhysLoggerMath.Quantity.UnitCollection;

namespace Program.Tests
{
    public class UnitCollectionTests
    {
        [Fact]
        public void PrefixedSymbolsSelectAUnitScaledFromTheBaseUnit()
        {
            // Listed unit, ohm sign for omega, ASCII u for micro, a prefix not offered for the type,
            // and a prefix on metre where the base unit of DISTANCE is mm.
            var mV = Create(UnitTypesEnum.Potential, "mV").Selected;
            var kOhm = Create(UnitTypesEnum.Resistance, "k\u2126").Selected;
            var uACollection = Create(UnitTypesEnum.Current, "uA");
            var uA = uACollection.Selected;
            var nA = Create(UnitTypesEnum.Current, "nA");
            var km = Create(UnitTypesEnum.DISTANCE, "km").Selected;

            void Is(string symbol, float expected, IUnit unit, float baseValue)
            {
                Assert.Equal(symbol, unit.Symbol);
                // TF turns a value in the base unit into this unit. The tolerance is 1e-5 times
                // the expected value.
                Assert.Equal(expected, unit.TF(baseValue), expected * 1e-5f);
            }
            Is("mV", 1500f, mV, 1.5f);
            Is("kΩ", 4.7f, kOhm, 4700f);
            // 0.002 A is 2000 µA.
            Is("µA", 2000f, uA, 0.002f);
            Assert.Single(uACollection.Units, u => u.Symbol == "µA");
            Is("nA", 250f, nA.Selected, 250e-9f);
            // Although nA is not offered for Current, it is made by scaling the base unit and then
            // joins Units.
            Assert.Contains(nA.Selected, nA.Units);
            // The base unit of DISTANCE is mm, so 2,500,000 mm is 2.5 km, and ITF turns 2.5 km
            // back into 2,500,000 mm.
            Is("km", 2.5f, km, 2_500_000f);
            Assert.Equal(2_500_000f, km.ITF(2.5f));
        }

        [Fact]
        public void EveryUnitTurnsBaseValuesBackAndUnitsOfATypeConvertThroughTheBase()
        {
            // Every unit of every type must undo its own TF: ITF(TF(3.25)) must stay within 1e-4
            // of 3.25.
            foreach (UnitTypesEnum type in Enum.GetValues(typeof(UnitTypesEnum)))
                foreach (var unit in Create(type).Units)
                    Assert.True(Math.Abs(unit.ITF(unit.TF(3.25f)) - 3.25f) < 1e-4f, type + ":" + unit.Symbol);

            IUnit U(UnitTypesEnum type, string symbol) => Create(type, symbol).Selected;
            // Converts through the base unit, using the source unit's ITF and then the target
            // unit's TF.
            float Convert(float v, IUnit from, IUnit to) => to.TF(from.ITF(v));

            // For example, 25 ºC gives 77 ºF and 212 ºF gives 373.15 K. The last argument is the
            // number of decimals compared.
            Assert.Equal(77f, Convert(25f, U(UnitTypesEnum.Temperature, "ºC"), U(UnitTypesEnum.Temperature, "ºF")), 3);
            Assert.Equal(373.15f, Convert(212f, U(UnitTypesEnum.Temperature, "ºF"), U(UnitTypesEnum.Temperature, "K")), 3);
            Assert.Equal(1.5f, Convert(90f, U(UnitTypesEnum.Time, "min"), U(UnitTypesEnum.Time, "h")), 5);
            Assert.Equal(0.5f, Convert(180f, U(UnitTypesEnum.Angle, "°"), U(UnitTypesEnum.Angle, "rev")), 5);
            Assert.Equal(60f, Convert(1f, U(UnitTypesEnum.AngularSpeed, "rev/s"), U(UnitTypesEnum.AngularSpeed, "rpm")), 3);
            Assert.Equal(60f, Convert(1f, U(UnitTypesEnum.FlowRate, "ml/s"), U(UnitTypesEnum.FlowRate, "ml/min")), 3);
            Assert.Equal(10f, Convert(1f, U(UnitTypesEnum.MagneticFlux, "mT"), U(UnitTypesEnum.MagneticFlux, "G")), 4);
        }

        [Fact]
        public void ASecondaryTransformRunsBeforeEveryUnitAndSurvivesACopy()
        {
            // As XYJoyPad: raw motor steps, 0.01 mm each, shown in the units of DISTANCE.
            var units = Create(UnitTypesEnum.DISTANCE, "cm", steps => steps * 0.01f, mm => mm / 0.01f);
            var copy = Create(units);

            foreach (var uc in new[] { units, copy })
            {
                Assert.Equal("cm", uc.Selected.Symbol);
                Assert.Equal(1f, uc.Selected.TF(1000f), 4);
                Assert.Equal(1000f, uc.Selected.ITF(1f), 2);
                Assert.Equal(10f, uc.Units.Single(u => u.Symbol == "mm").TF(1000f), 4);
            }
        }

        [Fact]
        public void ParseReadsWhatToStringWritesAndGuessesTheTypeOfABareSymbol()
        {
            foreach (UnitTypesEnum type in Enum.GetValues(typeof(UnitTypesEnum)))
                foreach (var unit in Create(type).Units)
                {
                    // Each text must parse back to the same text and to the same conversion of 7.
                    string text = Create(type, unit.Symbol).ToString();
                    var parsed = Parse(text);
                    Assert.Equal(text, parsed.ToString());
                    Assert.Equal(unit.TF(7f), parsed.Selected.TF(7f));
                }

            // A bare type name selects that type's base unit, and a bare symbol makes Parse guess
            // the type.
            Assert.Equal("Time:s", Parse("Time").ToString());
            Assert.Equal("Potential:mV", Parse("mV").ToString());
            Assert.Equal("Current:µA", Parse("Current:uA").ToString());
        }

        [Fact]
        public void AnUnknownSymbolFallsBackToTheBaseUnitOrToUnitless()
        {
            var unknown = Parse("Potential:xyz");
            Assert.Equal("Potential:V", unknown.ToString());
            // The unknown symbol adds no unit, so Potential still lists 4 units.
            Assert.Equal(4, unknown.Units.Count);
            // A prefix on a unit that takes none (ºC) is unknown too.
            Assert.Equal("Temperature:ºC", Create(UnitTypesEnum.Temperature, "mºC").ToString());
            var nothing = Parse("xyz");
            // A symbol that no type knows gives Unitless, whose unit passes values through
            // unchanged, so 5 stays 5.
            Assert.Equal(UnitTypesEnum.Unitless, nothing.Type);
            Assert.Equal(5f, nothing.Selected.TF(5f));
        }
    }
}
