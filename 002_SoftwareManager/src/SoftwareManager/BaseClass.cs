using System;
using System.Diagnostics;

namespace SoftwareManager
{
    //  BaseClass
    //
    //  Base of the service's classes: holds the event log that an instance writes to and the
    //  logging helpers that format a message and write it with the matching entry type.
    //
    public class BaseClass : IDisposable
    {
        public static bool DoDebugLogging = false;
        public EventLog OutputEventLog;

        public BaseClass(EventLog OutputLog)
        {
            OutputEventLog = OutputLog;
        }

        public BaseClass() : this(null) { }

        public virtual void SetEventLog(EventLog NewEventLog)
        {
            OutputEventLog = NewEventLog;
        }

        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public void LogError(string Format, params object[] Args) { Log(EventLogEntryType.Error, Format, Args); }
        public void LogWarning(string Format, params object[] Args) { Log(EventLogEntryType.Warning, Format, Args); }
        public void LogInfo(string Format, params object[] Args) { Log(EventLogEntryType.Information, Format, Args); }

        public void LogDebug(string Format, params object[] Args)
        {
            if (DoDebugLogging)
            {
                Log(EventLogEntryType.Information, Format, Args);
            }
        }

        private void Log(EventLogEntryType EntryType, string Format, object[] Args)
        {
            if (OutputEventLog != null)
            {
                OutputEventLog.WriteEntry(string.Format(Format, Args), EntryType);
            }
        }
    }

    //  VersionNumbers
    //
    //  The version of this service, as the assembly carries it.
    //
    public static class VersionNumbers
    {
        public static readonly string SoftwareManagerServiceString = typeof(VersionNumbers).Assembly.GetName().Version.ToString();
    }

    //  ServerCommunicationAESParam
    //
    //  The key every socket starts with, until a ConnectionStrap hands it one of its own.
    //
    public static class ServerCommunicationAESParam
    {
        public static readonly SocketForRelay.AESParams AESParam = new SocketForRelay.AESParams
        {
            AESKey = new byte[] { 0x3A, 0x91, 0x5C, 0xE2, 0x07, 0xB4, 0x6F, 0x28, 0xD1, 0x4E, 0x83, 0x19, 0xA7, 0x5B, 0xC0, 0x62,
                                  0xF8, 0x2D, 0x94, 0x0B, 0x76, 0xE9, 0x31, 0xAC, 0x58, 0x1F, 0xCB, 0x84, 0x3E, 0x67, 0xD5, 0x02 },
            AESIv = new byte[] { 0x6C, 0x13, 0xB8, 0x4F, 0xE5, 0x29, 0x9A, 0x70, 0x0D, 0xC6, 0x37, 0x82, 0x5E, 0xF1, 0xA4, 0x1B },
        };
    }

    //  OldServerKiller
    //
    //  Ends the processes of the version 7 licence server, which must not run beside this one.
    //
    public class OldServerKiller : BaseClass
    {
        public const string OldServerProcessName = "LicenseServerV7";

        public OldServerKiller(EventLog OutputLog) : base(OutputLog) { }

        public void Kill()
        {
            int CurrentProcessId = Process.GetCurrentProcess().Id;
            foreach (var OldServer in Process.GetProcessesByName(OldServerProcessName))
            {
                using (OldServer)
                {
                    if (OldServer.Id == CurrentProcessId)
                    {
                        continue;
                    }
                    OldServer.Kill();
                    LogWarning("Ended the old license server process {0} ({1}).", OldServer.ProcessName, OldServer.Id);
                }
            }
        }
    }
}
