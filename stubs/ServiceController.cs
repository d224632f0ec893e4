// Stand-in for Windows' service control manager: Mono has no System.ServiceProcess that works.
// Each service is a folder under the directory named by SC_SERVICES_DIR (default /tmp/sc-services),
// which stubs/sc.exe creates and changes; the file "status" in it holds the service's state.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Throws InvalidOperationException for a service that does not exist.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StatusFile))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim());
            }
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Stopped)
                File.WriteAllText(StatusFile, "Stopped\n");
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Root))
                return new ServiceController[0];
            return Directory.GetDirectories(Root).Select(d => new ServiceController(Path.GetFileName(d))).ToArray();
        }

        private static string Root
        {
            get { return Environment.GetEnvironmentVariable("SC_SERVICES_DIR") ?? "/tmp/sc-services"; }
        }

        private string StatusFile
        {
            get { return Path.Combine(Root, ServiceName, "status"); }
        }
    }
}
