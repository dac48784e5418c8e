using System.Linq;
using System.Reflection;
using System.Threading;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Help;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class TutorialTests
    {
        /// <summary>
        /// A control a tutorial is to describe that is not on the form (the user clicked on past it
        /// while the tutorial waited) is described once it is there.
        /// </summary>
        [Fact]
        public void AControlNotOnTheFormIsDescribedOnceItIsThere()
        {
            var sr = ProgramResources.WithForm;
            var form = sr.ParentForm;
            // The form is never loaded, where the help button is made; tutorials look there too.
            if (form.HelpButton == null)
                typeof(DXForm).GetMethod("CreateHelpButton", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            form.BeginTutorial(TutorialScript.Create(sr, "TestTutorial"));
            Assert.DoesNotContain(form.Dialogs, d => d is DXMessageBox);

            var preview = form.AddDXControl(new DXControl("make preview", sr, new VisualState(600, 300, 100, 40)));
            for (int i = 0; i < 50 && !form.Dialogs.Any(d => d is DXMessageBox); i++) Thread.Sleep(100);
            var box = Assert.Single(form.Dialogs.OfType<DXMessageBox>());
            // Closing the box ends the tutorial (its step has a button).
            box.CloseDialog();
            form.RemoveDXControl(preview);
            form.RemoveAllHighlights();
        }
    }
}
