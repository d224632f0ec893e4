/*
 * Runs the patch end to end against folders set up through the PatchMachine base. Each test
 * installs an edition or sets the product type, writes or scripts files into the bin, install and
 * system folders, and calls Patch. It then checks the copied and deleted files, the services, the
 * reported errors and the progress percentages. Executables are shell scripts or copies of
 * /bin/sleep, so a test can see how the patch called them or whether it ended them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace VELTEVAN.Patch.Tests
{
    public class PatchTests : PatchMachine
    {
        /// <summary>
        /// Records its arguments beside itself; on -service it installs its service, as the
        /// Recorder Manager does.
        /// </summary>
        private const string ComExe = "echo \"$@\" >> \"$0.args\"\n" +
                                      "if [ \"$1\" = -service ]; then sc.exe create \"VELTEVAN Recorder Manager\" binpath= \"$0\"; fi";

        [Fact]
        public void AReporterPatchCopiesRegistersAndStartsServices()
        {
            Installed("Gold", "VELTEVAN Reporter");
            Write(Path.Combine(BinDir, "Skins", "Blue", "skin.xml"));
            Write(Path.Combine(BinDir, "Warning.wav"));
            Write(Path.Combine(BinDir, "skins.xsd"));
            // The bin copy says "new" while the settings copy says "edited"; the assert below
            // shows the patch leaves the settings copy as it was.
            Write(Path.Combine(BinDir, "Departments.xml"), "new");
            Write(Path.Combine(SettingsDir, "Departments.xml"), "edited");
            Write(Path.Combine(BinDir, "VELTEVAN.Warehouse.ConfigService.exe"));
            Write(Path.Combine(BinDir, "ASIOSourceFilter.dll"));
            Script(Path.Combine(BinDir, "TheRecordCommunicatorServer.exe"), ComExe);
            Script(Path.Combine(BinDir, "VELTEVANRecorderMgr.exe"), ComExe);
            Script(Path.Combine(BinDir, "TheRecordPlayerService.exe"), "sleep 1");
            // The license and the AutoRun file already in the install folder are expected to be
            // gone after the patch.
            Write(Path.Combine(InstallDir, "TheRecordLicense.txt"));
            Write(Path.Combine(InstallDir, "PlayerAutoRun", "AutoRun.inf"));
            Write(Path.Combine(InstallDir, "FTRAACDecoder.DLL"));
            // FM20.DLL must be in the system folder; without it the patch fails, as the empty-bin
            // test shows.
            Write(Path.Combine(SystemDir, "FM20.DLL"));

            Exception failure = Patch();

            Assert.Equal(new string[0], Errors);
            Assert.Null(failure);
            Assert.True(File.Exists(Path.Combine(InstallDir, "Skins", "Blue", "skin.xml")));
            Assert.True(File.Exists(Path.Combine(InstallDir, "Warning.wav")));
            // skins.xsd is taken from the bin root but ends up inside Skins.
            Assert.True(File.Exists(Path.Combine(InstallDir, "Skins", "skins.xsd")));
            Assert.Equal("edited", File.ReadAllText(Path.Combine(SettingsDir, "Departments.xml")));
            // The Warehouse config service is left out of a Reporter install even though it is in
            // the bin.
            Assert.False(File.Exists(Path.Combine(InstallDir, "VELTEVAN.Warehouse.ConfigService.exe")));
            Assert.True(File.Exists(Path.Combine(InstallDir, "ASIOSourceFilter.dll")));
            Assert.False(File.Exists(Path.Combine(InstallDir, "TheRecordLicense.txt")));
            Assert.False(File.Exists(Path.Combine(InstallDir, "PlayerAutoRun", "AutoRun.inf")));
            // A single line means the communicator server ran once, with /regserver only.
            Assert.Equal("/regserver\n", File.ReadAllText(Path.Combine(InstallDir, "TheRecordCommunicatorServer.exe.args")));
            foreach (string service in new[] { "VELTEVAN Recorder Manager", "TheRecordPlayerService" })
            {
                Assert.Equal(ServiceControllerStatus.Running, new ServiceController(service).Status);
                Assert.Equal("auto\n", File.ReadAllText(Path.Combine(ServicesDir, service, "start")));
            }
            Assert.Contains("Patch installation complete", File.ReadAllText(Path.Combine(InstallDir, "SysInfo\\TheRecord Installation Log.txt")));
            // The expected sequence has no 50.
            Assert.Equal(new[] { 10, 20, 30, 40, 60, 70, 80, 90, 100 }, Progress);
            Assert.Equal("Process complete.", Messages[Messages.Count - 1]);
        }

        [Theory]
        [InlineData("Gold", "VELTEVAN Reporter", ServiceControllerStatus.Stopped)]
        [InlineData("Player", null, ServiceControllerStatus.Running)]
        public void StoppingEndsTheProductsProcessesAndServices(string key, string product, ServiceControllerStatus serviceAfter)
        {
            Installed(key, product);
            // The Recorder Manager service is marked running beforehand; only the Reporter case
            // expects it stopped, while the Player case expects it left running.
            Write(Path.Combine(ServicesDir, "VELTEVAN Recorder Manager", "status"), "Running");
            string player = Path.Combine(InstallDir, "TheRecordPlayer");
            // A copy of sleep named TheRecordPlayer gives a running process under the product's
            // name for the patch to end.
            File.Copy("/bin/sleep", player);
            using (Process running = Process.Start(player, "60"))
            {
                // Until it has started, the new process has another name.
                while (Process.GetProcessesByName("TheRecordPlayer").Length == 0 && !running.HasExited)
                    Thread.Sleep(10);
                Patch();

                // The player would otherwise sleep sixty seconds, so ending within five shows the
                // patch stopped it.
                Assert.True(running.WaitForExit(5000));
                Assert.Equal(serviceAfter, new ServiceController("VELTEVAN Recorder Manager").Status);
            }
        }

        [Fact]
        public void AWarehouseServerPatchStopsReplacesAndRecreatesItsServices()
        {
            // The product type is forced here instead of being read from an installed edition.
            PatchInstallHelper.OverrideProductType = PatchInstallHelper.ProductType.WarehouseServer;
            Write(Path.Combine(InstallDir, "FTRAACDecoder.DLL"));
            List<Process> running = new List<Process>();
            // Each service's executable is running, and its new copy installs the service on -service.
            foreach (KeyValuePair<string, string> service in new Dictionary<string, string>
            {
                { "ContentUpdaterService", "VELTEVAN.Warehouse.ContentUpdaterService" },
                { "VELTEVAN Log Finder Service", "VELTEVAN.Warehouse.LogSheetFinderService" },
            })
            {
                Script(Path.Combine(BinDir, service.Value + ".exe"), "if [ \"$1\" = -service ]; then sc.exe create \"" + service.Key + "\" binpath= \"$0\"; fi");
                // The running copy's name has no .exe, matching the process name the wait below
                // polls for.
                File.Copy("/bin/sleep", Path.Combine(InstallDir, service.Value));
                running.Add(Process.Start(Path.Combine(InstallDir, service.Value), "60"));
                while (Process.GetProcessesByName(service.Value).Length == 0 && !running[running.Count - 1].HasExited)
                    Thread.Sleep(10);
            }

            Exception failure = Patch();

            Assert.Equal(new string[0], Errors);
            Assert.Null(failure);
            // Both old executables must have been ended, and both services, recreated by the new
            // copies' -service run, must be running.
            Assert.All(running, p => Assert.True(p.WaitForExit(5000)));
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("ContentUpdaterService").Status);
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("VELTEVAN Log Finder Service").Status);
        }

        [Fact]
        public void AnUnknownExpectedNameStopsThePatchBeforeItCopies()
        {
            Installed("Gold", "VELTEVAN Reporter");
            // Unknown.dll is listed as expected but is not a name the patcher knows, so
            // verification fails.
            PatchInstallHelper.ExpectedFiles = new[] { "Warning.wav", "Unknown.dll" };
            Write(Path.Combine(BinDir, "Warning.wav"));

            Assert.IsType<PatchException>(Patch());

            Assert.Equal(new[] { "Patch verification failed. The following file/directory was not known by the patcher: [Unknown.dll]" }, Errors);
            // Warning.wav is in the bin yet was not copied, so verification runs before any
            // copying.
            Assert.False(File.Exists(Path.Combine(InstallDir, "Warning.wav")));
        }

        [Fact]
        public void AnExpectedFileMissingFromBinIsAnError()
        {
            Installed("Gold", "VELTEVAN Reporter");
            PatchInstallHelper.ExpectedFiles = new[] { "Warning.wav" };
            // The bin holds only Advice.wav, so the expected Warning.wav is missing.
            Write(Path.Combine(BinDir, "Advice.wav"));

            Assert.IsType<PatchException>(Patch());

            Assert.Equal(new[] { "Missing expected file: [Warning.wav]" }, Errors);
        }

        [Theory]
        [InlineData("sh", "-c \"exit 5\"", "Prerequisite installation failed (exit code 5): sh -c \"exit 5\"")]
        [InlineData("no-such-prerequisite", "/quiet", "Error launching prerequisite (no-such-prerequisite /quiet): ")]
        [InlineData("sh", "-c \"echo $$ > prerequisite.pid; exec sleep 600\"", "Prerequisite did not finish within five minutes: sh -c")]
        public void AFailedPrerequisiteAbortsThePatch(string fileName, string arguments, string error)
        {
            Installed("Gold", "VELTEVAN Reporter");
            // Three ways a prerequisite fails: a non-zero exit code, a program that cannot be
            // launched, and one still running after five minutes; only each message's prefix is
            // checked.
            PatchInstallHelper.PrerequisiteExes = new[] { new PatchInstallHelper.Prerequisite(fileName, arguments) };

            Exception failure = Patch();
            // The last case waits out the five minutes the patch gives a prerequisite; the
            // prerequisite still running then is ended here.
            if (File.Exists("prerequisite.pid"))
            {
                // In the third case the shell writes its own process id ($$) and exec keeps that
                // id for sleep, so this kills the sleeping prerequisite.
                Process.GetProcessById(int.Parse(File.ReadAllText("prerequisite.pid"))).Kill();
                File.Delete("prerequisite.pid");
            }

            Assert.IsType<PatchException>(failure);

            Assert.StartsWith(error, Assert.Single(Errors));
            // Progress stops at 20, so prerequisites run after the second step and nothing later
            // is reached.
            Assert.Equal(new[] { 10, 20 }, Progress);
        }

        [Fact]
        public void AnEmptyBinStillDeletesAndNamesAMissingComponent()
        {
            Installed("Gold", "VELTEVAN Reporter");
            Write(Path.Combine(InstallDir, "PlayerAutoRun", "autoRun.html"));
            // The system folder stays without FM20.DLL, which is the only error expected.
            Write(Path.Combine(InstallDir, "FTRAACDecoder.DLL"));

            Assert.IsType<PatchException>(Patch());

            // The PlayerAutoRun file is deleted even though the patch then fails for the missing
            // FM20.DLL.
            Assert.False(File.Exists(Path.Combine(InstallDir, "PlayerAutoRun", "autoRun.html")));
            Assert.Equal(new[] { "Failed to locate component: 'FM20.DLL'" }, Errors);
        }
    }
}
