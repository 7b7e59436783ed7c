/*
 * Starts and stops the service's parts and re-checks the license every five minutes. Run validates
 * the license DLL, loads options, draws a random eight-byte instance identifier, and loads and
 * registers the license file. It then starts the UDP broadcast responder, a TCP listener thread
 * and a resolver thread, and returns -2 or -1 on a DLL or license failure before any of these are
 * started. The resolver thread resolves server connections once, then starts a timer whose handler
 * checks expiry, may run OldServerKiller, rescans and reloads options. Stop takes these parts down
 * in a fixed order, and an unhandled-exception hook logs the crash and exits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;

namespace SoftwareManager
{
    public partial class SoftwareManagerService : BaseClass
    {
        /// <summary>
        /// Static reference to the running service, set at the start of Run.
        /// </summary>
        public static SoftwareManagerService ThingInItself;
        public BroadcastHandler BCH;
        public System.Timers.Timer ServerScanner;
        public Thread ResolverThread;
        public static LicenseDLLWrapper DLLWrapper;
        /// <summary>
        /// Filled with random bytes in Run and included in every broadcast reply.
        /// </summary>
        public byte[] InstanceIdentifier = new byte[8];
        protected RNGCryptoServiceProvider RNG = new RNGCryptoServiceProvider();

        public SoftwareManagerService(EventLog OutputLog) : base(OutputLog)
        {
            BCH = new BroadcastHandler(OutputEventLog);
        }

        public override void Dispose()
        {
            try
            {
                // Any failure here, such as DLLWrapper still being null because Run never created
                // it, is swallowed, and the remaining disposals are skipped.
                BCH.Dispose();
                ServerScanner?.Dispose();
                DLLWrapper.Dispose();
                RNG.Dispose();
                base.Dispose();
            }
            catch { }
            GC.SuppressFinalize(this);
        }

        public int Run()
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
            ThingInItself = this;
            DLLWrapper = new LicenseDLLWrapper(false);
            string SignatureError = "";
            // The DLL's signature is checked before any other call into it. On failure Run returns
            // -2 before options or threads are touched.
            if (!DLLWrapper.IsValid(out SignatureError))
            {
                LogError("License.dll does not appear to be valid. Signature Error: {0}", SignatureError);
                return -2;
            }
            OptionHandlerAPI.Instance.LoadOptions();
            OptionHandlerAPI.Instance.SetServerMode(new ServerModeStruct());
            DoDebugLogging = OptionHandlerAPI.Instance.GetOptionBool("DebugLog", false);
            // The TCP port comes from the ConnectionPort option, with a default of 4460, and the
            // broadcast responder advertises it.
            ConnectionHandlerAPI.Instance.SetTCPPort((ushort)OptionHandlerAPI.Instance.GetOptionInt("ConnectionPort", 4460));
            var ConnectionLog = new EventLog();
            ConnectionLog.Source = OutputEventLog.Source;
            ConnectionLog.Log = OutputEventLog.Log;
            ConnectionHandlerAPI.Instance.SetEventLog(ConnectionLog);
            RNG.GetBytes(InstanceIdentifier);

            var LoadResult = GetLicenseFromFile(OptionHandlerAPI.Instance.GetOptionString("License File Path", ""));
            if (LoadResult != LicenseDLLWrapper.DllResponse.LICENSE_ERROR_NONE)
            {
                string ErrorText;
                DLLWrapper.TranslateErrorCode(out ErrorText, (int)LoadResult);
                LogError("Error loading the keyfile.  Dll returned error: \"{0}\".", ErrorText);
                // The hosting service is stopped only if it has registered itself.
                if (LicenseService.LicenseService.SelfReference != null)
                {
                    LicenseService.LicenseService.SelfReference.Stop();
                }
                return -1;
            }

            var programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string installFolder = programDataFolder + @"\CIMCO AS\DALRIVO Update\Install";
            Directory.CreateDirectory(installFolder);

            // The broadcast responder listens on UDP port 4451 and replies with the TCP port set
            // above.
            BCH.StartResponder(4451, ConnectionHandlerAPI.Instance.GetTCPPort(), InstanceIdentifier);
            var ListenerThread = new Thread(ConnectionHandlerAPI.Instance.StartListening);
            ListenerThread.Start();
            ResolverThread = new Thread(ResolverThreadFunc);
            ResolverThread.Start();
            return 0;
        }

        public void ResolverThreadFunc()
        {
            ConnectionHandlerAPI.Instance.ResolveServerConnections();
            // 300,000 ms is five minutes. The timer is created only after the first resolve
            // finishes.
            ServerScanner = new System.Timers.Timer(300000);
            ServerScanner.Elapsed += OnTimer;
            ServerScanner.Enabled = true;
        }

        public void OnTimer(object Source, ElapsedEventArgs e)
        {
            JToken Option;
            LicenseHandlerAPI.Instance.GetOption("ExpiryDateDealer", out Option);
            // Missing options read as 0. DaysLeft uses the dealer expiry when it is set and
            // otherwise the regular one, while ExpirySum is zero when both values are zero or
            // cancel out.
            int ExpirySum = Option.Value<int?>().GetValueOrDefault();
            int DaysLeft = Option.Value<int?>().GetValueOrDefault();
            LicenseHandlerAPI.Instance.GetOption("ExpiryDate", out Option);
            ExpirySum += Option.Value<int?>().GetValueOrDefault();
            if (DaysLeft == 0)
            {
                DaysLeft = Option.Value<int?>().GetValueOrDefault();
            }
            if (DaysLeft != 0)
            {
                long SecondsSinceEpoch = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // The expiry value is treated as a day count since 1970. With a value of 20,010 on
                // day 20,000, ten days remain; on day 20,010 the result is 0 and the warning is
                // logged.
                DaysLeft -= (int)(SecondsSinceEpoch / 86400L);
                if (DaysLeft <= 0)
                {
                    LogWarning("License has expired!");
                }
            }
            int AllowV7 = OptionHandlerAPI.Instance.GetOptionInt("AllowV7", 0);
            // OldServerKiller runs when AllowV7 is 0 and the two expiry values sum to zero.
            if (AllowV7 == 0 && ExpirySum == 0)
            {
                using (var Killer = new OldServerKiller(OutputEventLog))
                {
                    Killer.Kill();
                }
            }
            ConnectionHandlerAPI.Instance.RescanForServers();
            // Options are reloaded on every tick, so a changed DebugLog setting takes effect
            // within five minutes.
            OptionHandlerAPI.Instance.LoadOptions();
            DoDebugLogging = OptionHandlerAPI.Instance.GetOptionBool("DebugLog", false);
        }

        public LicenseDLLWrapper.DllResponse GetLicenseFromFile(string FilePath)
        {
            int Handle = DLLWrapper.NewHandle();
            var Result = DLLWrapper.CheckFile(Handle, FilePath);
            if (Result != LicenseDLLWrapper.DllResponse.LICENSE_ERROR_NONE)
            {
                return Result;
            }
            string LicenseInfo;
            DLLWrapper.GetLicenseInfo(Handle, out LicenseInfo, "");
            string ServerLicense;
            DLLWrapper.GetLicenseInfo(Handle, out ServerLicense, "USELICENSESRV");
            var LicenseJson = (JObject)JsonConvert.DeserializeObject(LicenseInfo);
            int DealerExpiry = LicenseJson.Value<int?>("ExpiryDateDealer").GetValueOrDefault();
            // A license whose server part starts with "null" and that has no dealer expiry stops
            // the hosting service and is reported as having no license.
            if (ServerLicense.StartsWith("null") && DealerExpiry == 0)
            {
                LogError("Stopping License Server.  License Key does not contain License Server license.");
                if (LicenseService.LicenseService.SelfReference != null)
                {
                    LicenseService.LicenseService.SelfReference.Stop();
                }
                return LicenseDLLWrapper.DllResponse.LICENSE_ERROR_INSTANCE_HAS_NO_LICENSE;
            }
            string FullInfo = "";
            DLLWrapper.GetLicenseInfo(Handle, out FullInfo, "");
            string ComputerIdentification;
            DLLWrapper.GetComputerIdentification(out ComputerIdentification);
            // Only a license that passes both checks is handed to LicenseHandlerAPI, together with
            // this computer's identification.
            LicenseHandlerAPI.Instance.Init(FullInfo, ComputerIdentification, OutputEventLog);
            return LicenseDLLWrapper.DllResponse.LICENSE_ERROR_NONE;
        }

        public int Stop()
        {
            LogError("Stop signal received.  Stopping");
            // The resolver thread is joined first; it creates ServerScanner once its first resolve
            // returns, before ServerScanner is stopped below.
            ResolverThread.Join();
            LogDebug("Joined Resolverthread");
            ConnectionHandlerAPI.Instance.StopListening();
            LogDebug("Stopped Listening");
            // After SignalStop, the responder notices the cleared flag at its next receive
            // timeout, and WaitForDone blocks until its thread ends.
            BCH.SignalStop();
            BCH.WaitForDone();
            LogDebug("Stopped broadcasthandler");
            ServerScanner.Stop();
            LogDebug("Stopped ServerScanner");
            ResolverThread = null;
            ConnectionHandlerAPI.Instance.KillConnections();
            LogDebug("Should be stopped now.");
            return 0;
        }

        private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            var CrashLog = new EventLog();
            // The event source is created if it is missing so the crash can be written; the
            // process then exits with code 1.
            if (!EventLog.SourceExists("DALRIVO License Server Main"))
            {
                EventLog.CreateEventSource("DALRIVO License Server Main", "DALRIVO License Server");
            }
            CrashLog.Source = "DALRIVO License Server Main";
            CrashLog.Log = "DALRIVO License Server";
            CrashLog.WriteEntry(e.ExceptionObject.ToString());
            Environment.Exit(1);
        }
    }
}
