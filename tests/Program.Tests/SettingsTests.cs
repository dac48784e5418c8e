using System.IO;
using System.Threading.Tasks;
using JalnoNor;
using JalnoNor.Forms;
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
    }
}
