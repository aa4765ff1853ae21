// Stand-in for the maker's app library (VelraLixClass.Applications, VelraLixClass.Parsers.Application): the device's
// installed apps. An app is a record (dict) of iTunes_Control/iTunes/Apps.plist with the keys AppKey (its bundle
// identifier, also kept as CFBundleIdentifier), Title, Version, Bundle (the X.app folder name) and the Info.plist
// values AppStoreID, Copyright, DTPlatformName, MinimumOSVersion, PurchaseDate, UIDeviceFamily,
// UIFileSharingEnabled, LSSupportsOpeningDocumentsInPlace, UISupportsDocumentBrowser. Its files are in
// Applications/<AppKey>/: the bundle <Bundle>/ taken from the .ipa's Payload/, and its documents in Documents/.
// AppSize and DocumentSize are the sizes of those two folders. Installing reads an .ipa (a zip) with
// System.IO.Compression; compressing writes /ApplicationArchives/<AppKey>.zip (Payload/<Bundle>/...).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using VelraLixClass.Parsers.Application;

namespace IPhoneConnector
{
    public enum ArchiveTypeEnum { TypeZip }
}

namespace VelraLixClass.Parsers.Application
{
    /// <summary>A package to install: the name to show and the local .ipa path.</summary>
    public class AppModel
    {
        public string AppName { get; set; }
        public string LocationPath { get; set; }
    }
}

namespace VelraLixClass.Applications
{
    /// <summary>One installed app (a record of Apps.plist) with its sizes.</summary>
    public class ApplicationEntry
    {
        public readonly Dictionary<object, object> Fields;

        public ApplicationEntry(Dictionary<object, object> fields) { Fields = fields; }

        private string Text(string key) { object o; return Fields.TryGetValue(key, out o) && o != null ? o.ToString() : null; }
        private bool Flag(string key) { object o; return Fields.TryGetValue(key, out o) && o is bool && (bool)o; }

        public string AppKey { get { return Text("AppKey"); } }
        public string AppName { get { return Text("Title"); } }
        public string Version { get { return Text("Version"); } }
        public string AppStoreID { get { return Text("AppStoreID"); } }
        public string Copyright { get { return Text("Copyright"); } }
        public string DTPlatformName { get { return Text("DTPlatformName"); } }
        public string MinimumOSVersion { get { return Text("MinimumOSVersion"); } }
        public string PurchaseDate { get { return Text("PurchaseDate"); } }
        public bool UIFileSharingEnabled { get { return Flag("UIFileSharingEnabled"); } }
        public bool LSSupportsOpeningDocumentsInPlace { get { return Flag("LSSupportsOpeningDocumentsInPlace"); } }
        public bool UISupportsDocumentBrowser { get { return Flag("UISupportsDocumentBrowser"); } }

        /// <summary>The device families (a List&lt;object&gt;).</summary>
        public object UIDeviceFamily
        {
            get
            {
                object o;
                Fields.TryGetValue("UIDeviceFamily", out o);
                return o is object[] ? ((object[])o).ToList() : o == null ? new List<object>() : new List<object> { o };
            }
        }

        public long AppSize { get; internal set; }
        public long DocumentSize { get; internal set; }
    }

    /// <summary>The device's installed apps.</summary>
    public class AppManager
    {
        public const string AppsList = "/iTunes_Control/iTunes/Apps.plist";
        public const string AppsFolder = "/Applications/";
        public const string ArchivesFolder = "/ApplicationArchives/";

        public delegate void TransAppValueHanlder(long transValue);
        public delegate void TransSingleValueHanlder(long transValue);

        /// <summary>Raised with the bytes written while an app is compressed.</summary>
        public event TransAppValueHanlder TransAppValueEvent;
        /// <summary>Raised with the percentage done while an app is installed.</summary>
        public event TransSingleValueHanlder TransSingleValueEvent;

        private IPod _device;

        /// <summary>The apps as last read (initDevice, LoadDeviceApps, installs and removals).</summary>
        public List<ApplicationEntry> DeviceApplist { get; private set; }

        public static AppManager getSharedAppManager(IPod device)
        {
            return new AppManager { _device = device, DeviceApplist = new List<ApplicationEntry>() };
        }

        public void initDevice(IPod device)
        {
            _device = device;
            LoadDeviceApps(true);
        }

        public List<ApplicationEntry> LoadDeviceApps(bool reload)
        {
            List<ApplicationEntry> apps = new List<ApplicationEntry>();
            foreach (Dictionary<object, object> d in DeviceStore.Load(_device.FileSystem, AppsList))
            {
                ApplicationEntry e = new ApplicationEntry(d);
                if (string.IsNullOrEmpty(e.AppKey)) continue;
                string root = _device.FileSystem.LocalPath(AppsFolder + e.AppKey);
                object bundle;
                e.AppSize = d.TryGetValue("Bundle", out bundle) ? SizeOf(Path.Combine(root, bundle.ToString())) : 0;
                e.DocumentSize = SizeOf(Path.Combine(root, "Documents"));
                apps.Add(e);
            }
            DeviceApplist = apps;
            return apps;
        }

        /// <summary>Installs the .ipa at model.LocationPath (replacing an app with the same bundle identifier).</summary>
        public bool InstallApplication(IPhoneConnector.ArchiveTypeEnum type, AppModel model, bool reload)
        {
            using (ZipArchive zip = ZipFile.OpenRead(model.LocationPath))
            {
                ZipArchiveEntry infoEntry = zip.Entries.FirstOrDefault(z => IsBundleFile(z.FullName, "Info.plist"));
                if (infoEntry == null) throw new InvalidDataException("No Payload/*.app/Info.plist in " + model.LocationPath);
                string bundle = infoEntry.FullName.Split('/')[1];
                Dictionary<object, object> info = ReadPlist(infoEntry);
                string key = Value(info, "CFBundleIdentifier");
                if (string.IsNullOrEmpty(key) || key.Contains("/") || key.Contains("\\") || key.StartsWith("."))
                    throw new InvalidDataException("No usable CFBundleIdentifier in " + model.LocationPath);
                ZipArchiveEntry meta = zip.GetEntry("iTunesMetadata.plist");
                Dictionary<object, object> itunes = meta != null ? ReadPlist(meta) : new Dictionary<object, object>();

                Dictionary<object, object> record = new Dictionary<object, object>
                {
                    { "AppKey", key },
                    { "CFBundleIdentifier", key },
                    { "Title", Value(info, "CFBundleDisplayName") ?? Value(info, "CFBundleName") ?? model.AppName },
                    { "Version", Value(info, "CFBundleShortVersionString") ?? Value(info, "CFBundleVersion") ?? string.Empty },
                    { "Bundle", bundle },
                    { "PurchaseDate", Value(itunes, "purchaseDate") ?? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") }
                };
                string storeId = Value(itunes, "itemId");
                if (storeId != null) record["AppStoreID"] = storeId;
                string copyright = Value(info, "NSHumanReadableCopyright");
                if (copyright != null) record["Copyright"] = copyright;
                foreach (string k in new[] { "DTPlatformName", "MinimumOSVersion", "UIDeviceFamily", "UIFileSharingEnabled", "LSSupportsOpeningDocumentsInPlace", "UISupportsDocumentBrowser" })
                    if (info.ContainsKey(k)) record[k] = info[k];

                string root = _device.FileSystem.LocalPath(AppsFolder + key);
                string bundleDir = Path.Combine(root, bundle);
                if (Directory.Exists(bundleDir)) Directory.Delete(bundleDir, true);
                Directory.CreateDirectory(Path.Combine(root, "Documents"));
                string prefix = "Payload/" + bundle + "/";
                List<ZipArchiveEntry> files = zip.Entries.Where(z => z.FullName.StartsWith(prefix, StringComparison.Ordinal) && !z.FullName.EndsWith("/")).ToList();
                string fullBundle = Path.GetFullPath(bundleDir) + Path.DirectorySeparatorChar;
                for (int i = 0; i < files.Count; i++)
                {
                    string target = Path.GetFullPath(Path.Combine(bundleDir, files[i].FullName.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(fullBundle, StringComparison.Ordinal)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    files[i].ExtractToFile(target, true);
                    TransSingleValueHanlder h = TransSingleValueEvent;
                    if (h != null) h((i + 1) * 100L / files.Count);
                }

                List<Dictionary<object, object>> list = DeviceStore.Load(_device.FileSystem, AppsList);
                list.RemoveAll(d => key.Equals(Value(d, "AppKey")));
                list.Add(record);
                DeviceStore.Save(_device.FileSystem, AppsList, list);
            }
            LoadDeviceApps(true);
            return true;
        }

        /// <summary>Writes /ApplicationArchives/&lt;AppKey&gt;.zip: the app's bundle under Payload/.</summary>
        public void CompressSingleApp(ApplicationEntry app, IPhoneConnector.ArchiveTypeEnum type)
        {
            object bundle;
            if (!app.Fields.TryGetValue("Bundle", out bundle)) return;
            string bundleDir = _device.FileSystem.LocalPath(AppsFolder + app.AppKey + "/" + bundle);
            if (!Directory.Exists(bundleDir)) return;
            _device.FileSystem.CreateDirectory(ArchivesFolder);
            string archive = _device.FileSystem.LocalPath(ArchivesFolder + app.AppKey + ".zip");
            if (File.Exists(archive)) File.Delete(archive);
            long done = 0;
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(bundleDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string rel = file.Substring(bundleDir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                    zip.CreateEntryFromFile(file, "Payload/" + bundle + "/" + rel);
                    done += new FileInfo(file).Length;
                    TransAppValueHanlder h = TransAppValueEvent;
                    if (h != null) h(done);
                }
            }
        }

        /// <summary>Removes the app's record and its folder Applications/&lt;AppKey&gt;/; false when no app has the key.</summary>
        public bool RemoveApplication(string appKey, string title, bool reload)
        {
            List<Dictionary<object, object>> list = DeviceStore.Load(_device.FileSystem, AppsList);
            if (list.RemoveAll(d => appKey == Value(d, "AppKey")) == 0) return false;
            DeviceStore.Save(_device.FileSystem, AppsList, list);
            if (!appKey.Contains("/") && !appKey.Contains("\\") && !appKey.StartsWith("."))
            {
                string root = _device.FileSystem.LocalPath(AppsFolder + appKey);
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
            if (reload) LoadDeviceApps(true);
            return true;
        }

        /// <summary>
        /// The app's icon: the bundle's largest PNG named by CFBundleIconFiles/CFBundleIcons (or AppIcon*/Icon*),
        /// null when there is none.
        /// </summary>
        public byte[] GetAppIconData(string appKey)
        {
            ApplicationEntry app = DeviceApplist.FirstOrDefault(a => a.AppKey == appKey);
            object bundle;
            if (app == null || !app.Fields.TryGetValue("Bundle", out bundle)) return null;
            string bundleDir = _device.FileSystem.LocalPath(AppsFolder + appKey + "/" + bundle);
            if (!Directory.Exists(bundleDir)) return null;
            List<string> names = new List<string> { "AppIcon", "Icon" };
            string infoFile = Path.Combine(bundleDir, "Info.plist");
            if (File.Exists(infoFile))
            {
                Dictionary<object, object> info = IPhoneConnector.IPhoneConnectionListener.FromNS(Claunia.PropertyList.PropertyListParser.Parse(infoFile)) as Dictionary<object, object>;
                if (info != null) CollectIconNames(info, names);
            }
            FileInfo best = new DirectoryInfo(bundleDir).GetFiles("*.png")
                .Where(f => names.Any(n => f.Name.StartsWith(Path.GetFileNameWithoutExtension(n), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(f => f.Length).FirstOrDefault();
            return best == null ? null : File.ReadAllBytes(best.FullName);
        }

        private static void CollectIconNames(object o, List<string> names)
        {
            Dictionary<object, object> d = o as Dictionary<object, object>;
            if (d != null)
            {
                foreach (KeyValuePair<object, object> e in d)
                    if (e.Key.ToString() == "CFBundleIconFiles" || e.Key.ToString() == "CFBundleIcons" || e.Key.ToString() == "CFBundlePrimaryIcon" || e.Key.ToString() == "CFBundleIconFile")
                        CollectIconNames(e.Value, names);
                return;
            }
            if (o is object[]) foreach (object x in (object[])o) CollectIconNames(x, names);
            else if (o is string && ((string)o).Length > 0) names.Insert(0, (string)o);
        }

        private static bool IsBundleFile(string entry, string name)
        {
            string[] parts = entry.Split('/');
            return parts.Length == 3 && parts[0] == "Payload" && parts[1].EndsWith(".app", StringComparison.OrdinalIgnoreCase) && parts[2] == name;
        }

        private static Dictionary<object, object> ReadPlist(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return IPhoneConnector.IPhoneConnectionListener.FromNS(Claunia.PropertyList.PropertyListParser.Parse(m.ToArray())) as Dictionary<object, object>
                    ?? new Dictionary<object, object>();
            }
        }

        private static string Value(Dictionary<object, object> d, string key)
        {
            object o;
            return d.TryGetValue(key, out o) && o != null ? o.ToString() : null;
        }

        private static long SizeOf(string folder)
        {
            return Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }
    }
}
