using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalnoNor.Graphics;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class ConsoleTests
    {
        /// <summary>
        /// F8's console (DXForm.TogglePhysLoggerConsole): "help" lists the preset commands, and the
        /// number typed runs that command, "set id" without its value and the tenth one included.
        /// </summary>
        [Fact]
        public async Task HelpRunsThePresetCommandChosenByItsNumber()
        {
            var hw = ProgramResources.StartVirtualLogger();
            // As OpenOverlayConsole and TogglePhysLoggerConsole open it.
            var con = new JalnoNor.Forms.PhysLoggerConsole("console", hw.SharedResources, new VisualState(0, 0, 500, 768, 1));
            var pc = JalnoNor.Hardware.PhysLoggerConsole.OpenConsole(null, null, hw, con);
            while (pc.Console == null) Thread.Sleep(30);
            hw.SharedResources.ParentForm.AddDXControl(con);
            // OpenConsole sets Console before it subscribes OnDisplayed: a call that comes first
            // returns at once and is made again, for at most ten seconds.
            Task loop;
            int tries = 0;
            do loop = Task.Run(con.NotifyDisplayed);
            while (await Task.WhenAny(loop, Task.Delay(100)) == loop && ++tries < 100);
            var clock = Stopwatch.StartNew();

            void Type(string line, string shown)
            {
                int from = con.consoleTBTextCopy.Length;
                con.entryTB.Text = line;
                while (con.entryTB.Text != "" && !loop.IsCompleted && clock.ElapsedMilliseconds < 30000)
                {
                    con.entryTB.ProcessKeyDown(new KeyEventArgs(Keys.Enter));
                    Thread.Sleep(100);
                    con.entryTB.ProcessKeyUp(new KeyEventArgs(Keys.Enter));
                }
                while (con.consoleTBTextCopy.IndexOf(shown, from) < 0 && !loop.IsCompleted && clock.ElapsedMilliseconds < 30000) Thread.Sleep(30);
            }
            Type("help", "11: Cancel");
            Type("1", "Kindly enter a valid ID");
            Type("help", "11: Cancel");
            Type("10", "8: Cancel");
            Type("8", "8");
            Type("exit", "exit");

            await loop.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("10\r\nCurrently emulating:", con.consoleTBTextCopy);
        }
    }
}
