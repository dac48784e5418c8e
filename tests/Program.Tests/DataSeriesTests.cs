/*
 * Records quantities into DataSeries the way a plot does, saves them with SaveAgainst as CSV into
 * a fresh folder, and compares the file name and every line. Each test first sets the number
 * format and significant figures for files on the shared ProgramResources.Shared, and the written
 * cells follow them.
 */
using System;
using System.IO;
using System.Linq;
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets.Plotting;
using Xunit;
using static JalnoNor.PhysLoggerMath.Quantity.UnitCollection;

namespace Program.Tests
{
    public class DataSeriesTests
    {
        static SharedResources Sr => ProgramResources.Shared;

        static SoftNonHWQuantity Quantity(string title, UnitTypesEnum type, string symbol)
        {
            return new SoftNonHWQuantity(Sr) { Title = MultilingualText.Parse(Sr, title), Unit = Create(type, symbol) };
        }

        /// <summary>
        /// Records value(id) (in the base unit) for each id that gives one, as a plot feeds its
        /// series each time the logger sends values.
        /// </summary>
        static DataSeries Record(SoftNonHWQuantity q, DrawableAxis axis, Func<uint, float?> value)
        {
            var series = new DataSeries(q, axis);
            // Ids 0 to 4 stand for five sends from the logger; an id for which the lambda gives
            // null leaves this series without a sample there.
            for (uint id = 0; id < 5; id++)
                if (value(id) is float v)
                {
                    // The value is set on the quantity before Feed, because Feed gets only the id
                    // and so samples whatever the quantity holds at that moment.
                    q.setValue(v);
                    series.Feed(id);
                }
            return series;
        }

        /// <summary>
        /// SaveAgainst ends with a "Data Saved" notification, which measures its text with the
        /// graphics of the form on screen (SharedResources.Graphics); with no form it throws once
        /// the file is written. The file is then the one new in the folder.
        /// </summary>
        static string Save(DataSeries x, string folder, params DataSeries[] others)
        {
            // In the first test the folder does not exist yet, so before is empty and the save
            // must create the folder itself.
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            try
            {
                return x.SaveAgainst(Sr, folder, others);
            }
            catch (NullReferenceException) when (Sr.Graphics == null)
            {
                return Directory.GetFiles(folder).Except(before).Single();
            }
        }

        static string NewFolder() => Path.Combine(ProgramResources.Home, Path.GetRandomFileName(), "Data");

        [Fact]
        public void OnATimeAxisRowsStartAtTheFirstSampleOfTheOthersAndSamplesLineUpByDataId()
        {
            var t = Quantity("t", UnitTypesEnum.Time, "s");
            var v = Quantity("Vin, A", UnitTypesEnum.Potential, "mV");
            var i = Quantity("I", UnitTypesEnum.Current, "mA");
            var tAxis = new DrawableHorizontalAxis(Sr) { UnitOptions = Create(UnitTypesEnum.Time) };
            var vAxis = new DrawableVerticalAxis(Sr) { UnitOptions = Create(UnitTypesEnum.Potential) };
            // Time samples of 10, 10.5, 11, 11.5 and 12 s for ids 0 to 4.
            var x = Record(t, tAxis, id => 10 + 0.5f * id);
            // Potential from id 1 on: 0.00123456 V at id 1 is 1.23456 mV, written as 1.235 with
            // three figures after the point.
            var y1 = Record(v, vAxis, id => id >= 1 ? 0.00123456f * id : null);
            // Current only at ids 2 and 3: 0.04 and 0.06 A, written as 40 and 60 mA.
            var y2 = Record(i, vAxis, id => id == 2 || id == 3 ? 0.02f * id : null);
            Sr.NumberFormatForFiles = SharedResources.NumberFormatting.None;
            Sr.SignificantFiguresAfterDecimalForFiles = 3;
            string folder = NewFolder();

            string file = Save(x, folder, y1, y2);

            // The file name joins the titles with " - " and keeps the comma in "Vin, A", while the
            // header turns that comma into an underscore.
            Assert.Equal(Path.Combine(folder, "t - Vin, A - I.csv"), file);
            // Id 0 has neither Vin nor I, so the rows begin at id 1, whose 10.5 s becomes 0 and
            // the later times count from it; a missing sample leaves an empty cell.
            Assert.Equal(new[]
            {
                "t (s),Vin_ A (mV),I (mA)",
                "0,1.235,",
                "0.5,2.469,40",
                "1,3.704,60",
                "1.5,4.938,",
            }, File.ReadAllLines(file));
        }

        [Fact]
        public void OnAnotherAxisEverySampleIsWrittenAsItIsAndATakenNameGetsANumber()
        {
            var vOut = Quantity("Vout", UnitTypesEnum.Potential, "V");
            var i = Quantity("I", UnitTypesEnum.Current, "A");
            var vAxis = new DrawableHorizontalAxis(Sr) { UnitOptions = Create(UnitTypesEnum.Potential) };
            var iAxis = new DrawableVerticalAxis(Sr) { UnitOptions = Create(UnitTypesEnum.Current) };
            // Only ids 0 to 2 give Vout, so the file has three rows. The first row stays at 0.25
            // V, without being shifted, and has no current.
            var values = new float?[] { 0.25f, 2f, 1500f, null, null };
            var x = Record(vOut, vAxis, id => values[id]);
            var y = Record(i, iAxis, id => id == 1 ? 0.000012f : id == 2 ? 0.5f : null);
            Sr.NumberFormatForFiles = SharedResources.NumberFormatting.Suffix;
            Sr.SignificantFiguresAfterDecimalForFiles = 2;
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            // This name is already taken, so the save must pick another name and leave this file
            // as it was.
            File.WriteAllText(Path.Combine(folder, "Vout - I.csv"), "saved before");

            string file = Save(x, folder, y);

            Assert.Equal(Path.Combine(folder, "Vout - I_0.csv"), file);
            Assert.Equal("saved before", File.ReadAllText(Path.Combine(folder, "Vout - I.csv")));
            // Suffix format with two figures: 0.25 V becomes 250m, 1500 V becomes 1.5k, 0.000012 A
            // becomes 12u and 0.5 A becomes 500m.
            Assert.Equal(new[] { "Vout (V),I (A)", "250m,", "2,12u", "1.5k,500m" }, File.ReadAllLines(file));
        }
    }
}
