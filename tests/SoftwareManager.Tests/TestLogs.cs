/*
 * Points Mono's file-based event log store at a temporary folder for each process before any log
 * is used. Sources are created under one log name, entries are read back per source, and the
 * folder is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SoftwareManager.Tests
{
    // Event logs for the tests, kept by Mono's file-based event log in a folder of their own.
    public static class TestLogs
    {
        public const string LogName = "DALRIVO License Server";
        /// <summary>
        /// The process id in the folder name keeps separate test processes from writing into the
        /// same log store.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "SoftwareManager.Tests.EventLog." + Process.GetCurrentProcess().Id);

        static TestLogs()
        {
            // The static constructor sets the variable before Create, Entries or Delete first
            // runs, so EventLog calls made through this class go to the temporary folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Folder);
        }

        public static EventLog Create(string source)
        {
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, LogName);
            return new EventLog(LogName) { Source = source };
        }

        public static List<EventLogEntry> Entries(EventLog log) =>
            new EventLog(LogName).Entries.Cast<EventLogEntry>().Where(e => e.Source == log.Source).ToList();

        public static void Delete()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }
}
