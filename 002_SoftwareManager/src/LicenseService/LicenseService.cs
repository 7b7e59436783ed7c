/*
 * Runs the licence server as a Windows service: on start it makes sure its event log source
 * exists, then builds a SoftwareManagerService that writes to that log and runs it, and on stop it
 * stops that same instance.
 */
using System.Diagnostics;
using System.ServiceProcess;
using SoftwareManager;

namespace LicenseService
{
    //  LicenseService
    //
    //  The Windows service that hosts the licence server, and the program's start.
    //
    public class LicenseService : ServiceBase
    {
        public static LicenseService SelfReference;
        private SoftwareManagerService Service;

        public LicenseService()
        {
            ServiceName = "DALRIVO License Server";
            SelfReference = this;
        }

        protected override void OnStart(string[] args)
        {
            // The source has to be registered under this log before entries can be written with
            // it, and the check keeps a restart from registering it again.
            if (!EventLog.SourceExists("DALRIVO License Server Main"))
            {
                EventLog.CreateEventSource("DALRIVO License Server Main", "DALRIVO License Server");
            }
            var ServiceLog = new EventLog();
            ServiceLog.Source = "DALRIVO License Server Main";
            ServiceLog.Log = "DALRIVO License Server";
            Service = new SoftwareManagerService(ServiceLog);
            Service.Run();
        }

        protected override void OnStop()
        {
            Service.Stop();
        }

        public static void Main()
        {
            ServiceBase.Run(new LicenseService());
        }
    }
}
