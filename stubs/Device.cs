// Stand-in for the maker's device library (VelraLixClass): an iOS device is a folder; its identity comes from
// the property-list file device.plist in it, and the rest of the folder is the phone's file system.
using System;
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;
using VelraLixClass.IPodDevice.FileSystems;

namespace VelraLixClass
{
    /// <summary>Identity and details of a device, read from its device.plist.</summary>
    public partial class DeviceInfo
    {
        public const string IdentityFile = "device.plist";

        private NSDictionary _plist;
        private readonly string _file;
        private DateTime _read;

        public DeviceInfo(string folder)
        {
            _file = Path.Combine(folder, IdentityFile);
            Reload();
        }

        /// <summary>Reads the identity file again.</summary>
        internal void Reload()
        {
            _read = File.GetLastWriteTimeUtc(_file);
            _plist = (NSDictionary)PropertyListParser.Parse(_file);
        }

        internal string Get(string key, string fallback)
        {
            if (File.Exists(_file) && File.GetLastWriteTimeUtc(_file) != _read) Reload();
            NSObject o;
            return _plist.TryGetValue(key, out o) ? o.ToString() : fallback;
        }

        public string UniqueDeviceID { get { return Get("Udid", string.Empty); } }
        public string SerialNumber { get { return Get("SerialNumber", string.Empty); } }
        public string SerialNumberForHashing { get { return SerialNumber; } }
        public string DeviceName { get { return Get("DeviceName", string.Empty); } }
        public string DeviceType { get { return Get("DeviceType", string.Empty); } }
        public string Version { get { return Get("ProductVersion", string.Empty); } }
        public string ConnectType { get { return Get("ConnectType", "USB"); } }
        public bool PasscodeLocked { get { return Get("PasscodeLocked", "false").Equals("true", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>Seconds east of UTC of the device's time zone (identity key TimeZoneOffsetFromUTC).</summary>
        public double TimeZoneOffsetFromUTC { get { return double.Parse(Get("TimeZoneOffsetFromUTC", "0"), System.Globalization.CultureInfo.InvariantCulture); } }

        /// <summary>True for iPhone, iPad and iPod touch device types.</summary>
        public bool IsIosDevice { get { return DeviceType.StartsWith("iP", StringComparison.Ordinal); } }
    }

    /// <summary>A loaded device.</summary>
    public partial class IPod
    {
        /// <summary>Whether the client has been told of this device's service port.</summary>
        public bool IsSend;

        public DeviceInfo DeviceInfo { get; private set; }
        public IPodFileSystem FileSystem { get; private set; }

        public IPod(string folder)
        {
            DeviceInfo = new DeviceInfo(folder);
            FileSystem = new IPodFileSystem(new IPhoneConnector.IPhone(DeviceInfo.UniqueDeviceID, folder));
        }

        /// <summary>Releases the device; a folder holds nothing open.</summary>
        public void Eject()
        {
        }
    }
}

namespace VelraLixClass.IPodDevice.FileSystems
{
    public delegate void FileCopyProgressHandler(long fileLength, long bytesTransferred, int byteCopy);

    /// <summary>The phone's file system: device paths such as /DCIM/a.jpg map into the device folder.</summary>
    public partial class IPodFileSystem
    {
        private readonly IPhoneConnector.IPhone _phone;

        /// <summary>Raised while a file is copied: its length, the bytes copied so far, and this step's bytes.</summary>
        public event FileCopyProgressHandler FileCopyProgress;

        public IPodFileSystem(IPhoneConnector.IPhone phone)
        {
            _phone = phone;
        }

        /// <summary>Root of the device's paths.</summary>
        public string DriveLetter { get { return "/"; } }

        public object GetProvider()
        {
            return _phone;
        }

        /// <summary>Full local path of a device path.</summary>
        public string LocalPath(string devicePath)
        {
            string rel = (devicePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return Path.Combine(_phone.RootPath, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public bool FileExists(string devicePath)
        {
            return File.Exists(LocalPath(devicePath));
        }

        public bool DirectoryExists(string devicePath)
        {
            return Directory.Exists(LocalPath(devicePath));
        }

        public void CreateDirectory(string devicePath)
        {
            Directory.CreateDirectory(LocalPath(devicePath));
        }

        public void DeleteFile(string devicePath)
        {
            File.Delete(LocalPath(devicePath));
        }

        public long GetFileLength(string devicePath)
        {
            return new FileInfo(LocalPath(devicePath)).Length;
        }

        /// <summary>Copies a device file to a local path; a local folder receives the file under its own name.</summary>
        public void CopyFileFromDevice(string devicePath, string localPath)
        {
            string source = LocalPath(devicePath);
            if (Directory.Exists(localPath)) localPath = Path.Combine(localPath, Path.GetFileName(source));
            using (FileStream from = File.OpenRead(source))
            using (FileStream to = File.Create(localPath))
            {
                Copy(from, to);
            }
        }

        /// <summary>
        /// Copies a device file out; when DMEncryDataInitializer has encryption on for this category (model),
        /// it writes localPath + ".velralix" encrypted with the initializer's key instead.
        /// </summary>
        public void CopyFileFromDeviceWithEncrypt(string devicePath, string localPath, int model)
        {
            VelraLixEncryptor.DMEncryDataInitializer en = VelraLixEncryptor.DMEncryDataInitializer.getInstence();
            if (!en.isEncrypt || !en.GetStateWithModel(model))
            {
                CopyFileFromDevice(devicePath, localPath);
                return;
            }
            using (FileStream from = File.OpenRead(LocalPath(devicePath)))
            using (FileStream to = File.Create(localPath + VelraLixEncryptor.DMEncryDataInitializer.Suffix))
            using (System.Security.Cryptography.CryptoStream crypt = en.EncryptingStream(to))
            {
                Copy(from, crypt);
            }
        }

        /// <summary>Copies a local file onto the device, creating its folder.</summary>
        public void CopyFileToDevice(string localPath, string devicePath)
        {
            string target = LocalPath(devicePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (FileStream from = File.OpenRead(localPath))
            using (FileStream to = File.Create(target))
            {
                Copy(from, to);
            }
        }

        private void Copy(FileStream from, Stream to)
        {
            long length = from.Length, done = 0;
            byte[] buffer = new byte[81920];
            int n;
            while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, n);
                done += n;
                FileCopyProgressHandler h = FileCopyProgress;
                if (h != null) h(length, done, n);
            }
        }
    }
}
