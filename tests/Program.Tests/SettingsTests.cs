using System.IO;
using System.Threading.Tasks;
using JalnoNor;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using Xunit;

namespace Program.Tests
{
    [Collection("server settings")]
    public class SettingsTests
    {
        /// <summary>
        /// The settings dialog (MainForm_Options.cs) stores the number format and significant
        /// figures for files; the next start reads them into what DataSeries.SaveAgainst uses.
        /// </summary>
        [Fact]
        public void FileNumberSettingsFromTheSettingsDialogAreUsedAfterTheNextStart()
        {
            var sr = ProgramResources.Shared;
            sr.SetAppSetting("number format for files", "exponents");
            sr.SetAppSetting("significant figures for files", 4);

            // A second start in the same HOME; its working directory holds the install folders.
            var src = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(src.FullName, "src", "Program.csproj"))) src = src.Parent;
            foreach (var d in new[] { "languages", "visuals", "sounds" })
                if (!Directory.Exists(Path.Combine(ProgramResources.Home, d)))
                    Directory.CreateSymbolicLink(Path.Combine(ProgramResources.Home, d), Path.Combine(src.FullName, "src", d));
            var next = new SharedResources((DXForm)null);

            Assert.Equal(SharedResources.NumberFormatting.Exponents, next.NumberFormatForFiles);
            Assert.Equal(4, next.SignificantFiguresAfterDecimalForFiles);
        }

        /// <summary>
        /// Input events run on threads of their own, so a dragged up-down in the settings saves
        /// from many threads at once; no setting may be lost on the way.
        /// </summary>
        [Fact]
        public void SettingsSavedAtTheSameTimeAreAllKept()
        {
            var sr = ProgramResources.Shared;
            Parallel.For(0, 8, i => sr.SetAppSetting("concurrent test " + i, i));
            for (int i = 0; i < 8; i++)
                Assert.Equal(i.ToString(), sr.GetAppSettingString("concurrent test " + i, "lost"));
        }

        /// <summary>
        /// Q page → Settings: a button that the page lays out and a labelled row then takes is
        /// drawn once, in its row; a button no row takes stays on the page.
        /// </summary>
        [Fact]
        public void ASettingsPageButtonThatARowTakesIsDrawnOnlyInTheRow()
        {
            var sr = ProgramResources.Shared;
            var page = new SettingsPageOuter("settings tab", sr, new VisualState(0, 0, 800, 600));
            var taken = new RectangularPatch("taken", sr, new VisualState(0, 0, 100, 40));
            var lone = new RectangularPatch("lone", sr, new VisualState(0, 0, 100, 40));
            var row = new DXControl("row", sr, new VisualState(0, 0, 700, 40));
            page.AddButton(taken);
            page.AddButton(lone);
            row.AddDXControl(taken);
            page.AddDXControl(row);
            new DXControl("tab", sr, new VisualState(0, 0, 800, 600)).AddDXControl(page);

            Assert.DoesNotContain(taken, page.DXControls);
            Assert.Contains(lone, page.DXControls);
        }
    }
}
