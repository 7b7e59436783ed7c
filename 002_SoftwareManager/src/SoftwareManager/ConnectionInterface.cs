/*
 * Declares the contract each connection type offers the service: shutdown, event-log wiring,
 * running until finished, identification, health checking, and a cleanup callback that receives
 * the connection.
 */
using System;
using System.Diagnostics;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        public interface ConnectionInterface : IDisposable
        {
            void ShutdownInstance(bool LeaveClient);
            void SetEventLog(EventLog OutputEventLog);
            void HandleTillTheEnd();
            string GetConnectionID();
            ConnectionClassTypes.ConnectionTypeEnum GetConnectionType();
            void SetCleanupFunction(Action<ConnectionInterface> Connection);
            bool ConnectionOK();
        }

    }
}
