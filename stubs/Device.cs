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
    public class DeviceInfo
    {
        public const string IdentityFile = "device.plist";

        private readonly NSDictionary _plist;

        public DeviceInfo(string folder)
        {
            _plist = (NSDictionary)PropertyListParser.Parse(Path.Combine(folder, IdentityFile));
        }

        internal string Get(string key, string fallback)
        {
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
    }

    /// <summary>A loaded device.</summary>
    public class IPod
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
    /// <summary>The phone's file system: device paths such as /DCIM/a.jpg map into the device folder.</summary>
    public class IPodFileSystem
    {
        private readonly IPhoneConnector.IPhone _phone;

        public IPodFileSystem(IPhoneConnector.IPhone phone)
        {
            _phone = phone;
        }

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
    }
}
