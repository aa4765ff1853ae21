// Stand-in for the maker's backup parser (VelraLixClass.Parsers.Backup): writes a backup's Info.plist from the
// device's details and installed apps, and the RestoreApplications.plist of the apps chosen from a backup.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelraLixClass.Parsers.Backup
{
    public class InfoPlistCreator
    {
        /// <summary>Bundle identifier of an app record of iTunes_Control/iTunes/Apps.plist.</summary>
        private static string BundleId(Dictionary<object, object> app)
        {
            foreach (string key in new[] { "CFBundleIdentifier", "BundleId", "Identifier" })
                if (app.ContainsKey(key)) return app[key].ToString();
            return null;
        }

        /// <summary>Writes Info.plist into the backup folder.</summary>
        public void CreateInfoPlist(IPod device, string backupPath)
        {
            DeviceInfo info = device.DeviceInfo;
            Dictionary<object, object> apps = new Dictionary<object, object>();
            foreach (Dictionary<object, object> app in DeviceStore.Load(device.FileSystem, "/iTunes_Control/iTunes/Apps.plist"))
            {
                string id = BundleId(app);
                if (id != null) apps[id] = app;
            }
            Dictionary<object, object> plist = new Dictionary<object, object>
            {
                { "Device Name", info.DeviceName },
                { "Display Name", info.DeviceName },
                { "Product Type", info.DeviceType },
                { "Product Version", info.Version },
                { "Serial Number", info.SerialNumber },
                { "Unique Identifier", info.UniqueDeviceID },
                { "Target Identifier", info.UniqueDeviceID },
                { "Target Type", "Device" },
                { "Phone Number", info.PhoneNumber },
                { "Last Backup Date", DateTime.Now },
                { "Installed Applications", apps.Keys.ToArray() },
                { "Applications", apps }
            };
            Directory.CreateDirectory(backupPath);
            File.WriteAllBytes(Path.Combine(backupPath, "Info.plist"), IPhoneConnector.IPhoneConnectionListener.CreatePlistStringdata(plist));
        }

        /// <summary>
        /// Writes RestoreApplications.plist into the backup folder for the apps named in apps (bundle identifiers
        /// separated by commas, semicolons or bars; empty for all the backup's apps), taken from the backup's
        /// Info.plist, and returns its path. An app the backup lacks throws.
        /// </summary>
        public string CreateApplicationPlist(IPod device, string backupPath, string apps)
        {
            Dictionary<object, object> info = (Dictionary<object, object>)IPhoneConnector.IPhoneConnectionListener.ManagedPropertyListFromXMLData(
                File.ReadAllBytes(Path.Combine(backupPath, "Info.plist")));
            Dictionary<object, object> backupApps = info.ContainsKey("Applications") ? (Dictionary<object, object>)info["Applications"] : new Dictionary<object, object>();
            string[] wanted = (apps ?? string.Empty).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
            if (wanted.Length == 0) wanted = backupApps.Keys.Select(k => k.ToString()).ToArray();
            Dictionary<object, object> restore = new Dictionary<object, object>();
            foreach (string id in wanted)
            {
                if (!backupApps.ContainsKey(id)) throw new InvalidOperationException("The backup has no app " + id);
                restore[id] = backupApps[id];
            }
            string path = Path.Combine(backupPath, "RestoreApplications.plist");
            File.WriteAllBytes(path, IPhoneConnector.IPhoneConnectionListener.CreatePlistStringdata(restore));
            return path;
        }
    }
}
