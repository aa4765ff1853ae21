// Stand-in for the maker's device library (VelraLixClass, IPhoneConnector): the device's details, battery and
// passcode state, read from the identity file device.plist and the files of the device folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using VelraLixClass;

namespace VelraLixClass
{
    public partial class DeviceInfo
    {
        private string Folder { get { return Path.GetDirectoryName(_file); } }

        private long GetLong(string key, long fallback)
        {
            long l;
            return long.TryParse(Get(key, null), out l) ? l : fallback;
        }

        private bool GetBool(string key)
        {
            return Get(key, "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Bytes of the files under a folder of the device.</summary>
        private long SizeOf(string folder)
        {
            return Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }

        /// <summary>A value of the Battery dict of the identity file.</summary>
        private string Battery(string key, string fallback)
        {
            Dictionary<string, object> battery = Section("Battery");
            return battery != null && battery.ContainsKey(key) ? battery[key].ToString() : fallback;
        }

        public bool BarreyCharging { get { return Battery("BatteryIsCharging", "false").Equals("true", StringComparison.OrdinalIgnoreCase); } }
        public int CurrentCapacity { get { return int.Parse(Battery("BatteryCurrentCapacity", "100")); } }
        public string TimeZoneString { get { return Get("TimeZone", "UTC"); } }
        public string DeviceColor { get { return Get("DeviceColor", string.Empty); } }
        public string ProType { get { return Get("ProType", DeviceType); } }

        /// <summary>iPhone, iPad or iPod, from the device type.</summary>
        public string Family
        {
            get { return new[] { "iPhone", "iPad", "iPod" }.FirstOrDefault(f => DeviceType.StartsWith(f, StringComparison.Ordinal)) ?? "Unknown"; }
        }

        public bool IsWifiConnection { get { return ConnectType.Equals("WiFi", StringComparison.OrdinalIgnoreCase); } }
        public long TotalDiskCapacity { get { return GetLong("TotalDiskCapacity", 64L << 30); } }
        public long TotalSystemCapacity { get { return GetLong("TotalSystemCapacity", 8L << 30); } }
        public long TotalSystemAvailable { get { return GetLong("TotalSystemAvailable", 0); } }
        public long TotalVolume { get { return TotalDiskCapacity; } }
        public long TotalDataCapacity { get { return TotalDiskCapacity - TotalSystemCapacity; } }

        /// <summary>The data capacity less what the device folder's files take.</summary>
        public long TotalDataAvailable { get { return Math.Max(0, TotalDataCapacity - SizeOf(Folder)); } }

        /// <summary>Bytes taken by the installed apps (the Applications folder).</summary>
        public long MobileApplicationUsage { get { return SizeOf(Path.Combine(Folder, "Applications")); } }

        public string UniqueChipID { get { return Get("UniqueChipID", string.Empty); } }
        public string PhoneNumber { get { return Get("PhoneNumber", string.Empty); } }
        public bool iTunesBackupPasswordProtected { get { return GetBool("iTunesBackupPasswordProtected"); } }
        public bool isFindIphone { get { return GetBool("isFindIphone"); } }

        /// <summary>Scalar entries of the identity file, by key.</summary>
        internal Dictionary<string, object> Entries()
        {
            Get("Udid", null);
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (KeyValuePair<string, NSObject> e in _plist)
                if (!(e.Value is NSDictionary) && !(e.Value is NSArray) && !(e.Value is NSData)) d[e.Key] = e.Value.ToString();
            return d;
        }

        /// <summary>A dict entry of the identity file, or null.</summary>
        internal Dictionary<string, object> Section(string key)
        {
            Get(key, null);
            NSObject o;
            if (!_plist.TryGetValue(key, out o) || !(o is NSDictionary)) return null;
            return ((NSDictionary)o).ToDictionary(e => e.Key, e => IPhoneConnector.IPhoneConnectionListener.FromNS(e.Value));
        }
    }

    public partial class IPod
    {
        public IPhoneConnector.IPhone iPhoneObject { get { return (IPhoneConnector.IPhone)FileSystem.GetProvider(); } }

        /// <summary>A jailbroken device has Cydia among its applications.</summary>
        public bool IsJailbreaked { get { return FileSystem.DirectoryExists("/Applications/Cydia.app"); } }

        public void LightweightRefresh()
        {
            DeviceInfo.Reload();
        }
    }
}

namespace IPhoneConnector
{
    public partial class IPhone
    {
        private DeviceInfo Info { get { return new DeviceInfo(RootPath); } }

        public string SerialNumber { get { return Info.SerialNumber; } }

        /// <summary>The identity file's entries, less the keys the reply already holds.</summary>
        public Dictionary<string, object> GetDeviceDetailedDatas()
        {
            Dictionary<string, object> d = Info.Entries();
            d.Remove("Udid");
            d.Remove("SerialNumber");
            d.Remove("Command");
            return d;
        }

        /// <summary>Writes the new name into the identity file.</summary>
        public bool SetDeviceNameMethod(string name)
        {
            string file = Path.Combine(RootPath, DeviceInfo.IdentityFile);
            NSDictionary plist = (NSDictionary)PropertyListParser.Parse(file);
            plist["DeviceName"] = new NSString(name);
            PropertyListParser.SaveAsXml(plist, new FileInfo(file));
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>Battery diagnostics from the identity file's GasGauge and Battery dicts.</summary>
    public class MobileGestaltService
    {
        private readonly IPhone _phone;

        public MobileGestaltService(IPhone phone)
        {
            _phone = phone;
        }

        private Dictionary<string, object> Diagnostics(string section, string name)
        {
            Dictionary<string, object> values = new DeviceInfo(_phone.RootPath).Section(section);
            if (values == null) return null;
            return new Dictionary<string, object> { { "Diagnostics", new Dictionary<string, object> { { name, values } } } };
        }

        public Dictionary<string, object> getGasGaugeInfo() { return Diagnostics("GasGauge", "GasGauge"); }

        public Dictionary<string, object> getBatterInfo() { return Diagnostics("Battery", "MobileGestalt"); }

        public void StopGestaltService() { }
    }
}
