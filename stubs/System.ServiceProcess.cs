// Stand-in for Windows' service manager (System.ServiceProcess) on machines without one: a
// service counts as running while a process of its name runs on this machine.
using System.Diagnostics;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public sealed class ServiceController : IDisposable
    {
        private readonly string name;
        public ServiceController(string name) { this.name = name; }
        public ServiceControllerStatus Status
        {
            get { return Process.GetProcessesByName(name).Length > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }
        public void Dispose() { }
    }
}
