/*
 * Applies a patch to an installed product. It finds the installed edition from the 32-bit registry
 * view or from OverrideProductType, then StartPatching runs fixed stages in order: verify
 * ExpectedFiles, run prerequisites, stop processes and services, stamp build numbers, copy files
 * from the bin folder beside this assembly, copy and register COM and .NET components, recreate
 * services, grant file rights and run the uninstaller's install step. The static tables pair each
 * file or directory name with the product types it applies to, and the copy and component loops
 * act on an entry only when the installed type is in its filter and the item exists in the source
 * folder. Helpers report failures through OutputError, which sets the shared HasError flag;
 * StartPatching checks that flag between stages and throws PatchException to stop. Progress goes
 * to a callback at fixed points from 10 to 100, and status, errors and reboot requests are raised
 * as static events with a null sender.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.EnterpriseServices.Internal;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VELTEVAN.Patch
{
    public class PatchInstallHelper
    {
        /// <summary>
        /// Handler shapes for the three static events below. Each handler receives a null sender
        /// because the events are raised from static helpers, so subscribers must read everything
        /// they need from the event arguments.
        /// </summary>
        public delegate void PatchMessageEvent(object sender, PatchMessageEventArgs e);
        public delegate void PatchErrorEvent(object sender, PatchErrorEventArgs e);
        public delegate void PatchRebootEvent(object sender, PatchRebootEventArgs e);

        /// <summary>
        /// These are static events, so a handler stays attached across patch runs until it
        /// unsubscribes itself. OutputMessage, OutputError and OutputReboot raise them only when a
        /// handler is attached. With no handler, messages and reboot requests are dropped, though
        /// OutputError still sets HasError.
        /// </summary>
        public static event PatchMessageEvent PatchMessage;
        public static event PatchErrorEvent PatchError;
        public static event PatchRebootEvent PatchReboot;

        /// <summary>
        /// Build number that UpdateBuildNumbersInRegistry writes to the registry and GetBuildNumber
        /// shows in the title. It is a mutable public static, so a caller may replace it before
        /// StartPatching runs.
        /// </summary>
        public static string BuildNumber = "289";

        /// <summary>
        /// Version string paired with BuildNumber. GetBuildNumber joins the two with a dot as
        /// version.build, and the registry stamping writes this value to the VersionString and
        /// VersionNumber entries.
        /// </summary>
        public static string VersionNumber = "7.0";

        /// <summary>
        /// Product editions that select which table entries apply. GetProductTypeFromRegistry can
        /// only derive Reporter, Monitor, Annotator and PlayerOnly from the registry, so
        /// WarehouseServer, WarehouseClient and ReporterServer take effect only through
        /// OverrideProductType.
        /// </summary>
        public enum ProductType
        {
            Reporter,
            Monitor,
            Annotator,
            PlayerOnly,
            WarehouseServer,
            WarehouseClient,
            ReporterServer
        }

        /// <summary>
        /// When set, GetProductTypeFromRegistry returns this value at once without touching the
        /// registry. Every stage therefore sees the override, including the nothing-installed check
        /// at the start of StartPatching.
        /// </summary>
        public static ProductType? OverrideProductType = null;

        /// <summary>
        /// Names of files and directories the patch package must contain. VerifyExpectedFiles
        /// raises an error for any name that no table lists, and the copy and register loops raise
        /// a missing-item error when an expected entry was not handled. Comparison is ordinal and
        /// case-insensitive. An empty array turns both checks off.
        /// </summary>
        public static string[] ExpectedFiles = new string[0];

        /// <summary>
        /// Shared error flag. OutputError sets it, StartPatching clears it on entry and checks it
        /// after each stage, throwing PatchException when it is set. Nothing else clears it, so a
        /// failure in one stage stops every later stage.
        /// </summary>
        public static bool HasError = false;

        /// <summary>
        /// An executable plus command-line arguments that InstallPrerequisites runs before any
        /// service is stopped or any file is copied.
        /// </summary>
        public struct Prerequisite
        {
            public string FileName { get; set; }
            public string Arguments { get; set; }

            public Prerequisite(string filename, string args)
            {
                FileName = filename;
                Arguments = args;
            }
        }

        /// <summary>
        /// Prerequisites run in array order. When the array is empty, StartPatching skips the
        /// prerequisite stage and shows no message for it.
        /// </summary>
        public static Prerequisite[] PrerequisiteExes = new Prerequisite[0];

        /// <summary>
        /// COM libraries and controls. In the registration stage, an entry is handled when its
        /// filter holds the installed type and its file exists in the source folder: the file is
        /// copied to the install root, overwriting, and then passed to RegisterCOMDll. The .config
        /// entries take the same path, so regsvr32 is launched for them too. An entry absent from
        /// the source raises an error only when ExpectedFiles names it.
        /// </summary>
        private static PatchFile[] ComDlls = new[]
        {
            //VELTEVAN Core
            new PatchFile("ASIOSourceFilter.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("ASIOSourceFilter.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("ContentConverter.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer,
                                                }),
            new PatchFile("ContentConverter.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer,
                                                }),
            new PatchFile("ContentPlayer.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("ContentPlayer.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("ContentPlayerInterfaces.dll", new ProductType[]
                                                    {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    }),
            new PatchFile("ContentPlayerInterfaces.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("ExternalControl.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.ReporterServer,
                                                                    }),
            new PatchFile("FTRAACDecoder.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer,
                                                }),
            new PatchFile("FTRAACDecoder.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer,
                                                }),
            new PatchFile("VELTEVANAacEncoder.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANAacEncoder.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANCommonInterfaces.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVANCommonInterfaces.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVANDeinterleaver.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("VELTEVANDeinterleaver.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("FTRIPCameraSource.dll", new ProductType[] {  ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor}),
            new PatchFile("FTRIPCameraSource.dll.config", new ProductType[] {  ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor}),
            new PatchFile("FTRIPMediaReceiver.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("FTRIPMediaReceiver.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANMediaMux.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANMediaMux.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANMediaWriter.dll", new ProductType[] { ProductType.Reporter, ProductType.WarehouseServer}),
            new PatchFile("VELTEVANMediaWriter.dll.config", new ProductType[] { ProductType.Reporter, ProductType.WarehouseServer }),
            new PatchFile("VELTEVANNoiseGate.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANNoiseGate.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANPeakLevels.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVANPeakLevels.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVANRecorderInterfaces.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.ReporterServer
                                                }),
            new PatchFile("VELTEVANVideoOverlayCtrl.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANVideoOverlayCtrl.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANWaveWriter.dll", new ProductType[] { ProductType.Reporter, ProductType.WarehouseServer }),
            new PatchFile("VELTEVANWaveWriter.dll.config", new ProductType[] { ProductType.Reporter, ProductType.WarehouseServer }),
            new PatchFile("FTRWMVCodec.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("FTRWMVCodec.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("ImageCapture.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("ImageCapture.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("LogData.dll", new ProductType[] { ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer  }),
            new PatchFile("LogData.dll.config", new ProductType[] { ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("LogFinder.dll", new ProductType[] {  ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor}),
            new PatchFile("LogFinder.dll.config", new ProductType[] {  ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor}),
            new PatchFile("LossOfInputMonitor.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("LossOfInputMonitor.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("OpticalDiscBurner.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("OpticalDiscBurner.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("PCMSpeedControl.dll", new ProductType[] { ProductType.Reporter, ProductType.Annotator,
                                                    ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("PCMSpeedControl.dll.config", new ProductType[] { ProductType.Reporter, ProductType.Annotator,
                                                    ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("TRContentFileSourceFilter.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRContentFileSourceFilter.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRGoldWAVContentFile.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRGoldWAVContentFile.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRLabelDateSearcher.dll", new ProductType[] { ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("TRLabelDateSearcher.dll.config", new ProductType[] { ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("TRMediaContentFile.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRMediaContentFile.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRMP3ContentFile.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRMP3ContentFile.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRTRMContentFile.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRTRMContentFile.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRWindowsRepositoryObjects.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRWindowsRepositoryObjects.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TheRecordCommunicatorClient.ocx", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("TREFoundationObjectInterfaces.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TREFoundationObjectInterfaces.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("VELTEVANFtp.dll", new ProductType[] { ProductType.Reporter, ProductType.Annotator, ProductType.Monitor }),
            new PatchFile("TRWarehouseRepositoryObjects.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRWarehouseRepositoryObjects.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.PlayerOnly,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("TRFtpRepositoryObjects.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                   ProductType.WarehouseServer
                                                }),
            new PatchFile("TRFtpRepositoryObjects.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("FoundationObjectFactories.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("FoundationObjectFactories.dll.config", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("LossOfInputMonitor.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("LossOfInputMonitor.dll.config", new ProductType[] { ProductType.Reporter }),
            new PatchFile("LogGrid.ocx", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor
            }),
        };

        /// <summary>
        /// COM executables, handled like ComDlls except that each copied file is registered by
        /// running it with /regserver through RegisterCOMExe. They are copied only after
        /// StopServices has tried to end running processes of the same names.
        /// </summary>
        private static PatchFile[] ComExes = new[]
        {
            new PatchFile("TheRecordCommunicatorServer.exe", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
            }),
            new PatchFile("VELTEVANRecorderMgr.exe", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVANReplicator.exe", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor}),
            new PatchFile("VELTEVANRecorder.exe", new ProductType[] { ProductType.Reporter, ProductType.ReporterServer }),
            new PatchFile("VELTEVANGoldMain.exe", new ProductType[] { ProductType.Reporter, ProductType.Annotator, ProductType.Monitor }),
            new PatchFile("VELTEVANSearchFolders.exe", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor })
        };

        /// <summary>
        /// .NET assemblies that stay in the install directory. Each is copied there and passed to
        /// RegisterDotNetDll with AddToGAC false and RegisterAssembly true. The result is that the
        /// assembly is registered for COM, and any GAC copy of it is removed rather than installed.
        /// </summary>
        private static PatchFile[] DotNetDllsNoGAC = new[]
        {
            new PatchFile("VELTEVAN.Warehouse.ContentFinder.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("VELTEVAN.Warehouse.LuceneCatalog.dll", new ProductType[] { ProductType.WarehouseServer }),
                                                    new PatchFile("VELTEVAN.Warehouse.SqlServerCatalog.dll", new ProductType[] { ProductType.WarehouseServer }),
            new PatchFile("Interop.TREFoundationObjectInterfacesLib.dll", new ProductType[] { ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.Interop.LogData.dll", new ProductType[] { ProductType.WarehouseServer })
        };

        /// <summary>
        /// .NET assemblies placed in the GAC without COM registration. After the copy,
        /// RegisterDotNetDll is called with AddToGAC true and RegisterAssembly false.
        /// </summary>
        private static PatchFile[] DotNetDllsGACNoRegAsm = new[]
        {
            new PatchFile("VELTEVAN.Global.Licensing.Interop.Interfaces.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor
                                                }),
        };

        /// <summary>
        /// .NET assemblies that are both registered for COM and installed into the GAC. For each
        /// one, the GAC entry is removed against the file already at the target path and the new
        /// file is copied over it. RegisterDotNetDll then registers it, removes it from the GAC
        /// again and installs it.
        /// </summary>
        private static PatchFile[] DotNetDllIntoGACs = new[]
        {
            new PatchFile("VELTEVAN.Interop.TheRecord.Communicator.Server.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("System.Windows.Interactivity.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVAN.Global.L.CC.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVAN.Global.L.SS.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVAN.Global.Licensing.Components.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVAN.Warehouse.WCFCOMBridge.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.TREdge.Navigator.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.TREdge.QueryObjects.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.Util.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.Util.Sealer.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.Toaster.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor }),
            new PatchFile("VELTEVAN.Interop.FoundationObjectInterfaces.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                    ProductType.WarehouseServer
                                                }),
            new PatchFile("VELTEVAN.Interop.Annotator.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.PlayerOnly,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVAN.Interop.OpticalDiscBurner.dll", new ProductType[] { ProductType.Reporter }),
            new PatchFile("VELTEVAN.Util.UpdateChecker.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor }),
            new PatchFile("Interop.VELTEVANRecorderInterfacesLib.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("Interop.RecorderMgrLib.dll", new ProductType[] {
                                                    ProductType.Reporter,
                                                    ProductType.Annotator,
                                                    ProductType.Monitor,
                                                }),
            new PatchFile("VELTEVAN.Warehouse.Interfaces.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.Manager.Common.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.Manager.Contracts.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.WPF.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor}),
            new PatchFile("VELTEVAN.Model.Reporter.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    ProductType.ReporterServer}),
            new PatchFile("VELTEVAN.Interop.Algorithm.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.Interop.RecorderInterfaces.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    ProductType.ReporterServer}),
            new PatchFile("VELTEVAN.Interop.CommonInterfaces.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.Interop.ContentPlayer.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.Model.Player.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor}),
            new PatchFile("VELTEVAN.TheRecord.Communicator.Client.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("VELTEVAN.Forms.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.Error.dll", new ProductType[] { ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer }),
            new PatchFile("VELTEVAN.Model.ReporterClients.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    }),
            new PatchFile("Ekasrv.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                }),
            new PatchFile("VELTEVAN.TREdge.SearchFolders.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    ProductType.WarehouseServer}),
            new PatchFile("VELTEVAN.Warehouse.LogSheetFinder.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor
                                                                }),
            new PatchFile("VELTEVAN.Forms.Open.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor
                                                                }),
            new PatchFile("VELTEVAN.Interop.FoundationObjectFactories.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor
                                                                }),
            new PatchFile("VELTEVAN.Metadata.dll", new ProductType[] {
                                                                    ProductType.Reporter,
                                                                    ProductType.PlayerOnly,
                                                                    ProductType.Annotator,
                                                                    ProductType.Monitor,
                                                                    ProductType.WarehouseServer
                                                                }),


        };


        /// <summary>
        /// Extra system components supplied by the caller. Each entry whose filter holds the
        /// installed type is resolved through SystemFileLocator and re-registered; an entry the
        /// locator cannot resolve is an error. ComponentLists is a struct, so an unset field has
        /// null lists and counts as zero.
        /// </summary>
        public static ComponentLists cReregisterSystemComponents;
        /// <summary>
        /// Extra product components supplied by the caller. Names are resolved relative to the
        /// install directory and re-registered after the fresh copies, with no product filter. A
        /// non-empty list alone is enough to make the registration stage run.
        /// </summary>
        public static ComponentLists cReregisterVeltevanComponents;

        /// <summary>
        /// When true, StartPatching stamps BuildNumber and VersionNumber into the registry and
        /// GetBuildNumber puts them in the title. When false, neither happens and the title uses
        /// the universal wording.
        /// </summary>
        public static bool cUpdateVersionNumbers = true;

        /// <summary>
        /// Install directory read from the application configuration. The key is chosen by
        /// Environment.Is64BitOperatingSystem, so a 32-bit process on a 64-bit system still reads
        /// the 64-bit key. A missing key yields null, and the Path.Combine calls that use this
        /// property then throw ArgumentNullException.
        /// </summary>
        public static string VeltevanDirectory
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return System.Configuration.ConfigurationManager.AppSettings["VELTEVANGoldDirectory64"];
                }
                else
                {
                    return System.Configuration.ConfigurationManager.AppSettings["VELTEVANGoldDirectory32"];
                }
            }
        }

        /// <summary>
        /// A file name tied to the product types it applies to. FileName is a public field rather
        /// than a property so that StartPatching can pass it by ref to
        /// SystemFileLocator.LocateFile, which lets the locator replace the stored name in place.
        /// </summary>
        public class PatchFile
        {
            /// <summary>
            /// params lets a filter be written inline, and the tables here pass explicit arrays,
            /// which params accepts unchanged. An empty filter matches no product, so the filtered
            /// loops never copy or register such an entry.
            /// </summary>
            public PatchFile(string FileName, params ProductType[] ProductFilter)
            {
                this.FileName = FileName;
                this.ProductFilter = ProductFilter;
            }

            public string FileName;
            public ProductType[] ProductFilter { get; set; }
        }

        /// <summary>
        /// The "VELTEVAN Gold Patch" source must already exist, or WriteEntry tries to create it,
        /// which needs administrator rights.
        /// </summary>
        public static void WriteToEventLog(System.Diagnostics.EventLogEntryType entryType, string message)
        {
            // The EventLog is disposed after its single entry is written, so each call opens and
            // closes the Application log anew.
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "VELTEVAN Gold Patch";
                eventLog.WriteEntry(message, entryType);
            }
        }

        /// <summary>
        /// Checks whether the current process token is in the Administrator role. Under User
        /// Account Control, a non-elevated process started by an administrator gets false, because
        /// its filtered token does not carry the group.
        /// </summary>
        public static bool HasElevatedPrivileges()
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            WindowsPrincipal p = new WindowsPrincipal(id);
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Raises the status event with a null sender; the null check keeps the call from throwing
        /// when nobody has subscribed. Unlike OutputError, this does not touch HasError, so
        /// per-file copy failures reported here do not stop the patch.
        /// </summary>
        private static void OutputMessage(string text)
        {
            if (PatchMessage != null)
            {
                PatchMessage(null, new PatchMessageEventArgs { StatusText = text });
            }
        }
        /// <summary>
        /// HasError is set before the subscriber check. An error therefore stops StartPatching at
        /// its next check even when no handler is attached.
        /// </summary>
        private static void OutputError(string error)
        {
            HasError = true;

            if (PatchError != null)
            {
                PatchError(null, new PatchErrorEventArgs { ErrorText = error });
            }
        }
        /// <summary>
        /// Only forwards the reason to subscribers. It does not set HasError, and nothing in this
        /// class reboots the machine, so acting on the request is left to the handler.
        /// </summary>
        private static void OutputReboot(string reason)
        {
            if (PatchReboot != null)
            {
                PatchReboot(null, new PatchRebootEventArgs { Reason = reason });
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive match against ExpectedFiles. The copy and register loops use
        /// it to decide whether an entry that was not handled is an error or may be skipped
        /// silently.
        /// </summary>
        private static bool IsFileExpected(string fileOrDirectoryName)
        {
            if (ExpectedFiles.Any(x => x.Equals(fileOrDirectoryName, StringComparison.OrdinalIgnoreCase))) return true;

            return false;
        }

        /// <summary>
        /// Builds the title shown for the installed edition. For a Reporter with version numbers
        /// enabled it reads "VELTEVAN Recording Suite Patch 7.0.289".
        /// </summary>
        public static string GetBuildNumber()
        {
            string product = "";
            // A null product returns the fixed not-installed text before any version formatting is
            // done.
            ProductType? type = GetProductTypeFromRegistry();
            if (type != null)
            {
                // Every ProductType value has a case, so a non-null type always leaves a non-empty
                // edition name in product.
                switch (type)
                {
                    case ProductType.Annotator:
                        product = "Annotation Suite";
                        break;
                    case ProductType.Monitor:
                        product = "Monitoring Suite";
                        break;
                    case ProductType.Reporter:
                        product = "Recording Suite";
                        break;
                    case ProductType.WarehouseServer:
                        product = "Warehouse Server";
                        break;
                    case ProductType.WarehouseClient:
                        product = "Manager Warehouse Panel";
                        break;
                    case ProductType.PlayerOnly:
                        product = "Player";
                        break;
                    case ProductType.ReporterServer:
                        product = "Reporter Server";
                        break;
                }
            }
            else
                return "No VELTEVAN Gold product is installed";

            string message;
            // Chooses between the versioned title and the universal title. The same
            // cUpdateVersionNumbers flag decides whether StartPatching writes the numbers to the
            // registry, so the title matches what gets stamped.
            if (cUpdateVersionNumbers)
                message = String.Format("VELTEVAN {0} Patch {1}.{2}", product, VersionNumber, BuildNumber);
            else
                message = String.Format("VELTEVAN {0} Universal Patch", product);

            return message;
        }

        /// <summary>
        /// Returns the full text of changes.txt from the folder holding the executing assembly, the
        /// same folder whose bin subfolder StartPatching copies from. When the file is absent it
        /// returns a fixed not-found message. Read errors other than absence are not caught.
        /// </summary>
        public static string GetBuildChanges()
        {
            StringBuilder sb = new StringBuilder();

            FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
            string changesPath = Path.Combine(fi.DirectoryName, "changes.txt");
            if (File.Exists(changesPath))
            {
                sb.Append(File.ReadAllText(changesPath));
            }
            else
                sb.Append("Could not find changes list (changes.txt).");

            return sb.ToString();
        }

        /// <summary>
        /// Requests a stop only for a service that is running, starting or continuing. Stopped,
        /// stopping, paused and pause-pending services are left alone. Stop sends the request and
        /// returns without waiting for the Stopped state.
        /// </summary>
        public static void StopService(string ServiceName)
        {
            // Don't try stopping it if it doesn't exist
            if (!ServiceController.GetServices().Any(s => s.ServiceName == ServiceName)) return;

            // Construction is wrapped on its own so that a name failing here ends the call quietly
            // instead of being reported as an error.
            ServiceController service = null;
            try
            {
                service = new ServiceController(ServiceName);
            }
            catch
            {
                return;
            }

            try
            {
                if (service.Status == ServiceControllerStatus.Running ||
                    service.Status == ServiceControllerStatus.ContinuePending ||
                    service.Status == ServiceControllerStatus.StartPending)
                {
                    service.Stop();
                }
            }
            catch (Exception ex)
            {
                // A failure to stop goes through OutputError, which sets HasError and makes
                // StartPatching halt after the service stage.
                OutputError("ERROR - An error occurred trying to stop service '" + ServiceName + "': " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Ends the processes and services that belong to the installed product, choosing the set
        /// by type. A warehouse client ends only the manager process. A warehouse server ends its
        /// processes and then its services. Every other type ends the player-side processes, stops
        /// there for PlayerOnly, and otherwise stops services before ending the remaining
        /// processes.
        /// </summary>
        public static void StopServices()
        {
            ProductType? type = GetProductTypeFromRegistry();

            // If we're installing the Manager warehouse panel then shut it down.
            if (type == ProductType.WarehouseClient)
            {
                StopProcess("TheRecordManager");
                return;
            }

            // Processes are killed first and the services named afterwards. StopService acts only
            // on a service whose status is still running or starting, so one already ended by the
            // kill is left alone.
            if (type == ProductType.WarehouseServer)
            {

                StopProcess("VELTEVAN.Warehouse.ConfigService");
                StopProcess("VELTEVAN.Warehouse.ContentFinderService");
                StopProcess("VELTEVAN.Warehouse.ContentUpdaterService");
                StopProcess("VELTEVAN.Warehouse.LogSheetFinderService");
                StopProcess("VELTEVAN.Warehouse.LogSheetUpdaterService");

                StopService("ContentFinderService");
                StopService("ContentUpdaterService");
                StopService("VELTEVAN Log Finder Service");
                StopService("VELTEVAN Log Sheet Updater");
                StopService("ConfigWindowsService");
                return;
            }



            // Processes common to every remaining type, PlayerOnly included, are ended before the
            // product type is checked again.
            StopProcess("TheRecordPlayer");
            StopProcess("TheRecordPlayerService");
            StopProcess("VELTEVANSearchFolders");
            StopProcess("TheRecordCommunicatorServer");
            StopProcess("VELTEVANGoldMain");
            StopProcess("VELTEVAN.LossOfSignalTuningTool");

            // The type is read again here. With OverrideProductType set this returns the same
            // value; otherwise it rereads the registry.
            type = GetProductTypeFromRegistry();

            if (type == ProductType.PlayerOnly)
                return; // nothing else to shutdown on player only

            // Services are stopped before the second group of processes is killed. StopService
            // returns early for any name that is not installed, so editions lacking some of these
            // services pass through without errors.
            StopService("VELTEVAN Recorder Manager");
            StopService("VELTEVAN Warehouse Config Service");
            StopService("VELTEVAN Warehouse Content Finder Service");
            StopService("VELTEVAN Warehouse Content Update Service");
            StopService("VELTEVAN Warehouse Log Sheet Finder Service");
            StopService("ReplicatorCfgService");
            StopService("VELTEVAN Replicator Service");
            StopService("VELTEVANReporterService");
            StopService("VELTEVAN Sound Check Monitor");

            StopProcess("VELTEVANRecorder");
            StopProcess("VELTEVAN.Warehouse.Synchroniser");
            StopProcess("VELTEVANRecorderCleaner");
            StopProcess("VELTEVANReplicator");
            StopProcess("VELTEVAN.ReplicatorCfgServer");
            StopProcess("VELTEVANRecorderMgr");
            StopProcess("TheRecordManager");
            StopProcess("Ekag20nt");
            StopProcess("SoundCheckMonitoring");
        }

        /// <summary>
        /// Reads Status to learn whether the service is installed. Constructing a ServiceController
        /// does not contact the service manager, but reading Status throws for an unknown name, and
        /// that exception maps to false here.
        /// </summary>
        public static bool DoesServiceExist(string ServiceName)
        {
            ServiceController service = new ServiceController(ServiceName);
            try
            {
                var status = service.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Installs the service if it is absent, then updates its description, display name and
        /// start type and starts it. Each step is a separate process launch that waits up to ten
        /// seconds. Nothing happens when PathToExe does not exist. Only creation failures are
        /// reported; failures of the later steps are swallowed, and sc.exe exit codes are not read.
        /// </summary>
        private static void CreateAndStartService(bool IsATLService, string ServiceName, string PathToExe, string ServiceDescription, string DisplayName = null)
        {
            if (File.Exists(PathToExe))
            {
                // If the service doesn't exist, recreate it
                if (!DoesServiceExist(ServiceName))
                {
                    // First call the executable with "-service" so it can install itself
                    if (IsATLService)
                    {
                        try
                        {
                            // A self-installing executable is run with -service. The wait is
                            // capped at ten seconds and the outcome is not checked before moving
                            // on.
                            ProcessStartInfo psi = new ProcessStartInfo(PathToExe, "-service");
                            psi.CreateNoWindow = true;
                            psi.UseShellExecute = true;
                            Process p = new Process { StartInfo = psi };
                            p.Start();
                            p.WaitForExit(10000);
                        }
                        catch (Exception ex)
                        {
                            OutputError("ERROR - An error occurred recreating the service" + ServiceName + ": " + ex.GetBaseException().Message);
                        }
                    }
                    else
                    {
                        // Then make sure it's running with sc.exe
                        try
                        {
                            // sc.exe expects a space after each option's equals sign. For service
                            // S and path P the command is: create "S" binpath= "P".
                            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "create \"" + ServiceName + "\" binpath= \"" + PathToExe + "\"");
                            psi.CreateNoWindow = true;
                            psi.UseShellExecute = true;
                            Process p = new Process { StartInfo = psi };
                            p.Start();
                            p.WaitForExit(10000);
                        }
                        catch (Exception ex)
                        {
                            OutputError("ERROR - An error occurred recreating the service" + ServiceName + ": " + ex.GetBaseException().Message);
                        }
                    }
                }

                // Update the service description
                if (!String.IsNullOrEmpty(ServiceDescription))
                {
                    // This also runs for services that already existed, so each patch refreshes
                    // the description. An empty description skips the call and leaves the current
                    // one in place.
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "description \"" + ServiceName + "\" \"" + ServiceDescription + "\"");
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = true;
                        Process p = new Process { StartInfo = psi };
                        p.Start();
                        p.WaitForExit(10000);
                    }
                    catch (Exception) { }
                }

                // Update the service display name if defined
                string displayName = "";
                // With no display name the fragment stays empty, so the config call below changes
                // only the start type and leaves the current display name unchanged.
                if (!String.IsNullOrEmpty(DisplayName))
                {
                    displayName = " displayname= \"" + DisplayName + "\"";
                }

                // Update the service startup type to automatic
                try
                {
                    // For service S with display name D this runs: config "S"  displayname= "D"
                    // start= auto. The doubled space comes from the fragment's leading space and
                    // falls between arguments.
                    ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "config \"" + ServiceName + "\" " + displayName + " start= auto");
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = true;
                    Process p = new Process { StartInfo = psi };
                    p.Start();
                    p.WaitForExit(10000);
                }
                catch (Exception) { }

                // Make sure that it's running
                try
                {
                    // Start is requested even when the service is already running; sc.exe then
                    // reports an error that is ignored here, like every other outcome of this
                    // call.
                    ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "start \"" + ServiceName + "\"");
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = true;
                    Process p = new Process { StartInfo = psi };
                    p.Start();
                    p.WaitForExit(10000);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Follows CreateAndStartService step for step, but sets the start type to manual and never
        /// issues a start. After the patch the service stays stopped until something else starts
        /// it.
        /// </summary>
        private static void CreateLOSDService(bool IsATLService, string ServiceName, string PathToExe, string ServiceDescription, string DisplayName = null)
        {
            if (File.Exists(PathToExe))
            {
                // If the service doesn't exist, recreate it
                if (!DoesServiceExist(ServiceName))
                {
                    // First call the executable with "-service" so it can install itself
                    if (IsATLService)
                    {
                        try
                        {
                            ProcessStartInfo psi = new ProcessStartInfo(PathToExe, "-service");
                            psi.CreateNoWindow = true;
                            psi.UseShellExecute = true;
                            Process p = new Process { StartInfo = psi };
                            p.Start();
                            p.WaitForExit(10000);
                        }
                        catch (Exception ex)
                        {
                            OutputError("ERROR - An error occurred recreating the service" + ServiceName + ": " + ex.GetBaseException().Message);
                        }
                    }
                    else
                    {
                        // Then make sure it's running with sc.exe
                        try
                        {
                            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "create \"" + ServiceName + "\" binpath= \"" + PathToExe + "\"");
                            psi.CreateNoWindow = true;
                            psi.UseShellExecute = true;
                            Process p = new Process { StartInfo = psi };
                            p.Start();
                            p.WaitForExit(10000);
                        }
                        catch (Exception ex)
                        {
                            OutputError("ERROR - An error occurred recreating the service" + ServiceName + ": " + ex.GetBaseException().Message);
                        }
                    }
                }

                // Update the service description
                if (!String.IsNullOrEmpty(ServiceDescription))
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "description \"" + ServiceName + "\" \"" + ServiceDescription + "\"");
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = true;
                        Process p = new Process { StartInfo = psi };
                        p.Start();
                        p.WaitForExit(10000);
                    }
                    catch (Exception) { }
                }

                // Update the service display name if defined
                string displayName = "";
                if (!String.IsNullOrEmpty(DisplayName))
                {
                    displayName = " displayname= \"" + DisplayName + "\"";
                }

                // Update the service startup type to manual
                try
                {
                    // Sets the manual start type; unlike the automatic variant, no sc.exe start
                    // call follows.
                    ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "config \"" + ServiceName + "\" " + displayName + " start= manual");
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = true;
                    Process p = new Process { StartInfo = psi };
                    p.Start();
                    p.WaitForExit(10000);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Chooses the services to create from the product type. PlayerOnly and a warehouse client
        /// get none. A warehouse server gets five self-installing services. Every other type gets a
        /// fixed set of six automatic services plus one manual-start service through
        /// CreateLOSDService. CreateAndStartService does nothing for an executable that is not
        /// installed, so an edition without a given program skips its service.
        /// </summary>
        public static void RecreateServices()
        {
            // If we need to create services, do it with this method
            string path = string.Empty;
            // GetProductTypeFromRegistry is called once per comparison, and each call rereads the
            // registry unless OverrideProductType is set.
            if (PatchInstallHelper.GetProductTypeFromRegistry() == ProductType.PlayerOnly ||
                PatchInstallHelper.GetProductTypeFromRegistry() == ProductType.WarehouseClient)
                return;

            if (PatchInstallHelper.GetProductTypeFromRegistry() == ProductType.WarehouseServer)
            {
                // All five warehouse services self-install with -service. Only the first three get
                // an explicit display name, and all five pass an empty description, so their
                // description call is skipped.
                path = Path.Combine(VeltevanDirectory, "VELTEVAN.Warehouse.ConfigService.exe");
                CreateAndStartService(true, "ConfigWindowsService", path, "", "VELTEVAN Warehouse Configuration Service");
                path = Path.Combine(VeltevanDirectory, "VELTEVAN.Warehouse.ContentUpdaterService.exe");
                CreateAndStartService(true, "ContentUpdaterService", path, "", "VELTEVAN Content Updater Service");
                path = Path.Combine(VeltevanDirectory, "VELTEVAN.Warehouse.ContentFinderService.exe");
                CreateAndStartService(true, "ContentFinderService", path, "", "VELTEVAN Content Finder Service");

                path = Path.Combine(VeltevanDirectory, "VELTEVAN.Warehouse.LogSheetUpdaterService.exe");
                CreateAndStartService(true, "VELTEVAN Log Sheet Updater", path, "");
                path = Path.Combine(VeltevanDirectory, "VELTEVAN.Warehouse.LogSheetFinderService.exe");
                CreateAndStartService(true, "VELTEVAN Log Finder Service", path, "");
                return;
            }

            // The first three of these self-install with -service and the next three are created
            // through sc.exe create. All six are set to automatic start and started.
            path = Path.Combine(VeltevanDirectory, "VELTEVANRecorderCleaner.exe");
            CreateAndStartService(true, "VELTEVAN Recorder Cleaner", path, "Deletes archived files.");

            path = Path.Combine(VeltevanDirectory, "VELTEVANRecorderMgr.exe");
            CreateAndStartService(true, "VELTEVAN Recorder Manager", path, "Creates and manages one or more VELTEVAN Recorder objects.");
            path = Path.Combine(VeltevanDirectory, "VELTEVANReplicator.exe");
            CreateAndStartService(true, "VELTEVAN Replicator Service", path, "Copies TRM files to storage and backup folders.");
            path = Path.Combine(VeltevanDirectory, "TheRecordPlayerService.exe");
            CreateAndStartService(false, "TheRecordPlayerService", path, "Provides remote access to VELTEVAN Player.", "VELTEVAN Player Service");
            path = Path.Combine(VeltevanDirectory, "VELTEVAN.ReplicatorCfgServer.exe");
            CreateAndStartService(false, "ReplicatorCfgService", path, "Provides access to replicator configuration via WCF", "VELTEVAN Replicator Configuration Service");
            path = Path.Combine(VeltevanDirectory, "VELTEVAN.ReporterService.exe");
            CreateAndStartService(false, "VELTEVANReporterService", path, "Provides access to recorder via WCF", "VELTEVAN Reporter Service");
            path = Path.Combine(VeltevanDirectory, "SoundCheckMonitoring.exe");
            // This service is created or updated with manual start and is not started.
            CreateLOSDService(false, "VELTEVAN Sound Check Monitor", path, "Provides ability to detect loss of signal", "VELTEVAN Sound Check Monitor");
        }

        /// <summary>
        /// Grants the local Users group Modify rights on three workspace files, skipping any file
        /// that does not exist. AddAccessRule merges the new allow rule into the file's existing
        /// rules rather than replacing them. Errors are not caught, so an access-control failure
        /// leaves StartPatching as an exception rather than through HasError.
        /// </summary>
        public static void SetFileAccessRights()
        {
            // The file names are resolved inside the workspace folder, which CopyWholeDirectories
            // refreshes during the file stage for the products that include it.
            string[] workspaceFiles = new[] { "aHearings.lnm", "Standard.lnm", "Workspace.wks" };
            foreach (string workspace in workspaceFiles)
            {
                string toModify = Path.Combine(VeltevanDirectory, "VBA Projects", workspace);
                if (File.Exists(toModify))
                {
                    FileSecurity security = File.GetAccessControl(toModify);
                    // Modify covers read, write, execute and delete, but not changing permissions
                    // or taking ownership.
                    var rule = new FileSystemAccessRule("Users", FileSystemRights.Modify, AccessControlType.Allow);
                    security.AddAccessRule(rule);
                    File.SetAccessControl(toModify, security);
                }
            }
        }

        /// <summary>
        /// Ends every process with the given name, given without the .exe extension as
        /// GetProcessesByName expects. CloseMainWindow only posts a close request, and HasExited is
        /// checked straight away without waiting, so a process still running at that moment is
        /// killed. Every failure is swallowed, including a process that exits between the check and
        /// Kill.
        /// </summary>
        public static void StopProcess(string ProcessName)
        {
            foreach (Process p in Process.GetProcessesByName(ProcessName))
            {

                p.CloseMainWindow();
                try
                {
                    //Check whether the process is still running.
                    if (!p.HasExited)
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Registers a COM library silently with regsvr32 /s and waits up to two seconds. A missing
        /// file returns with no error, and regsvr32's exit code is not read, so only a failure to
        /// launch regsvr32 reaches OutputError.
        /// </summary>
        public static void RegisterCOMDll(string FullPath)
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            FileInfo fir = new FileInfo(FullPath);

            try
            {
                // The path is quoted so that an install directory containing spaces reaches
                // regsvr32 as one argument.
                ProcessStartInfo psi = new ProcessStartInfo("regsvr32.exe", "\"" + fir.FullName + "\" /s");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = true;
                Process p = new Process { StartInfo = psi };
                p.Start();
                p.WaitForExit(2000);
            }
            catch (Exception ex)
            {
                OutputError("ERROR -  An error occurred trying to register " + fir.Name + ": " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Registers an out-of-process COM server by running it with /regserver and waits up to two
        /// seconds. As with RegisterCOMDll, a missing file is skipped silently and only a launch
        /// failure is reported.
        /// </summary>
        public static void RegisterCOMExe(string FullPath)
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            FileInfo fir = new FileInfo(FullPath);

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(fir.FullName, "/regserver");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = true;
                Process p = new Process { StartInfo = psi };
                p.Start();
                p.WaitForExit(2000);
            }
            catch (Exception ex)
            {
                OutputError("ERROR - An error occurred trying to register " + fir.Name + ": " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Works through Publish in a fixed order. RegisterAssembly true registers the assembly for
        /// COM, a GAC removal always follows, and AddToGAC true then installs it into the GAC.
        /// Because removal always runs, AddToGAC false leaves the assembly outside the GAC.
        /// Registration and removal failures are swallowed; only a GacInstall failure reaches
        /// OutputError.
        /// </summary>
        public static void RegisterDotNetDll(string FullPath, bool AddToGAC, bool RegisterAssembly)
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            FileInfo fir = new FileInfo(FullPath);
            Publish p = new Publish();

            try
            {
                if (RegisterAssembly)
                {
                    try
                    {
                        p.RegisterAssembly(FullPath);
                    }
                    catch { }
                }

                try
                {
                    // Removal comes before GacInstall, so the install below places the file now on
                    // disk; any removal failure is ignored.
                    p.GacRemove(FullPath);
                }
                catch { }

                if (AddToGAC)
                    p.GacInstall(FullPath);
            }
            catch (Exception ex)
            {
                OutputError("ERROR - An error occurred trying to register " + fir.Name + ": " + ex.GetBaseException().Message);
            }
        }

        private static void UpdateRegistry()
        {
            RegistryKey hklmx32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey hklmx64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            if (hklmx32 != null) hklmx32.Close();
            if (hklmx64 == null) return;
            hklmx64.Close();
        }

        /// <summary>
        /// Stamps BuildNumber and VersionNumber into the product's keys under the 32-bit registry
        /// view. Warehouse types return at once. The Player key gets both values. Every type other
        /// than PlayerOnly also logs the previously installed version, then updates the main key,
        /// the manager key and its two subkeys. Each key is opened writable and skipped when
        /// absent, so only keys that already exist are changed.
        /// </summary>
        private static void UpdateBuildNumbersInRegistry()
        {
            RegistryKey hklmx32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey subkey = null;

            // Warehouse server and client leave the registry untouched. Neither type can come from
            // the registry, so this return applies only under OverrideProductType.
            if (GetProductTypeFromRegistry() == ProductType.WarehouseServer ||
                GetProductTypeFromRegistry() == ProductType.WarehouseClient)
                return;

            // The Player key is opened and closed once for each of its two values, so each write
            // stands on its own.
            subkey = hklmx32.OpenSubKey(@"SOFTWARE\VELTEVAN\Player", true);
            if (subkey != null)
            {
                subkey.SetValue("BuildNumber", BuildNumber);
                subkey.Close();
            }

            subkey = hklmx32.OpenSubKey(@"SOFTWARE\VELTEVAN\Player", true);
            if (subkey != null)
            {
                subkey.SetValue("VersionString", VersionNumber);
                subkey.Close();
            }

            // Everything below is skipped for PlayerOnly, which only has its Player key values
            // stamped.
            if (GetProductTypeFromRegistry() != ProductType.PlayerOnly)
            {
                subkey = hklmx32.OpenSubKey(@"SOFTWARE\VELTEVAN\Gold", true);
                if (subkey != null)
                {
                    // Log the original version of VELTEVAN
                    string buildNumber = (string)subkey.GetValue("BuildNumber");
                    // Both values are read before the overwrite below, so the log line records the
                    // previous version. The casts require string values; a missing value becomes
                    // null and prints as empty text.
                    string versionString = (string)subkey.GetValue("VersionString");
                    // Appends to the installation log in the SysInfo subfolder of the install
                    // directory, the same file StartPatching writes. The folder must already
                    // exist, because StreamWriter does not create directories.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(VeltevanDirectory, "SysInfo\\TheRecord Installation Log.txt"), true))
                    {
                        // For example, an installed 6.5 build 120 logs "HH:mm:ss(VELTEVAN Patch)
                        // Existing Gold build number is 6.5.120".
                        sw.WriteLine(DateTime.Now.ToString("HH:mm:ss'(VELTEVAN Patch) Existing Gold build number is '") + versionString + "." + buildNumber);
                    }
                    // The values are overwritten only after the previous ones have been logged.
                    subkey.SetValue("BuildNumber", BuildNumber);
                    subkey.SetValue("VersionString", VersionNumber);
                    subkey.Close();
                }

                // The manager key takes only the build number, while the two subkeys below take
                // only the version.
                subkey = hklmx32.OpenSubKey(@"SOFTWARE\VELTEVAN\Manager", true);
                if (subkey != null)
                {
                    subkey.SetValue("BuildNumber", BuildNumber);
                    subkey.Close();
                }

                subkey = hklmx32.OpenSubKey(@"SOFTWARE\VELTEVAN\Manager\Access", true);
                if (subkey != null)
                {
                    subkey.SetValue("VersionNumber", VersionNumber);
                    subkey.Close();
                }

                subkey = hklmx32.OpenSubKey(@"SOFTWARE\VELTEVAN\Manager\Guardian", true);
                if (subkey != null)
                {
                    subkey.SetValue("VersionNumber", VersionNumber);
                    subkey.Close();
                }
            }

            hklmx32.Close();
        }

        /// <summary>
        /// Raises an error for each ExpectedFiles name that none of the eight copy and component
        /// tables mentions, comparing ordinally and case-insensitively. Directory entries match on
        /// DirectoryName and all others on FileName; DeleteFiles is not consulted. Each unknown
        /// name produces its own error, so StartPatching stops after this stage when any name is
        /// unknown.
        /// </summary>
        private static void VerifyExpectedFiles()
        {
            foreach (string fileOrDirName in ExpectedFiles)
            {
                bool known = CopyWholeDirectories.Any(s => s.DirectoryName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             CopyOnlyFiles.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             NewFiles.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             ComDlls.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             ComExes.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             DotNetDllsNoGAC.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             DotNetDllsGACNoRegAsm.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase)) ||
                             DotNetDllIntoGACs.Any(s => s.FileName.Equals(fileOrDirName, StringComparison.OrdinalIgnoreCase));

                if (!known)
                {
                    OutputError(String.Format("Patch verification failed. The following file/directory was not known by the patcher: [{0}]", fileOrDirName));
                }
            }
        }

        /// <summary>
        /// Runs each prerequisite in order, hidden, and waits up to five minutes for each. A launch
        /// failure stops the remaining prerequisites. A non-zero exit other than 3010, or a
        /// prerequisite still running after five minutes, also stops them, and records an error.
        /// </summary>
        private static void InstallPrerequisites()
        {
            foreach (Prerequisite prerequisite in PrerequisiteExes)
            {
                // Each prerequisite gets a fresh Process with a hidden window and no console
                // window.
                Process p = new Process();
                p.StartInfo.FileName = prerequisite.FileName;
                p.StartInfo.Arguments = prerequisite.Arguments;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;

                try
                {
                    if (!p.Start())
                    {
                        OutputError(String.Format("Could not launch prerequisite: {0} {1}", p.StartInfo.FileName, p.StartInfo.Arguments));
                        break;
                    }
                }
                catch (Exception ex)
                {
                    OutputError(String.Format("Error launching prerequisite ({0} {1}): {2}", p.StartInfo.FileName, p.StartInfo.Arguments, ex.Message));
                    break;
                }

                // 300000 milliseconds is the five-minute limit. After a timeout, the process is
                // left running and the later prerequisites are not started.
                if (!p.WaitForExit(300000))
                {
                    OutputError(String.Format("Prerequisite did not finish within five minutes: {0} {1}", p.StartInfo.FileName, p.StartInfo.Arguments));
                    return;
                }
                // A zero exit code moves straight on. 3010 counts as success with a reboot
                // request: it raises a status message and the reboot event, and the loop continues
                // with the next prerequisite.
                if (p.ExitCode != 0)
                {
                    // 3010 means the installation succeeded but needs a reboot
                    if (p.ExitCode == 3010)
                    {
                        OutputMessage(String.Format("Prerequisite requires a system reboot after patch: {0}", prerequisite.FileName));
                        // The reboot event carries the prerequisite's name. Patching continues, so
                        // any reboot is left until after the patch.
                        OutputReboot(String.Format("Requested by {0}", prerequisite.FileName));
                    }
                    else
                    {
                        OutputError(String.Format("Prerequisite installation failed (exit code {0}): {1} {2}", p.ExitCode, p.StartInfo.FileName, p.StartInfo.Arguments));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the installed edition, or null when none is found. The main product key is tried
        /// first in the 32-bit registry view, and its Product value is mapped by exact,
        /// case-sensitive match. Only when that key is absent does the Player key decide, giving
        /// PlayerOnly. A main key with an unrecognised or missing Product value therefore yields
        /// null, which StartPatching treats as nothing installed.
        /// </summary>
        private static ProductType? GetProductTypeFromRegistry()
        {
            if (OverrideProductType.HasValue)
                return OverrideProductType;

            RegistryKey hklmx32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // The null-conditional guards the base key. OpenSubKey returns null for an absent key,
            // and that null is what selects between the two branches.
            RegistryKey subkey = hklmx32?.OpenSubKey(@"SOFTWARE\VELTEVAN\Gold", false);
            ProductType? type = null;

            if (subkey != null)
            {
                string product = (string)subkey.GetValue("Product");
                // A switch on a null string matches no case, so a missing Product value leaves
                // type null.
                switch (product)
                {
                    case "VELTEVAN Reporter":
                        type = ProductType.Reporter;
                        break;
                    case "VELTEVAN Monitor":
                        type = ProductType.Monitor;
                        break;
                    case "VELTEVAN Log Notes":
                        type = ProductType.Annotator;
                        break;
                }
                subkey.Close();
            }
            else
            {
                subkey = hklmx32?.OpenSubKey(@"SOFTWARE\VELTEVAN\Player", false);
                if (subkey != null)
                {
                    type = ProductType.PlayerOnly;
                    subkey.Close();
                }
            }

            return type;
        }

        /// <summary>
        /// A source directory copied recursively into a target path under the install directory,
        /// for the listed product types.
        /// </summary>
        private class DirectoryAndTarget
        {
            public DirectoryAndTarget(string DirectoryName, string TargetPath, params ProductType[] ProductFilter)
            {
                this.DirectoryName = DirectoryName;
                this.TargetPath = TargetPath;
                this.ProductFilter = ProductFilter;
            }

            public string DirectoryName { get; set; }
            public string TargetPath { get; set; }
            public ProductType[] ProductFilter { get; set; }
        }

        /// <summary>
        /// Each directory under the source bin folder is mirrored into the same-named folder of the
        /// install directory: all subfolders are created and every file is overwritten. Files
        /// already in the target but absent from the source are left in place.
        /// </summary>
        private static DirectoryAndTarget[] CopyWholeDirectories = new[]
        {
            new DirectoryAndTarget("Skins", "Skins",            ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new DirectoryAndTarget("ManagerAddins", "ManagerAddins", ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseClient),
            new DirectoryAndTarget("GoldMainSkins", "GoldMainSkins", ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new DirectoryAndTarget("VBA Projects", "VBA Projects",      ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
        };

        /// <summary>
        /// A file to copy, add or delete. AbsolutePath, when set, names the destination folder
        /// outright. Otherwise TargetPath is a folder relative to the install directory, and null
        /// or empty means the install directory itself.
        /// </summary>
        private class FileAndTarget
        {
            public FileAndTarget(string FileName, string TargetPath, string AbsolutePath, params ProductType[] ProductFilter)
            {
                this.FileName = FileName;
                this.TargetPath = TargetPath;
                this.AbsolutePath = AbsolutePath;
                this.ProductFilter = ProductFilter;
            }

            public string FileName { get; set; }
            public string TargetPath { get; set; }
            public string AbsolutePath { get; set; }
            public ProductType[] ProductFilter { get; set; }
        }
        /// <summary>
        /// Plain copies that overwrite and register nothing. None of these entries sets
        /// AbsolutePath, so each lands in the install directory or the named subfolder. File.Copy
        /// does not create folders, so a subfolder that neither exists nor was made by
        /// CopyWholeDirectories makes the copy throw, and that is reported as an error.
        /// </summary>
        private static FileAndTarget[] CopyOnlyFiles = new[]
        {
            new FileAndTarget("Ekag20nt.exe", "", null,                           ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("Ekc3220.dll", "", null,                                ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("Ekc6420.dll", "", null,                                ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),

            new FileAndTarget("HIDWatch.dll", "", null,                   ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("TheRecordPlayer.exe", "", null,            ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("TheRecordPlayer.exe.config", "", null,            ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVANRecorderCleaner.exe", "", null,                     ProductType.Reporter),
            new FileAndTarget("TheRecordManager.exe", "", null,                       ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("SoundCheckMonitoring.exe", "", null,                     ProductType.Reporter),
            new FileAndTarget("SoundCheckMonitoring.exe.config", "", null,                     ProductType.Reporter),
            new FileAndTarget("VELTEVAN.LossOfSignalTuningTool.exe", "", null,                     ProductType.Reporter),
            new FileAndTarget("Tippee.exe", "", null,                                 ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("Warning.wav", "", null,                                ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("Advice.wav", "", null,                                 ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),

            new FileAndTarget("Player.chm", "", null,                                 ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),

            new FileAndTarget("VELTEVANGold8NormalView.xml", "Skins", null,                ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVANGoldNormalView.xml", "Skins", null,                 ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("TheRecord8NormalView.xml", "Skins", null,              ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("TheRecordNormalView.xml", "Skins", null,               ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("skins.xsd", "Skins", null,                             ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),

            new FileAndTarget("LOGDATALib.dll", "", null,                             ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.WordList.dll", "", null,                           ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.QNotes.dll", "", null,                           ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.IPCamera.Onvif.Client.dll", "", null,                           ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
             new FileAndTarget("SelectCertificate.exe", "", null,                           ProductType.Reporter),
            new FileAndTarget("VELTEVAN.Util.DiscWriterControl.dll", "", null,                           ProductType.Reporter),

            new FileAndTarget("TheRecordManager.exe.config", "", null,                     ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("TheRecordPlayerService.exe", "", null,                     ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            
            new FileAndTarget("VELTEVAN.ReplicatorCfgServer.exe", "", null,                    ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Interop.ContentConverter.dll", "", null,               ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Interop.LogGrid.dll", "", null,                        ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Util.RemovableWriterControl.dll", "", null,            ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("UnifiedUninstaller.exe", "", null,                         ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Warehouse.WCFCOMBridge.dll.config", "", null,                         ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("WarehouseEndpoints.config", "", null,                      ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer),
            new FileAndTarget("WarehouseBindings.config", "", null,                      ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Settings.dll", "", null,                               ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Warehouse.LogSheetFinder.dll.config", "", null,        ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer),
            new FileAndTarget("NLog.dll", "", null,                                       ProductType.Reporter, ProductType.PlayerOnly, ProductType.Annotator, ProductType.Monitor, ProductType.WarehouseServer),

            new FileAndTarget("VELTEVAN.Manager.Access.dll", "ManagerAddins", null,                ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.Access.AudioCD.dll", "ManagerAddins", null,        ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessArchive.dll", "ManagerAddins", null,         ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessBasic.dll", "ManagerAddins", null,           ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessDVD.dll", "ManagerAddins", null,             ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessReformat.dll", "ManagerAddins", null,        ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessReformatBasic.dll", "ManagerAddins", null,   ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessReformatGold.dll", "ManagerAddins", null,    ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessSaveCopy.dll", "ManagerAddins", null,        ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessSaveCopyBaic.dll", "ManagerAddins", null,    ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.AccessSaveCopyEncrypt.dll", "ManagerAddins", null, ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.SealUnseal.dll", "ManagerAddins", null,            ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.ReformatFromTags.dll", "ManagerAddins", null,      ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.ImportRestore.dll", "ManagerAddins", null,         ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.ImportIngest.dll", "ManagerAddins", null,          ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.Import.IngestMarantz.dll", "ManagerAddins", null,  ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("VELTEVAN.Manager.Import.dll", "ManagerAddins", null,                ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),

            new FileAndTarget("TRPlayerAutoRun.exe", "PlayerAutoRun", null,                   ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),

            new FileAndTarget("VELTEVAN.Warehouse.ConfigService.exe", "", null,                    ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.ConfigurationUtility.exe", "", null,                    ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.ConfigurationUtility.exe.config", "", null,                    ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.ContentFinderService.exe", "", null,             ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.ContentUpdaterService.exe", "", null,            ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.LogSheetFinderService.exe", "", null,            ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.LogSheetFinderService.exe.config", "", null,     ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.LogSheetUpdaterService.exe", "", null,           ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.LogSheetUpdaterService.exe.config", "", null,    ProductType.WarehouseServer),
            new FileAndTarget("VELTEVAN.Warehouse.Synchroniser.exe", "", null,                     ProductType.WarehouseServer),

            new FileAndTarget("VELTEVAN.Manager.Monitor.dll", "ManagerAddins", null,               ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Monitor.dll.config", "ManagerAddins", null,        ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Replication.dll", "ManagerAddins", null,           ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Replication.dll.config", "ManagerAddins", null,    ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.UsageStatistics.dll", "ManagerAddins", null,           ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.UsageStatistics.dll.config", "ManagerAddins", null,    ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Warehouse.dll", "ManagerAddins", null,             ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Warehouse.dll.config", "ManagerAddins", null,      ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Duplication.dll", "ManagerAddins", null,           ProductType.WarehouseClient),
            new FileAndTarget("VELTEVAN.Manager.Duplication.dll.config", "ManagerAddins", null,    ProductType.WarehouseClient),         
           
            new FileAndTarget("VELTEVAN PTY LTD -5.7 License v1.txt", "", null,      ProductType.Reporter, ProductType.Annotator, ProductType.Monitor, ProductType.PlayerOnly),
            new FileAndTarget("Castle.Core.dll", "", null,                    ProductType.Reporter),
            new FileAndTarget("Castle.Facilities.Logging.dll", "", null,      ProductType.Reporter),
            new FileAndTarget("Castle.Services.Logging.Log4netIntegration.dll", "", null, ProductType.Reporter),
            new FileAndTarget("Castle.Windsor.dll", "", null,                 ProductType.Reporter),
            new FileAndTarget("log4net.dll", "", null,                        ProductType.Reporter),
            
            new FileAndTarget("HttpNamespaceManagerLib.dll", "", null,        ProductType.WarehouseServer),
            new FileAndTarget("Interop.NATUPNPLib.dll", "", null,             ProductType.WarehouseServer),
            new FileAndTarget("Interop.NETCONLib.dll", "", null,              ProductType.WarehouseServer),
            new FileAndTarget("Interop.NetFwTypeLib.dll", "", null,           ProductType.WarehouseServer),
            new FileAndTarget("Lucene.Net.dll", "", null,                     ProductType.WarehouseServer),
        };

        // Don't copy these if they're already there - otherwise they would be overwritten
        // - mostly the platform administrator would edit the department.xml file and we don't want to break that
        private static FileAndTarget[] NewFiles = new[]
        {
            new FileAndTarget("Departments.xml", null, @"C:\VELTEVANSettings", ProductType.Reporter, ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("PrimaryBackupAssociations.txt", null, @"C:\VELTEVANSettings", ProductType.Reporter, ProductType.Annotator, ProductType.Monitor)
        };

        /// <summary>
        /// Files removed from the install directory for the listed products, looked up under
        /// TargetPath, or at the install root when TargetPath is null. A file that is already gone
        /// is skipped without error.
        /// </summary>
        private static FileAndTarget[] DeleteFiles = new[]
        {
            new FileAndTarget("autoRun.html", "PlayerAutoRun", null,  ProductType.Reporter,ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("AutoRun.inf", "PlayerAutoRun", null,   ProductType.Reporter,ProductType.Annotator, ProductType.Monitor),
            new FileAndTarget("TheRecordLicense.txt", null, null,   ProductType.Reporter,ProductType.Annotator, ProductType.Monitor),
        };

        /// <summary>
        /// Two optional lists of extra components to re-register: DLLs through regsvr32 and
        /// executables through /regserver.
        /// </summary>
        public struct ComponentLists
        {
            public List<PatchFile> iDllComponents;
            public List<PatchFile> iExeComponents;

            public int Count()
            {
                // Null lists count as zero, so a default instance reports 0. For example, two DLLs
                // and a null executable list give 2.
                return (iDllComponents != null ? iDllComponents.Count() : 0) + (iExeComponents != null ? iExeComponents.Count() : 0);
            }
        }

        /// <summary>
        /// Runs the whole patch. HasError is reset, each stage reports problems through
        /// OutputError, and the flag is checked at set points, throwing PatchException so that
        /// later stages never run. Exceptions not caught inside the stages, such as a failed copy
        /// in the component loops or an access-control failure, also leave through this method. The
        /// product type is read once for the null check and again before copying, and the copy
        /// stages use that second reading through type.Value.
        /// </summary>
        internal static void StartPatching(Action<int> progressCallback)
        {
            HasError = false;

            // With no product found, the error is raised and the exception thrown before anything
            // is logged or changed.
            if (GetProductTypeFromRegistry() == null)
            {
                OutputError("No VELTEVAN Gold product is installed. This patch cannot be applied.");
                throw new PatchException();
            }

            // The log sits in the SysInfo folder of the install directory and is appended to. That
            // folder must exist, because StreamWriter does not create directories.
            string logFilePath = Path.Combine(VeltevanDirectory, "SysInfo\\TheRecord Installation Log.txt");
            using (StreamWriter sw = new StreamWriter(logFilePath, true))
            {
                sw.WriteLine("____________");
                // The single quotes mark literal text inside the format string. A run at 14:05:09
                // on 3 March writes "14:05:09(VELTEVAN Patch) Logging started: 03-03-yyyy (mm-dd)
                // at 14:05:09", with the year filled in.
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss'(VELTEVAN Patch) Logging started:' MM-dd-yyyy '(mm-dd) at' HH:mm:ss"));
                // GetBuildNumber rereads the product type, so the logged title names the same
                // edition the patch targets.
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss'(VELTEVAN Patch) Installing: '") + GetBuildNumber());
            }

            OutputMessage("Process starting...");
            OutputMessage("Verifying installation files...");

            // Verification runs before the first HasError check. An unknown expected name
            // therefore stops the patch before any prerequisite, service or file is touched.
            VerifyExpectedFiles();

            // Progress reaches 10 after verification. The callback is optional, and each report is
            // skipped when it is null.
            if (progressCallback != null) progressCallback(10);

            if (HasError) throw new PatchException();

            // Count() is the LINQ extension on the array and equals its Length here.
            if (PrerequisiteExes.Count() > 0)
            {
                OutputMessage("Installing prerequisites...");
                InstallPrerequisites();
            }
            if (progressCallback != null) progressCallback(20);

            if (HasError) throw new PatchException();

            OutputMessage("Stopping services...");
            // Processes and services are stopped before the registry is stamped and before any
            // file is overwritten, so files are replaced only after their programs were asked to
            // end.
            StopServices();

            if (progressCallback != null) progressCallback(30);

            if (HasError) throw new PatchException();

            // With version updating off, the registry keeps its current numbers and only the files
            // change.
            if (cUpdateVersionNumbers)
            {
                OutputMessage("Updating build numbers in registry...");
                UpdateBuildNumbersInRegistry();
            }

            if (progressCallback != null) progressCallback(40);

            if (HasError) throw new PatchException();

            // Get directory with new files
            FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
            // Source files are read from the bin folder beside the executing assembly, not from
            // the current directory.
            string sourceDir = Path.Combine(fi.DirectoryName, "bin");




            // The type is read again here. Every filter check below dereferences type.Value, so it
            // depends on the product found at the start still being present.
            ProductType? type = GetProductTypeFromRegistry();

            // The whole file stage is skipped when no listed item exists in the source and no
            // delete target is present. A package holding only components then goes straight to
            // registration.
            if (StageRequired_FilesAndDirectories(sourceDir))
            {
                OutputMessage("Copying directories and files...");
                foreach (var s in CopyWholeDirectories)
                {
                    // copiedAny turns true once any file in the directory is copied. A directory
                    // that is filtered out, absent from the source, or whose files all fail to
                    // copy counts as missing when ExpectedFiles names it.
                    bool copiedAny = false;
                    // If we're filtering by product, check it first
                    if (s.ProductFilter.Contains(type.Value) && Directory.Exists(Path.Combine(sourceDir, s.DirectoryName)))
                    {
                        try
                        {
                            // src and tgt resolve to full paths, so the Replace calls below can
                            // map each source path onto the target tree.
                            DirectoryInfo src = new DirectoryInfo(Path.Combine(sourceDir, s.DirectoryName));
                            DirectoryInfo tgt = new DirectoryInfo(Path.Combine(VeltevanDirectory, s.TargetPath));

                            // Check if the target directory exists (top level), if not create it.
                            if (!tgt.Exists)
                            {
                                tgt.Create();
                            }

                            // Create any directories (and sub or sub-sub directories) that might be missing
                            foreach (string dirPath in Directory.GetDirectories(src.FullName, "*", SearchOption.AllDirectories))
                            {
                                // We NEED to do a CreateDirectory to create any missing folders
                                Directory.CreateDirectory(dirPath.Replace(src.FullName, tgt.FullName));
                            }

                            //Copy the actual files into any missing folders
                            foreach (string file in Directory.GetFiles(src.FullName, "*.*", SearchOption.AllDirectories))
                            {
                                try
                                {
                                    // Each target path is built by substituting the target root
                                    // for every occurrence of the source root in the source path.
                                    // For source root S and target root T, the file S\a\b.xml is
                                    // copied to T\a\b.xml.
                                    File.Copy(file, file.Replace(src.FullName, tgt.FullName), true);
                                    copiedAny = true;
                                }
                                catch (Exception ex)
                                {
                                    // One failed file is only a status message, not an error, so
                                    // the patch continues. It leaves copiedAny false only if no
                                    // other file in the directory succeeded.
                                    OutputMessage("An error occurred copying " + file + ": " + ex.GetBaseException().Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures outside the per-file loop, such as creating the target
                            // folders, are real errors and set HasError.
                            OutputError("An error occurred copying files: " + ex.GetBaseException().Message);
                        }
                    }

                    // An expected directory that was not copied is an error. Directories not named
                    // in ExpectedFiles may be absent without complaint.
                    if (!copiedAny && IsFileExpected(s.DirectoryName))
                    {
                        OutputError(String.Format("Missing expected directory: [{0}]", s.DirectoryName));
                    }
                }

                // Copy standalone Exes, DLLs, etc

                foreach (var s in CopyOnlyFiles)
                {
                    // Uses the same pattern as the directory loop. An entry outside the product
                    // filter or absent from the source is skipped, and it counts as an error only
                    // when ExpectedFiles names it.
                    bool copiedAny = false;
                    // If we're filtering by product, check it first
                    if (s.ProductFilter.Contains(type.Value) && File.Exists(Path.Combine(sourceDir, s.FileName)))
                    {
                        try
                        {

                            // If an absolute path is specified, it has priority
                            if (!String.IsNullOrEmpty(s.AbsolutePath))
                            {
                                // make sure the directory exists
                                if (!Directory.Exists(s.AbsolutePath))
                                {
                                    Directory.CreateDirectory(s.AbsolutePath);
                                }
                                // AbsolutePath takes priority over TargetPath, and its folder is
                                // created first so that File.Copy has somewhere to write.
                                File.Copy(Path.Combine(sourceDir, s.FileName), Path.Combine(s.AbsolutePath, s.FileName), true);
                            }
                            else if (String.IsNullOrEmpty(s.TargetPath))
                                File.Copy(Path.Combine(sourceDir, s.FileName), Path.Combine(VeltevanDirectory, s.FileName), true);
                            else
                                File.Copy(Path.Combine(sourceDir, s.FileName), Path.Combine(VeltevanDirectory, s.TargetPath, s.FileName), true);
                            // Reached only when the copy did not throw.
                            copiedAny = true;
                        }
                        catch (Exception ex)
                        {
                            OutputError("An error occurred copying " + s.FileName + ": " + ex.GetBaseException().Message);
                        }

                    }

                    if (!copiedAny && IsFileExpected(s.FileName))
                    {
                        OutputError(String.Format("Missing expected file: [{0}]", s.FileName));
                    }
                }


                // Copy new DLLs, Exes and assemblies in only
                foreach (var s in NewFiles)
                {
                    // Uses the same checks as CopyOnlyFiles, but an existing destination file is
                    // never overwritten, so edits made on the installed system survive the patch.
                    bool copiedAny = false;
                    // If we're filtering by product, check it first
                    if (s.ProductFilter.Contains(type.Value) && File.Exists(Path.Combine(sourceDir, s.FileName)))
                    {
                        try
                        {
                            // If an absolute path is specified, it has priority
                            if (!String.IsNullOrEmpty(s.AbsolutePath))
                            {
                                // make sure the directory exists
                                if (!Directory.Exists(s.AbsolutePath))
                                {
                                    Directory.CreateDirectory(s.AbsolutePath);
                                }
                                // Don't copy if it already exists
                                if (!File.Exists(Path.Combine(s.AbsolutePath, s.FileName)))
                                    File.Copy(Path.Combine(sourceDir, s.FileName), Path.Combine(s.AbsolutePath, s.FileName), true);
                            }
                            else if (String.IsNullOrEmpty(s.TargetPath))
                            {
                                // Don't copy if it already exists
                                if (!File.Exists(Path.Combine(VeltevanDirectory, s.FileName)))
                                    File.Copy(Path.Combine(sourceDir, s.FileName), Path.Combine(VeltevanDirectory, s.FileName), true);
                            }
                            else
                            {
                                // Don't copy if it already exists
                                if (!File.Exists(Path.Combine(VeltevanDirectory, s.TargetPath, s.FileName)))
                                    File.Copy(Path.Combine(sourceDir, s.FileName), Path.Combine(VeltevanDirectory, s.TargetPath, s.FileName), true);
                            }
                            // Set even when the copy was skipped because the file already existed,
                            // so an existing file satisfies ExpectedFiles.
                            copiedAny = true;
                        }
                        catch (Exception ex)
                        {
                            OutputError("An error occurred copying " + s.FileName + ": " + ex.GetBaseException().Message);
                        }
                    }
                    if (!copiedAny && IsFileExpected(s.FileName))
                    {
                        OutputError(String.Format("Missing expected new file: [{0}]", s.FileName));
                    }
                }

                // Look for files to delete
                foreach (var s in DeleteFiles)
                {
                    // If we're filtering by product, check it first
                    if (s.ProductFilter.Contains(type.Value))
                    {
                        // Deletion has no source check. A listed file is removed whenever the
                        // product matches and the file exists in the install directory, and a
                        // failed delete is an error.
                        if (String.IsNullOrEmpty(s.TargetPath))
                        {
                            if (File.Exists(Path.Combine(VeltevanDirectory, s.FileName)))
                            {
                                try
                                {
                                    File.Delete(Path.Combine(VeltevanDirectory, s.FileName));
                                }
                                catch (Exception ex)
                                {
                                    OutputError("An error occurred deleting " + s.FileName + ": " + ex.GetBaseException().Message);
                                }
                            }
                        }
                        else
                        {
                            if (File.Exists(Path.Combine(VeltevanDirectory, s.TargetPath, s.FileName)))
                            {
                                try
                                {
                                    File.Delete(Path.Combine(VeltevanDirectory, s.TargetPath, s.FileName));
                                }
                                catch (Exception ex)
                                {
                                    OutputError("An error occurred deleting " + s.FileName + ": " + ex.GetBaseException().Message);
                                }
                            }
                        }
                    }
                }
            }

            // Progress 60 marks the end of the file stage and is reported whether or not that
            // stage ran.
            if (progressCallback != null) progressCallback(60);

            if (HasError) throw new PatchException();

            // The registration stage runs when any component exists in the source or when either
            // re-register list is non-empty.
            if (StageRequired_ComponentsAndAssemblies(sourceDir))
            {
                OutputMessage("Copying and registering DLLs...");

                // Register new DLL
                if (type != null)
                {
                    // One Publish instance is reused for the pre-copy GAC removals below.
                    Publish pub = new Publish();
                    SystemFileLocator fileFind;

                    foreach (var dllfile in DotNetDllsNoGAC)
                    {
                        bool registeredAny = false;
                        // The copy overwrites and is not caught, so a locked target throws out of
                        // StartPatching instead of going through OutputError.
                        if (File.Exists(Path.Combine(sourceDir, dllfile.FileName)) && dllfile.ProductFilter.Contains(type.Value))
                        {
                            File.Copy(Path.Combine(sourceDir, dllfile.FileName), Path.Combine(VeltevanDirectory, dllfile.FileName), true);
                            RegisterDotNetDll(Path.Combine(VeltevanDirectory, dllfile.FileName), false, true);
                            registeredAny = true;
                        }

                        // .Net DLLs that don't need to be added to the GAC but DO need to be registered in the registry
                        if (!registeredAny && IsFileExpected(dllfile.FileName))
                        {
                            OutputError(String.Format("Missing expected DLL (no GAC): [{0}]", dllfile.FileName));
                        }
                    }
                    foreach (var dllfile in DotNetDllsGACNoRegAsm)
                    {
                        bool registeredAny = false;
                        if (File.Exists(Path.Combine(sourceDir, dllfile.FileName)) && dllfile.ProductFilter.Contains(type.Value))
                        {
                            string target = Path.Combine(VeltevanDirectory, dllfile.FileName);
                            try
                            {
                                // This removal acts on the file already at the target, before the
                                // copy replaces it. RegisterDotNetDll then removes and installs
                                // again against the new file. Any removal failure, including a
                                // target that does not exist yet, is ignored.
                                pub.GacRemove(target);
                            }
                            catch { }
                            File.Copy(Path.Combine(sourceDir, dllfile.FileName), target, true);
                            RegisterDotNetDll(target, true, false);
                            registeredAny = true;
                        }

                        if (!registeredAny && IsFileExpected(dllfile.FileName))
                        {
                            OutputError(String.Format("Missing expected DLL (GAC, no RegAsm): [{0}]", dllfile.FileName));
                        }
                    }


                    // .Net DLLs that need to be added to the GAC and registered in the registry
                    foreach (var dllfile in DotNetDllIntoGACs)
                    {
                        bool registeredAny = false;
                        if (File.Exists(Path.Combine(sourceDir, dllfile.FileName)) && dllfile.ProductFilter.Contains(type.Value))
                        {
                            string target = Path.Combine(VeltevanDirectory, dllfile.FileName);
                            try
                            {
                                pub.GacRemove(target);
                            }
                            catch { }
                            File.Copy(Path.Combine(sourceDir, dllfile.FileName), target, true);
                            RegisterDotNetDll(target, true, true);
                            registeredAny = true;
                        }

                        if (!registeredAny && IsFileExpected(dllfile.FileName))
                        {
                            OutputError(String.Format("Missing expected DLL (GAC): [{0}]", dllfile.FileName));
                        }
                    }


                    {
                        // Each system component's FileName is passed by ref. Whatever LocateFile
                        // writes back replaces the name stored in the caller's list and is the
                        // path given to the register call, and the entry keeps that name
                        // afterwards.
                        fileFind = new SystemFileLocator();

                        if (cReregisterSystemComponents.iDllComponents != null)
                        {
                            foreach (var dll in cReregisterSystemComponents.iDllComponents)
                            {
                                if (dll.ProductFilter.Contains(type.Value))
                                {
                                    if (fileFind.LocateFile(ref dll.FileName))
                                    {
                                        RegisterCOMDll(dll.FileName);
                                    }
                                    else
                                    {
                                        // A component the locator cannot find is an error and
                                        // stops the patch at the next check.
                                        OutputError(String.Format("Failed to locate component: '{0}'", dll.FileName));
                                    }
                                }
                            }
                        }

                        if (cReregisterSystemComponents.iExeComponents != null)
                        {
                            foreach (var exe in cReregisterSystemComponents.iExeComponents)
                            {
                                if (exe.ProductFilter.Contains(type.Value))
                                {
                                    if (fileFind.LocateFile(ref exe.FileName))
                                    {
                                        RegisterCOMExe(exe.FileName);
                                    }
                                    else
                                    {
                                        OutputError(String.Format("Failed to locate component: '{0}'", exe.FileName));
                                    }
                                }
                            }
                        }
                    }
                }

                // Progress 70 is reported only when the registration stage runs; when the stage is
                // skipped, progress goes from 60 to 80.
                if (progressCallback != null) progressCallback(70);

                // Register VELTEVAN COM DLLs
                foreach (var dllfile in ComDlls)
                {
                    bool registeredAny = false;
                    // The file is copied from the source root to the install root. The copy is not
                    // caught, so an overwrite failure escapes as an exception.
                    if (File.Exists(Path.Combine(sourceDir, dllfile.FileName)) && dllfile.ProductFilter.Contains(type.Value))
                    {
                        File.Copy(Path.Combine(sourceDir, dllfile.FileName), Path.Combine(VeltevanDirectory, dllfile.FileName), true);
                        RegisterCOMDll(Path.Combine(VeltevanDirectory, dllfile.FileName));
                        registeredAny = true;
                    }

                    if (!registeredAny && IsFileExpected(dllfile.FileName))
                    {
                        OutputError(String.Format("Missing expected COM DLL: [{0}]", dllfile.FileName));
                    }
                }

                // Register VELTEVAN COM Exes
                foreach (var exefile in ComExes)
                {
                    bool registeredAny = false;
                    if (File.Exists(Path.Combine(sourceDir, exefile.FileName)) && exefile.ProductFilter.Contains(type.Value))
                    {
                        File.Copy(Path.Combine(sourceDir, exefile.FileName), Path.Combine(VeltevanDirectory, exefile.FileName), true);
                        RegisterCOMExe(Path.Combine(VeltevanDirectory, exefile.FileName));
                        registeredAny = true;
                    }

                    if (!registeredAny && IsFileExpected(exefile.FileName))
                    {
                        OutputError(String.Format("Missing expected COM EXE: [{0}]", exefile.FileName));
                    }
                }

                // Install-directory components are re-registered for every product type, with no
                // filter, after the fresh copies above. A missing file is an error.
                if (cReregisterVeltevanComponents.iDllComponents != null)
                {
                    foreach (var dll in cReregisterVeltevanComponents.iDllComponents)
                    {
                        string target = Path.Combine(VeltevanDirectory, dll.FileName);
                        if (File.Exists(target))
                        {
                            RegisterCOMDll(target);
                        }
                        else
                        {
                            OutputError(String.Format("File not found '{0}': Unable to reregister.", dll.FileName));
                        }
                    }
                }
                if (cReregisterVeltevanComponents.iExeComponents != null)
                {
                    foreach (var exe in cReregisterVeltevanComponents.iExeComponents)
                    {
                        string target = Path.Combine(VeltevanDirectory, exe.FileName);
                        if (File.Exists(target))
                        {
                            RegisterCOMExe(target);
                        }
                        else
                        {
                            OutputError(String.Format("File not found '{0}': Unable to reregister.", exe.FileName));
                        }
                    }
                }

            }

            // Progress 80 closes the registration stage. Any registration error stops the patch
            // here, before services are created.
            if (progressCallback != null) progressCallback(80);

            if (HasError) throw new PatchException();

            OutputMessage("Creating services...");
            // Services are created or updated only after all files are in place, so each service
            // is set up for the patched executable.
            RecreateServices();

            // Runs even if service creation reported errors, because those are checked only after
            // the uninstaller step.
            SetFileAccessRights();

            if (progressCallback != null) progressCallback(90);

            // The uninstaller copied earlier is run with -install and given ten seconds. Every
            // failure is ignored, and its exit code is not read.
            string uninstallerPath = Path.Combine(VeltevanDirectory, "UnifiedUninstaller.exe");
            if (File.Exists(uninstallerPath))
            {
                try
                {
                    Process p = new Process { StartInfo = new ProcessStartInfo(uninstallerPath, "-install") };
                    p.Start();
                    p.WaitForExit(10000);
                }
                catch { }
            }

            // Errors raised during service creation surface here, after the service and
            // uninstaller steps have already run. A failure leaves the completion line out of the
            // log.
            if (HasError) throw new PatchException();

            if (progressCallback != null) progressCallback(100);

            OutputMessage("Process complete.");
            using (StreamWriter sw = new StreamWriter(logFilePath, true))
            {
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss'(VELTEVAN Patch) Patch installation complete'"));
            }
        }

        #region Staging checks

        /// <summary>
        /// True if any stage item is present, regardless of product. Delete entries are checked where
        /// the delete loop looks: under their TargetPath, or at the install root when it is empty.
        /// </summary>
        internal static bool StageRequired_FilesAndDirectories(string aSourceDir)
        {
            // Path.Combine throws ArgumentNullException for a null part, hence the empty fallback
            // for delete entries whose TargetPath is null.
            return  Array.Exists(CopyWholeDirectories, p => Directory.Exists(Path.Combine(aSourceDir, p.DirectoryName))) ||
                    Array.Exists(CopyOnlyFiles, p => File.Exists(Path.Combine(aSourceDir, p.FileName))) ||
                    Array.Exists(NewFiles, p => File.Exists(Path.Combine(aSourceDir, p.FileName))) ||
                    Array.Exists(DeleteFiles, p => File.Exists(Path.Combine(VeltevanDirectory, p.TargetPath ?? "", p.FileName)));
        }

        /// <summary>
        /// Returns true when any component file exists in the source, ignoring product filters, or
        /// when either re-register list holds at least one entry.
        /// </summary>
        internal static bool StageRequired_ComponentsAndAssemblies(string aSourceDir)
        {
            return  Array.Exists(DotNetDllsNoGAC, aAssm => File.Exists(Path.Combine(aSourceDir, aAssm.FileName))) ||
                Array.Exists(DotNetDllsGACNoRegAsm, aAssm => File.Exists(Path.Combine(aSourceDir, aAssm.FileName))) ||
                Array.Exists(DotNetDllIntoGACs, aAssm => File.Exists(Path.Combine(aSourceDir, aAssm.FileName))) ||
                Array.Exists(ComDlls, aCom => File.Exists(Path.Combine(aSourceDir, aCom.FileName))) ||
                Array.Exists(ComExes, aCom => File.Exists(Path.Combine(aSourceDir, aCom.FileName))) ||
                cReregisterSystemComponents.Count() > 0 ||
                cReregisterVeltevanComponents.Count() > 0;
        }

        #endregion
    }
}
