// Stand-in for the maker's encryption library (VelraLixEncryptor): keeps the keys and states that
// DeviceConfigService's EncryptConfig hands in; IPodFileSystem.CopyFileFromDeviceWithEncrypt reads them.
using System.IO;
using System.Security.Cryptography;

namespace VelraLixEncryptor
{
    public class DMEncryDataInitializer
    {
        /// <summary>Suffix of an encrypted exported file.</summary>
        public const string Suffix = ".velralix";

        private static readonly DMEncryDataInitializer _instance = new DMEncryDataInitializer();

        public static DMEncryDataInitializer getInstence()
        {
            return _instance;
        }

        public bool isEncrypt;
        public byte[] ProtectPrePem;
        public byte[] KeybagData;
        public byte[] PersistentKey;
        public string PubString;

        /// <summary>Bit n on: encryption applies to category (model) n.</summary>
        public long stateL;

        public bool GetStateWithModel(int model)
        {
            return model >= 0 && model < 64 && (stateL & (1L << model)) != 0;
        }

        /// <summary>AES-256-CBC with key SHA-256(PersistentKey); the random IV is written first.</summary>
        internal CryptoStream EncryptingStream(Stream to)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create()) aes.Key = sha.ComputeHash(PersistentKey ?? new byte[0]);
            aes.GenerateIV();
            to.Write(aes.IV, 0, aes.IV.Length);
            return new CryptoStream(to, aes.CreateEncryptor(), CryptoStreamMode.Write);
        }
    }
}
