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

        /// <summary>
        /// A saved key or value keeps the characters that the file itself uses: a ';' (a widget
        /// titled "A;B"), an '=' in a key, and spaces or a line break at a value's ends.
        /// </summary>
        [Fact]
        public void ASavedKeyOrValueIsReadBackWithItsOwnSeparators()
        {
            var session = new DataSaver("session");
            session.Nodes.Add(new DataSaver("widget") { Args = { ["title"] = "A;B", ["x = y"] = " 2\n" } });
            string file = Path.Combine(ProgramResources.Home, "semicolon workspace.plf");
            session.Save(file);
            DataSaver.WaitForSaves();

            var args = DataSaver.Read(file).Nodes[0].Args;
            Assert.Equal("A;B", args["title"]);
            Assert.Equal(" 2\n", args["x = y"]);
        }

        /// <summary>A save to a folder that is gone fails alone: the writer goes on with the next.</summary>
        [Fact]
        public void ASaveIntoAMissingFolderLeavesTheNextSaveWritten()
        {
            _ = ProgramResources.Shared; // the failure is logged
            string file = Path.Combine(ProgramResources.Home, "next workspace.plf");
            new DataSaver("session").Save(Path.Combine(ProgramResources.Home, "no such folder", "workspace.plf"));
            new DataSaver("session").Save(file);
            DataSaver.WaitForSaves();

            Assert.Equal("session", DataSaver.Read(file).TagHead);
        }
    }
}
