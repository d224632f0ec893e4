/*
 * Sets PatchInstallHelper's shared static settings and then hands control to App.Execute. It
 * supplies empty expected-file and prerequisite arrays, two reregistration lists that each name
 * one DLL with the product types it applies to, and turns off version-number updating; Main
 * returns App.Execute's result as the exit code.
 */
namespace VELTEVAN.Patch
{
	class Program
	{
		private static readonly string[] ExpectedFiles =
		{
		};

		private static readonly PatchInstallHelper.Prerequisite[] PrerequisiteExes =
		{
		};

		static PatchInstallHelper.ComponentLists cReregisterSysComponentsList = new PatchInstallHelper.ComponentLists
		{
			iDllComponents           = new System.Collections.Generic.List< PatchInstallHelper.PatchFile >
			{
				new PatchInstallHelper.PatchFile
				(
					"FM20.DLL",
					PatchInstallHelper.ProductType.Reporter,
					PatchInstallHelper.ProductType.Annotator,
					PatchInstallHelper.ProductType.Monitor
				),
			}
		};

		/// <summary>
		/// Unlike the system list, this DLL is also tagged for PlayerOnly and ReporterServer, five
		/// product types in all.
		/// </summary>
		static PatchInstallHelper.ComponentLists cReregisterVeltevanComponentsList = new PatchInstallHelper.ComponentLists
		{
			iDllComponents           = new System.Collections.Generic.List< PatchInstallHelper.PatchFile >
			{
				new PatchInstallHelper.PatchFile
				(
					"FTRAACDecoder.DLL",
					PatchInstallHelper.ProductType.Reporter,
					PatchInstallHelper.ProductType.Annotator,
					PatchInstallHelper.ProductType.Monitor,
					PatchInstallHelper.ProductType.PlayerOnly,
					PatchInstallHelper.ProductType.ReporterServer
				),
			}
		};

		[System.STAThread]
		static int Main( string[] args )
		{
			// Every static assignment here comes before the App.Execute call below.
			PatchInstallHelper.cReregisterSystemComponents = cReregisterSysComponentsList;
			PatchInstallHelper.cReregisterVeltevanComponents    = cReregisterVeltevanComponentsList;
			PatchInstallHelper.ExpectedFiles                    = ExpectedFiles;
			PatchInstallHelper.PrerequisiteExes                 = PrerequisiteExes;

			// stop the patch installer from updating version numbers
			PatchInstallHelper.cUpdateVersionNumbers = false;

			return App.Execute( args );
		}

	}
}
