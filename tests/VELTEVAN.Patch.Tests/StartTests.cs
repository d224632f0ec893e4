/*
 * Checks how the program starts and names itself. One test runs Program.Main on its own STA
 * thread, waits for its window, installs through the buttons and reads the exit code. The others
 * compare the title for each installed edition and the error when nothing is installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VELTEVAN.Patch.Tests
{
    public class StartTests : PatchMachine
    {
        /// <summary>
        /// Program.Main on a thread of its own, as the program starts: its window is driven through
        /// Invoke, as a person would use it, and its return value is the exit code.
        /// </summary>
        [Fact]
        public void TheProgramShowsThePatchAndReportsHowItEnded()
        {
            Installed("Gold", "VELTEVAN Reporter");
            Write(Path.Combine(ProgramDir, "changes.txt"), "Fixes the log viewer.");
            // Stays -1 unless Main returns, so a hung program cannot pass for an exit code.
            int exitCode = -1;
            ManualResetEvent running = new ManualResetEvent(false);
            Thread main = new Thread(() =>
            {
                // Raised on this thread once its window's loop runs; until then no other thread
                // touches Windows Forms.
                Application.Idle += (s, e) => running.Set();
                // Main is non-public and static, so it is reached by reflection and called with no
                // arguments.
                exitCode = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }) { IsBackground = true };
            // Windows Forms needs its thread in a single-threaded apartment, set before the thread
            // starts.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Assert.True(running.WaitOne(60000));
            App app = Application.OpenForms.OfType<App>().Single();
            // Reads the list's lines on the window's thread, since its items may only be read
            // there.
            Func<string[]> lines = () => (string[])app.Invoke((Func<string[]>)(() => app.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray()));

            Assert.Equal("VELTEVAN Recording Suite Universal Patch", app.Invoke((Func<string>)(() => app.Text)));
            Assert.Equal("Fixes the log viewer.", app.Invoke((Func<string>)(() => app.Controls.OfType<TextBox>().Single().Text)));
            app.Invoke((Action)(() => Button(app, "Install").PerformClick()));
            // The system folder lacks FM20.DLL, so the patch fails.
            string[] shown;
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms for up to a minute, keeping the last lines read for the asserts
            // below.
            while (!(shown = lines()).Contains("The patch failed.") && watch.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(50);
            // Closing the window ends its message loop, which the join below waits on.
            app.Invoke((Action)(() => Button(app, "Close").PerformClick()));

            Assert.Equal("The patch failed.", shown.Last());
            Assert.True(main.Join(10000));
            Assert.Equal(1, exitCode);
        }

        /// <summary>
        /// Finds a button by its text among the controls of the window's only FlowLayoutPanel.
        /// </summary>
        private static Button Button(App app, string text)
        {
            return app.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text);
        }

        [Theory]
        [InlineData("Gold", "VELTEVAN Reporter", "VELTEVAN Recording Suite Universal Patch", "VELTEVAN Recording Suite Patch 7.0.289")]
        [InlineData("Gold", "VELTEVAN Monitor", "VELTEVAN Monitoring Suite Universal Patch", "VELTEVAN Monitoring Suite Patch 7.0.289")]
        [InlineData("Gold", "VELTEVAN Log Notes", "VELTEVAN Annotation Suite Universal Patch", "VELTEVAN Annotation Suite Patch 7.0.289")]
        [InlineData("Player", null, "VELTEVAN Player Universal Patch", "VELTEVAN Player Patch 7.0.289")]
        [InlineData("Gold", "VELTEVAN Other", "No VELTEVAN Gold product is installed", "No VELTEVAN Gold product is installed")]
        [InlineData(null, null, "No VELTEVAN Gold product is installed", "No VELTEVAN Gold product is installed")]
        public void TheTitleNamesTheInstalledEdition(string key, string product, string universal, string versioned)
        {
            // With no key, no edition is installed at all.
            if (key != null)
                Installed(key, product);

            Assert.Equal(universal, PatchInstallHelper.GetBuildNumber());
            // Turning on cUpdateVersionNumbers swaps "Universal Patch" for "Patch 7.0.289", except
            // when no product is found, where the text is unchanged.
            PatchInstallHelper.cUpdateVersionNumbers = true;
            Assert.Equal(versioned, PatchInstallHelper.GetBuildNumber());
        }

        [Fact]
        public void WithNothingInstalledThePatchReportsAndAborts()
        {
            Assert.IsType<PatchException>(Patch());
            // With no edition, the patch reports a single error and throws PatchException.
            Assert.Equal(new[] { "No VELTEVAN Gold product is installed. This patch cannot be applied." }, Errors);
        }
    }
}
