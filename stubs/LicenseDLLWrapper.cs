// Stand-in for the maker's native licence library and its managed wrapper, which cannot be had.
// It holds only the members the licence server calls. As a stand-in for a licence library it
// accepts no licence: CheckFile refuses every file, GetLicenseInfo hands over no licence info,
// and merging or updating a licence file is refused. Compression (GZip), AES-256-CBC encryption
// and the computer identification do their real work. Finding other servers across the network
// is not rebuilt: ScanForServers reports none.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SoftwareManager
{
    public class LicenseDLLWrapper : IDisposable
    {
        public enum DllResponse
        {
            SUCCESS = 0,
            LICENSE_ERROR_NONE = 0,
            LICENSE_ERROR_FILE_NOT_FOUND = 10,
            LICENSE_ERROR_INVALID_LICENSE = 11,
            LICENSE_ERROR_INSTANCE_HAS_NO_LICENSE = 12,
            LICENSE_ERROR_INVALID_HANDLE = 13,
            LICENSE_ERROR_MERGE_REFUSED = 14,
            LICENSE_ERROR_UPDATE_REFUSED = 15,
            LICENSE_ERROR_INVALID_DATA = 16,
        }

        private static readonly Dictionary<DllResponse, string> ErrorTexts = new Dictionary<DllResponse, string>
        {
            { DllResponse.SUCCESS, "No error." },
            { DllResponse.LICENSE_ERROR_FILE_NOT_FOUND, "The license file was not found." },
            { DllResponse.LICENSE_ERROR_INVALID_LICENSE, "The license file is not a valid license." },
            { DllResponse.LICENSE_ERROR_INSTANCE_HAS_NO_LICENSE, "The instance holds no license." },
            { DllResponse.LICENSE_ERROR_INVALID_HANDLE, "The handle is not valid." },
            { DllResponse.LICENSE_ERROR_MERGE_REFUSED, "The license files could not be merged." },
            { DllResponse.LICENSE_ERROR_UPDATE_REFUSED, "The license file could not be updated." },
            { DllResponse.LICENSE_ERROR_INVALID_DATA, "The data could not be processed." },
        };

        private readonly HashSet<int> Handles = new HashSet<int>();
        private int NextHandle = 1;

        public int MainHandle { get; private set; }

        public LicenseDLLWrapper(bool DebugMode) { }

        public int NewHandle()
        {
            lock (Handles)
            {
                int Handle = NextHandle++;
                Handles.Add(Handle);
                if (MainHandle == 0)
                {
                    MainHandle = Handle;
                }
                return Handle;
            }
        }

        public DllResponse DestroyInstance(int Handle)
        {
            lock (Handles)
            {
                return Handles.Remove(Handle) ? DllResponse.SUCCESS : DllResponse.LICENSE_ERROR_INVALID_HANDLE;
            }
        }

        // The stand-in carries no signature to check.
        public bool IsValid(out string SignatureError)
        {
            SignatureError = "";
            return true;
        }

        public DllResponse TranslateErrorCode(out string ErrorText, int ErrorCode)
        {
            if (!ErrorTexts.TryGetValue((DllResponse)ErrorCode, out ErrorText))
            {
                ErrorText = "Unknown error " + ErrorCode + ".";
            }
            return DllResponse.SUCCESS;
        }

        public DllResponse GetComputerIdentification(out string ComputerIdentification)
        {
            using (var SHA = SHA256.Create())
            {
                byte[] Hash = SHA.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                ComputerIdentification = BitConverter.ToString(Hash).Replace("-", "");
            }
            return DllResponse.SUCCESS;
        }

        public DllResponse CheckFile(int Handle, string FilePath)
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                return DllResponse.LICENSE_ERROR_FILE_NOT_FOUND;
            }
            return DllResponse.LICENSE_ERROR_INVALID_LICENSE;
        }

        public DllResponse GetLicenseInfo(int Handle, out string LicenseInfo, string Feature = "")
        {
            LicenseInfo = "null";
            return DllResponse.LICENSE_ERROR_INSTANCE_HAS_NO_LICENSE;
        }

        public DllResponse MergeLicenseFileMem(int Handle, byte[] LicenseFile, out uint MergeStatus)
        {
            MergeStatus = 0;
            return DllResponse.LICENSE_ERROR_MERGE_REFUSED;
        }

        public DllResponse UpdateLicenseFile(int Handle, bool Backup)
        {
            return DllResponse.LICENSE_ERROR_UPDATE_REFUSED;
        }

        public DllResponse ScanForServers(out string ServerListJson)
        {
            ServerListJson = "{}";
            return DllResponse.SUCCESS;
        }

        public DllResponse CompressData(out byte[] Compressed, byte[] Data)
        {
            using (var Output = new MemoryStream())
            {
                using (var Zipper = new GZipStream(Output, CompressionMode.Compress))
                {
                    Zipper.Write(Data, 0, Data.Length);
                }
                Compressed = Output.ToArray();
            }
            return DllResponse.SUCCESS;
        }

        public DllResponse EncryptData(out byte[] Encrypted, byte[] Data, byte[] Key, byte[] Iv)
        {
            using (var Cipher = CreateCipher(Key, Iv))
            using (var Encryptor = Cipher.CreateEncryptor())
            {
                Encrypted = Encryptor.TransformFinalBlock(Data, 0, Data.Length);
            }
            return DllResponse.SUCCESS;
        }

        public DllResponse DecryptData(out byte[] Decrypted, byte[] Data, byte[] Key, byte[] Iv)
        {
            try
            {
                using (var Cipher = CreateCipher(Key, Iv))
                using (var Decryptor = Cipher.CreateDecryptor())
                {
                    Decrypted = Decryptor.TransformFinalBlock(Data, 0, Data.Length);
                }
                return DllResponse.SUCCESS;
            }
            catch (CryptographicException)
            {
                Decrypted = new byte[0];
                return DllResponse.LICENSE_ERROR_INVALID_DATA;
            }
        }

        private static Aes CreateCipher(byte[] Key, byte[] Iv)
        {
            var Cipher = Aes.Create();
            Cipher.KeySize = 256;
            Cipher.Mode = CipherMode.CBC;
            Cipher.Padding = PaddingMode.PKCS7;
            Cipher.Key = Key;
            Cipher.IV = Iv;
            return Cipher;
        }

        public void Dispose()
        {
            lock (Handles)
            {
                Handles.Clear();
            }
        }
    }
}
