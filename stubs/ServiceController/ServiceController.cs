// Stand-in for the Windows Service Control Manager, which Mono does not provide off Windows.
// A service's state is the status name (Running, Stopped, ...) written in a text file named after
// the service, in the folder that the environment variable SERVICE_STATUS_DIR names.
using System.IO;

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

    public class ServiceController : ComponentModel.Component
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string file = Path.Combine(Environment.GetEnvironmentVariable("SERVICE_STATUS_DIR") ?? ".", serviceName);
                if (!File.Exists(file))
                {
                    throw new InvalidOperationException($"Service {serviceName} was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(file).Trim());
            }
        }
    }
}
