// Stand-in for System.EnterpriseServices.Internal.Publish, whose constructor Mono does not
// implement. GAC work is handed to Mono's gacutil. This host has no COM, so RegisterAssembly only
// checks that the file is a .NET assembly.
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            Gacutil("-i \"" + AssemblyPath + "\"");
        }

        /// <summary>
        /// Removes every version in the GAC that has the name of the assembly at AssemblyPath.
        /// </summary>
        public void GacRemove(string AssemblyPath)
        {
            Gacutil("-u " + AssemblyName.GetAssemblyName(AssemblyPath).Name);
        }

        /// <summary>
        /// Throws BadImageFormatException for a file that is not a .NET assembly.
        /// </summary>
        public void RegisterAssembly(string AssemblyPath)
        {
            AssemblyName.GetAssemblyName(AssemblyPath);
        }

        private static void Gacutil(string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("gacutil " + arguments + " failed: " + output.Trim());
            }
        }
    }
}
