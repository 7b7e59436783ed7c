/*
 * Keeps the service's options in an in-memory JSON object alongside the current server mode, and
 * saves the options to a JSON file under the common application data folder. Every setter writes
 * one key and then calls DumpOptions, which passes the stored options through ExtractOptions to
 * fill in defaults before writing them out. ExtractOptions also merges options received locally or
 * from a master into a fresh object, and reports whether the password or debug flag changed. After
 * each save, a node whose server mode is Master broadcasts its options through the connection
 * handler.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        /// <summary>
        /// A mutable class despite its name; SetServerMode stores the reference it is given, so
        /// GetServerMode hands back that same instance and any change made through it alters the
        /// stored mode.
        /// </summary>
        public class ServerModeStruct
        {
            public ServerMode Mode;
            public string MasterIP = "";
            public int MasterPort;
            public string LocalIP = "";
            public long MasterStartTime = long.MaxValue;

            /// <summary>
            /// Compares all five fields, with the IP strings compared ordinally; it does not
            /// override object.Equals, so collections and == still use reference identity.
            /// </summary>
            public bool Equals(ServerModeStruct sms)
            {
                bool retval = true;
                retval &= Mode == sms.Mode;
                retval &= MasterIP.Equals(sms.MasterIP);
                retval &= MasterPort == sms.MasterPort;
                retval &= LocalIP.Equals(sms.LocalIP);
                retval &= MasterStartTime == sms.MasterStartTime;
                return retval;
            }
        }

        /// <summary>
        /// Passive is the first member, so a newly constructed ServerModeStruct starts in Passive
        /// mode.
        /// </summary>
        public enum ServerMode
        {
            Passive,
            Master,
            Slave
        };

        public partial class OptionHandlerAPI
        {
            private partial class OptionHandler : BaseClass
            {
                #region Private members

                /// <summary>
                /// Holds the live option values; the getters read it directly, while DumpOptions
                /// writes a normalised copy rather than this object itself.
                /// </summary>
                JObject OptionJson = new JObject();
                ServerModeStruct currentMode = new ServerModeStruct();

                #endregion

                #region Private functions

                private bool DumpOptions()
                {
                    string CommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "DALRIVO AS" + "\\" + "Software Manager";
                    string FilePath = CommonPath + "\\" + "Options.Json";
                    // To make sure everything is removed, and there's no attempt to merge options.
                    if (File.Exists(FilePath))
                        File.Delete(FilePath);
                    // The output path differs from the file just deleted, so Options.Json is only
                    // removed while the options are saved to LicenseServer.Json.
                    FilePath = CommonPath + "\\" + "LicenseServer.Json";
                    if (!Directory.Exists(CommonPath))
                    {
                        Directory.CreateDirectory(CommonPath);
                        // If the folder still cannot be found, nothing is written, no broadcast
                        // happens and the caller gets false.
                        if (!Directory.Exists(CommonPath)) // Still not exist
                        {
                            return false;
                        }
                    }

                    JObject Options;
                    // Passing the stored options as input with FromLocal set fills missing keys
                    // with defaults (port 4460, ADEnabled true, install time now) before saving;
                    // the change flag is ignored here.
                    ExtractOptions(out Options, OptionJson, true, false);
                    string Json = JsonConvert.SerializeObject(Options, Formatting.Indented);
                    using (FileStream f = File.OpenWrite(FilePath))
                    {
                        // OpenWrite does not truncate an existing file, so without this a shorter
                        // JSON text would leave trailing bytes of the old content.
                        f.SetLength(0);
                        // Uses the system default encoding, so the file's byte form depends on the
                        // machine's settings.
                        byte[] Bytes = Encoding.Default.GetBytes(Json);
                        f.Write(Bytes, 0, Bytes.Length);
                    }
                    SoftwareManagerService.ServerModeStruct NewServerMode;
                    SoftwareManagerService.OptionHandlerAPI.Instance.GetServerMode(out NewServerMode);
                    // Only a master pushes the new options out; passive and slave nodes just save
                    // them locally.
                    if (NewServerMode.Mode == ServerMode.Master)
                    {
                        SoftwareManagerService.ConnectionHandlerAPI.Instance.BroadcastOptions();
                    }
                    return true;
                }

                #endregion
                #region Public Functions

                /// <summary>
                /// Each setter overwrites the key, saves at once and returns true even when
                /// DumpOptions reports failure.
                /// </summary>
                public bool SetOptionString(string OptionName, string Option)
                {
                    OptionJson[OptionName] = Option;
                    DumpOptions();
                    return true;
                }
                public bool SetOptionLong(string OptionName, long OptionValue)
                {
                    OptionJson[OptionName] = OptionValue;
                    DumpOptions();
                    return true;
                }
                public bool SetOptionBool(string OptionName, bool OptionValue)
                {
                    OptionJson[OptionName] = OptionValue;
                    DumpOptions();
                    return true;
                }
                /// <summary>
                /// Builds a fresh object rather than editing either input, and the return value
                /// only reflects differences in Config Password and DebugLog against the stored
                /// options. Example: with FromMaster set, input {Config Password: x, DebugLog:
                /// true} and stored values empty and false give true, while ConnectionPort still
                /// comes from the stored value or 4460.
                /// </summary>
                public bool ExtractOptions(out JObject OutputOptions, JObject InputOptions, bool FromLocal = false, bool FromMaster = false)
                {
                    JObject Options = new JObject();
                    if (InputOptions == null)
                        InputOptions = new JObject();
                    // ADEnabled is only emitted for local or master input, and defaults to true
                    // when the input lacks it.
                    if (FromLocal | FromMaster)
                        Options["ADEnabled"] = InputOptions.Value<bool?>("ADEnabled") ?? true;
                    bool Update = false;
                    // Only local input may change the port; otherwise the stored port, or 4460, is
                    // kept.
                    if (FromLocal)
                        Options["ConnectionPort"] = InputOptions.Value<int?>("ConnectionPort") ?? OptionJson.Value<int?>("ConnectionPort") ?? 4460;
                    else
                        Options["ConnectionPort"] = OptionJson.Value<int?>("ConnectionPort") ?? 4460;
                    if (FromLocal | FromMaster)
                        Options["Config Password"] = InputOptions.Value<string>("Config Password") ?? "";
                    else
                        Options["Config Password"] = OptionJson.Value<string>("Config Password") ?? "";
                    Update |= !(Options.Value<string>("Config Password") ?? "").Equals(OptionJson.Value<string>("Config Password") ?? "");
                    // DebugLog always comes from the input whatever the source flags are, so an
                    // input without it resets the value to false.
                    Options["DebugLog"] = InputOptions.Value<bool?>("DebugLog") ?? false;
                    Update |= (Options.Value<bool?>("DebugLog") ?? false) != (OptionJson.Value<bool?>("DebugLog") ?? false);
                    if (FromLocal)
                        Options["License File Install Time"] = InputOptions.Value<long?>("License File Install Time") ?? OptionJson.Value<long?>("License File Install Time") ?? DateTime.UtcNow.Ticks;
                    else
                        Options["License File Install Time"] = OptionJson.Value<long?>("License File Install Time") ?? DateTime.UtcNow.Ticks;
                    if (FromLocal)
                        Options["License File Path"] = InputOptions.Value<string>("License File Path") ?? "";
                    else
                        Options["License File Path"] = OptionJson.Value<string>("License File Path") ?? "";
                    // AllowV7 is written as 1 from any source whenever the input holds a nonzero
                    // value, and is left out otherwise.
                    if ((InputOptions.Value<int?>("AllowV7") ?? 0) != 0)
                        Options["AllowV7"] = 1;
                    if (FromLocal | FromMaster)
                        if (InputOptions.Value<bool?>("Isolation") ?? false == true) // if not set we can ignore it
                            Options["Isolation"] = true;
                    OutputOptions = Options;
                    return Update; // if Options are different.
                }
                public bool GetOptions(out string OptionString)
                {
                    OptionString = JsonConvert.SerializeObject(OptionJson);
                    return false;
                }

                /// <summary>
                /// A missing key or null value yields the given default, so
                /// GetOptionInt("ConnectionPort") returns 0 where ExtractOptions would use 4460.
                /// </summary>
                public long GetOptionLong(string OptionName, long DefaultValue = 0)
                {
                    return OptionJson.Value<long?>(OptionName) ?? DefaultValue;
                }
                public string GetOptionString (string OptionName, string DefaultValue = "")
                {
                    return OptionJson.Value<string>(OptionName) ?? DefaultValue;
                }
                public int GetOptionInt (string OptionName, int DefaultValue = 0)
                {
                    return OptionJson.Value<int?>(OptionName) ?? DefaultValue;
                }
                public bool GetOptionBool(string OptionName, bool DefaultValue = false)
                {
                    return OptionJson.Value<bool?>(OptionName) ?? DefaultValue;
                }
                public void SetServerMode(ServerModeStruct NewMode)
                {
                    currentMode = NewMode;
                }
                public void GetServerMode(out ServerModeStruct CurrentMode)
                {
                    CurrentMode = currentMode;
                }

                #endregion
            }
        }

    }
}
