using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.ServiceProcess;

using AlviZo;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography;
using System.Security.Principal;
using CryptoWrappers;

using System.Text.RegularExpressions;

using System.Runtime.InteropServices;

namespace SoftwareManager
{
	public partial class SoftwareManagerService : BaseClass
	{

		public partial class OptionHandlerAPI
		{
			private static OptionHandlerAPI instance = new OptionHandlerAPI();
			private static OptionHandler OptionInternal = new OptionHandler();

			// For locking the class.
			private static readonly object LockObject = new object();


            static OptionHandlerAPI()
            {
            }

			private OptionHandlerAPI()
			{
			}

			public static OptionHandlerAPI Instance
			{
				get { return instance; }
			}
			
			public bool LoadOptions()
			{
				// Every call goes through one static lock, so the options are never read and
				// written at the same time from different threads.
				lock (LockObject)
				{
					bool temp = false;
					OptionInternal.LoadOptions(out temp);
					return temp;
				}
			}

			public bool SetOptions(string OptionString)
			{
				lock (LockObject)
				{
					return OptionInternal.SetOptions(OptionString);
				}
			}
			
			public string GetOptionsAsString()
			{
				lock (LockObject)
				{
					return OptionInternal.GetOptionsAsString();
				}
			}

			public bool MergeServerOptions(string OptionsString)
            {
				lock (LockObject)
				{
					return OptionInternal.MergeServerOptions(OptionsString);
				}
			}

			public bool GetOptions(out string OptionString)
			{
				lock (LockObject)
				{
					return OptionInternal.GetOptions(out OptionString);
				}
			}

			//Other Options are available, but not required for functioning E/C
			public string GetOptionString(string OptionName, string DefaultValue = "")
			{
				lock (LockObject)
				{
					return OptionInternal.GetOptionString(OptionName, DefaultValue);
				}
			}
			public int GetOptionInt(string OptionName, int DefaultValue = 0)
			{
				lock (LockObject)
				{
					return OptionInternal.GetOptionInt(OptionName, DefaultValue);
				}
			}
			public long GetOptionLong(string OptionName, long DefaultValue = 0)
			{
				lock (LockObject)
				{
					return OptionInternal.GetOptionLong(OptionName, DefaultValue);
				}
			}
			public bool GetOptionBool(string OptionName, bool DefaultValue = false)
			{
				lock (LockObject)
				{
					return OptionInternal.GetOptionBool(OptionName, DefaultValue);
				}
			}

			//Other Set functions
			public bool SetOptionString(string OptionName, string Option)
			{
				lock (LockObject)
				{
					return OptionInternal.SetOptionString(OptionName, Option);
				}
			}
			public bool SetOptionLong(string OptionName, long OptionValue)
			{
				lock (LockObject)
				{
					return OptionInternal.SetOptionLong(OptionName, OptionValue);
				}
			}
			public bool SetOptionBool(string OptionName, bool OptionValue)
			{
				lock (LockObject)
				{
					return OptionInternal.SetOptionBool(OptionName, OptionValue);
				}
			}
			//Server Mode shit.
			public void SetServerMode(ServerModeStruct NewMode)
			{
				lock (LockObject)
				{
					OptionInternal.SetServerMode(NewMode);
				}
			}
			public void GetServerMode(out ServerModeStruct CurrentMode)
			{
				lock (LockObject)
				{
					OptionInternal.GetServerMode(out CurrentMode);
				}
			}

            //Actual Option Handler Object.
            private partial class OptionHandler : BaseClass
            {
                public bool LoadOptions(out bool Return)
                {
					//This function loads from file only, when it comes from the consumer, everything has been diverted.

					//Try to load legacy options first
					//Check if the file exists
					string CommonAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
					string SoftwareManagerProductFolder = CommonAppData + "\\DALRIVO AS\\Software Manager";
					string OptionsFilePath = SoftwareManagerProductFolder + "\\LicenseServer.Json";
					// The older LicenseServer.Json is preferred whenever it exists; Options.json
					// is read only when it is absent.
					if (!System.IO.File.Exists(OptionsFilePath))
                    {
						//File doesn't exist, load new ones.
						OptionsFilePath = SoftwareManagerProductFolder + "\\Options.json";
					}

					//If the folder exists, check the options file.
					if (System.IO.Directory.Exists(SoftwareManagerProductFolder))
					{
						//If the file exists, read it, otherwise just return the default
						if (System.IO.File.Exists(OptionsFilePath))
						{
							byte[] options = System.IO.File.ReadAllBytes(OptionsFilePath);
							string strOptions = System.Text.Encoding.Default.GetString(options);
							//Use the accessor function to set these new options
							SetOptions(strOptions, true);
						}
					}
					Return = true;
					return true;
                }
				public string GetOptionsAsString()
				{
					return JsonConvert.SerializeObject(OptionJson, Formatting.Indented);
				}
				public bool SetOptions(string OptionsString, bool FromLocal = false)
                {
					//Convert to jobject
					JObject OptionStringAsJObject = JsonConvert.DeserializeObject<JObject>(OptionsString);
					ExtractOptions(out OptionJson, OptionStringAsJObject, FromLocal);
					//Write out to file immediately in case we crash.  We lose the differences.  Don't write out options from local.

					if (!FromLocal)
                    {
						if(!DumpOptions())
                        {
							return false;
                        }
                    }

					return true;
                }

			public bool MergeServerOptions(string OptionsString)
			{
				//Convert to jobject
				JObject OptionStringAsJObject = JsonConvert.DeserializeObject<JObject>(OptionsString);
				// The fourth argument marks this as a merge of options from another server. The
				// result is always written to disk, and the write's result is ignored.
				var ret = ExtractOptions(out OptionJson, OptionStringAsJObject, false, true);
				//Write out to file immediately in case we crash.  We lose the differences.
				DumpOptions();
				return ret;
			}
			}
		}
	}
}
