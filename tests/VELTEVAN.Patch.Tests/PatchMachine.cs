using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// The patch's settings, the registry and the folders it works in are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELTEVAN.Patch.Tests
{
    /// <summary>
    /// The machine a test patches: PatchInstallHelper set as Program.Main sets it, the install
    /// folder the program's settings name, bin beside the program, services kept in a folder of
    /// the test's own, and the patch's events and progress collected. Dispose removes all of it,
    /// the registry keys included.
    /// </summary>
    public abstract class PatchMachine : IDisposable
    {
        protected static readonly string ProgramDir  = Path.GetDirectoryName(typeof(PatchInstallHelper).Assembly.Location);
        protected static readonly string InstallDir  = PatchInstallHelper.VeltevanDirectory;
        protected static readonly string BinDir      = Path.Combine(ProgramDir, "bin");
        protected const string           SystemDir   = "SysWOW64";
        protected const string           SettingsDir = @"C:\VELTEVANSettings";
        protected readonly string        ServicesDir = Path.Combine(Path.GetTempPath(), "sc-services-" + Guid.NewGuid().ToString("N"));

        protected readonly List<string> Messages = new List<string>();
        protected readonly List<string> Errors   = new List<string>();
        protected readonly List<int>    Progress = new List<int>();

        protected PatchMachine()
        {
            PatchInstallHelper.cReregisterSystemComponents   = FromProgram("cReregisterSysComponentsList");
            PatchInstallHelper.cReregisterVeltevanComponents = FromProgram("cReregisterVeltevanComponentsList");
            PatchInstallHelper.ExpectedFiles                 = ProgramField<string[]>("ExpectedFiles");
            PatchInstallHelper.PrerequisiteExes              = ProgramField<PatchInstallHelper.Prerequisite[]>("PrerequisiteExes");
            PatchInstallHelper.cUpdateVersionNumbers         = false;

            Directory.CreateDirectory(InstallDir);
            Environment.SetEnvironmentVariable("SC_SERVICES_DIR", ServicesDir);
            PatchInstallHelper.PatchMessage += OnMessage;
            PatchInstallHelper.PatchError   += OnError;
        }

        public void Dispose()
        {
            PatchInstallHelper.PatchMessage -= OnMessage;
            PatchInstallHelper.PatchError   -= OnError;
            PatchInstallHelper.OverrideProductType = null;
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VELTEVAN", false);
            File.Delete(Path.Combine(ProgramDir, "changes.txt"));
            foreach (string dir in new[] { InstallDir, BinDir, SystemDir, SettingsDir, ServicesDir })
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Makes the registry say what is installed: a Gold key with its Product value, or a
        /// Player key.
        /// </summary>
        protected static void Installed(string key, string product = null)
        {
            using (RegistryKey subkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\VELTEVAN\" + key))
            {
                if (product != null)
                    subkey.SetValue("Product", product);
            }
        }

        protected static string Write(string path, string text = "content")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A shell script standing in for an executable of the product.
        /// </summary>
        protected static void Script(string path, string body)
        {
            Write(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        protected Exception Patch()
        {
            return Record.Exception(() => PatchInstallHelper.StartPatching(Progress.Add));
        }

        private static T ProgramField<T>(string name)
        {
            return (T)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// A copy of one of Program's lists: a patch rewrites the names of the system components
        /// it locates in place, and each test starts from Program's own.
        /// </summary>
        private static PatchInstallHelper.ComponentLists FromProgram(string name)
        {
            PatchInstallHelper.ComponentLists lists = ProgramField<PatchInstallHelper.ComponentLists>(name);
            Func<List<PatchInstallHelper.PatchFile>, List<PatchInstallHelper.PatchFile>> copy =
                files => files?.Select(f => new PatchInstallHelper.PatchFile(f.FileName, f.ProductFilter)).ToList();
            return new PatchInstallHelper.ComponentLists { iDllComponents = copy(lists.iDllComponents), iExeComponents = copy(lists.iExeComponents) };
        }

        private void OnMessage(object sender, PatchMessageEventArgs e) { Messages.Add(e.StatusText); }
        private void OnError(object sender, PatchErrorEventArgs e) { Errors.Add(e.ErrorText); }
    }
}
