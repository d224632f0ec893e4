/*
 * Runs the patch behind a window: Execute refuses to start without administrator rights, then
 * shows the form until it is closed and turns its outcome into an exit code. Pressing Install
 * starts Install on a background thread, which calls the helper and passes progress back to the
 * bar. The helper's static message, error and reboot events feed handlers that append lines
 * through AddLine. Errors and the reboot flag are also kept, so Install can write a closing
 * event-log entry once the patch returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VELTEVAN.Patch
{
    /// <summary>
    /// The patch window: shows what the patch changes, runs it on a worker thread when Install is
    /// pressed, and lists its messages, errors and reboot requests as they come.
    /// </summary>
    public class App : Form
    {
        private readonly TextBox      iChanges  = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Top, Height = 150 };
        private readonly ListBox      iMessages = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly ProgressBar  iProgress = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly Button       iInstall  = new Button { Text = "Install" };
        private readonly Button       iClose    = new Button { Text = "Close" };
        /// <summary>
        /// Gathers every error text, from the helper's error event and from unexpected exceptions,
        /// for the failure entry Install writes to the event log.
        /// </summary>
        private readonly List<string> iErrors   = new List<string>();
        private readonly string       iTitle;
        private bool                  iRebootNeeded;
        /// <summary>
        /// Set only when StartPatching returns without throwing; Execute reads it after the window
        /// closes, so closing before a successful install gives exit code 1.
        /// </summary>
        private bool                  iInstalled;

        /// <summary>
        /// Shows the patch window until it is closed. Returns 0 when the patch was installed, else 1.
        /// </summary>
        public static int Execute(string[] args)
        {
            if (!PatchInstallHelper.HasElevatedPrivileges())
            {
                MessageBox.Show("Administrator rights are needed to install this patch.", "VELTEVAN Patch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            using (App app = new App())
            {
                Application.Run(app);
                return app.iInstalled ? 0 : 1;
            }
        }

        public App()
        {
            iTitle = PatchInstallHelper.GetBuildNumber();
            Text = iTitle;
            ClientSize = new Size(640, 480);
            iChanges.Text = PatchInstallHelper.GetBuildChanges();

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            buttons.Controls.AddRange(new Control[] { iClose, iInstall });
            // Docking runs from the last control to the first, so the list fills what is left.
            Controls.AddRange(new Control[] { iMessages, iChanges, iProgress, buttons });

            iInstall.Click += (s, e) =>
            {
                iInstall.Enabled = false;
                // Disabling the button first keeps a second run from starting; the background flag
                // lets the process end when the window closes even while the patch is still
                // running.
                new Thread(Install) { IsBackground = true }.Start();
            };
            iClose.Click += (s, e) => Close();

            PatchInstallHelper.PatchMessage += OnPatchMessage;
            PatchInstallHelper.PatchError += OnPatchError;
            PatchInstallHelper.PatchReboot += OnPatchReboot;
        }

        protected override void Dispose(bool disposing)
        {
            // The events are static, so without unsubscribing they would keep this form reachable
            // and keep calling AddLine on it after it is gone.
            PatchInstallHelper.PatchMessage -= OnPatchMessage;
            PatchInstallHelper.PatchError -= OnPatchError;
            PatchInstallHelper.PatchReboot -= OnPatchReboot;
            base.Dispose(disposing);
        }

        private void OnPatchMessage(object sender, PatchMessageEventArgs e)
        {
            AddLine(e.StatusText);
        }

        private void OnPatchError(object sender, PatchErrorEventArgs e)
        {
            iErrors.Add(e.ErrorText);
            AddLine(e.ErrorText);
        }

        private void OnPatchReboot(object sender, PatchRebootEventArgs e)
        {
            iRebootNeeded = true;
            AddLine(e.Reason);
        }

        private void AddLine(string text)
        {
            // Handlers and the progress callback may be raised from the worker thread, and
            // controls may only be touched on the thread that made them; Invoke runs the add there
            // and waits for it.
            Invoke((Action)(() => iMessages.Items.Add(text)));
        }

        /// <summary>
        /// Runs on the worker thread: the whole patch, then its outcome in the list and the event log.
        /// </summary>
        private void Install()
        {
            try
            {
                PatchInstallHelper.StartPatching(percent => Invoke((Action)(() => iProgress.Value = percent)));
                iInstalled = true;
            }
            catch (PatchException)
            {
            }
            catch (Exception ex)
            {
                // A PatchException adds nothing here, while any other exception's message is kept
                // and shown; either way iInstalled stays false and the failure branch runs.
                iErrors.Add(ex.Message);
                AddLine(ex.Message);
            }

            if (iInstalled)
            {
                AddLine("The patch was installed.");
                if (iRebootNeeded)
                {
                    AddLine("Restart the computer to complete the patch.");
                }
                PatchInstallHelper.WriteToEventLog(EventLogEntryType.Information, iTitle + " was installed.");
            }
            else
            {
                AddLine("The patch failed.");
                // Each gathered error goes on its own line below the title and " failed:"; with
                // none gathered, the entry ends at that line break.
                PatchInstallHelper.WriteToEventLog(EventLogEntryType.Error, iTitle + " failed:" + Environment.NewLine + String.Join(Environment.NewLine, iErrors));
            }
        }
    }
}
