using System.IO;
using JalnoNor;
using JalnoNor.Forms;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    public class WorkspaceNamesTests
    {
        /// <summary>
        /// A workspace file carries the strings cache, whose list characters begin with their
        /// space (" B"); opening the file resumes them (MainForm.Workspaces.cs) before the channels are
        /// named again, so "Voltage input B" must not become "Voltage inputB".
        /// </summary>
        [Fact]
        public void AnOpenedWorkspaceNamesAChannelWithItsSpace()
        {
            _ = ProgramResources.Shared; // its HOME holds the install folders
            var res = new SharedResources((DXForm)null);
            res.AddListNumber(res.GetDXText("voltage input title"), 1);
            var session = new DataSaver("session");
            res.SaveStateData(session);
            string file = Path.Combine(ProgramResources.Home, "names workspace.plf");
            session.Save(file);
            DataSaver.WaitForSaves();

            res.ResumeSessionData(DataSaver.Read(file));

            Assert.Equal("Voltage input B", res.AddListNumber(res.GetDXText("voltage input title"), 1).String1);
        }

        /// <summary>A saved value keeps a ';' of its own, e.g. a widget titled "A;B".</summary>
        [Fact]
        public void ASavedValueIsReadBackWithItsSemicolon()
        {
            var session = new DataSaver("session");
            session.Nodes.Add(new DataSaver("widget") { Args = { ["title"] = "A;B" } });
            string file = Path.Combine(ProgramResources.Home, "semicolon workspace.plf");
            session.Save(file);
            DataSaver.WaitForSaves();

            Assert.Equal("A;B", DataSaver.Read(file).Nodes[0].Args["title"]);
        }
    }
}
