// Stand-in for the Windows service manager, which Mono does not have (its ServiceController throws
// NotImplementedException). Compiled into DaltaLix as source, so it takes the place of the
// framework's class. Each service is a file in the folder that the SERVICE_STATE_DIR environment
// setting names, holding Running or Stopped; a service without a file is not installed, and a
// name that is not installed fails as on Windows.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        private string StateFile
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("SERVICE_STATE_DIR") ?? ".", name); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StateFile))
                    throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StateFile).Trim());
            }
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot stop " + name + " service on computer '.'.");
            File.WriteAllText(StateFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot start service " + name + " on computer '.'.");
            File.WriteAllText(StateFile, ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }
    }
}
