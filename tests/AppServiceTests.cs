/*
 * Exercises AppService on a simulated device whose app records live in
 * iTunes_Control/iTunes/Apps.plist and whose bundles live under Applications/AppKey/Name.app. Ipa
 * builds a local archive with a Payload/Name.app layout, Installed writes a bundle and appends its
 * record as an installed app would appear, and Apps reads the plist back so tests can check what
 * the service left behind. Run opens a fresh AppService for each command: it asks the device
 * client for a port, connects, consumes the greeting, sends the command and gathers replies until
 * an error, an "ok" state, or the first GetApp reply. Each test then checks both replies and
 * files.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>AppService: the device's apps, iTunes_Control/iTunes/Apps.plist and Applications/AppKey/.</summary>
    [TestFixture]
    public class AppServiceTests
    {
        /// <summary>
        /// Serial differs from Udid so replies can be shown to report the serial under "Udid"; Game
        /// and Notes are the two app keys used throughout.
        /// </summary>
        private const string Udid = "UDID-AP", Serial = "SER-AP", Game = "com.example.game", Notes = "com.example.notes";
        /// <summary>
        /// Compared byte for byte after install, export and artwork, so any icon copy must keep its
        /// exact contents.
        /// </summary>
        private static readonly byte[] Icon = Encoding.ASCII.GetBytes("PNG-icon-bytes-large");
        private ServiceHost _host;
        private Client _create;
        private string _dev, _local;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
            _local = Path.Combine(_host.Dir, "pc");
            Directory.CreateDirectory(_local);
            _create = _host.OpenDevice(Udid);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        private static Dictionary<object, object> Info(string id, string name)
        {
            return new Dictionary<object, object>
            {
                { "CFBundleIdentifier", id }, { "CFBundleDisplayName", name }, { "CFBundleShortVersionString", "1.2" },
                { "MinimumOSVersion", "12.0" }, { "UIDeviceFamily", new object[] { 1, 2 } }, { "UIFileSharingEnabled", true },
                { "CFBundleIcons", new Dictionary<object, object> { { "CFBundlePrimaryIcon", new Dictionary<object, object> { { "CFBundleIconFiles", new object[] { "AppIcon60x60" } } } } } }
            };
        }

        /// <summary>Writes a local .ipa: Payload/X.app/ with Info.plist, the binary and (with icon) AppIcon60x60@2x.png.</summary>
        private string Ipa(string file, string id, string name, bool icon = true)
        {
            // Archives go into the local folder, so AddApps and AllMedia receive host paths.
            string path = Path.Combine(_local, file);
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Put(zip, "Payload/" + name + ".app/Info.plist", IPhoneConnectionListener.CreatePlistStringdata(Info(id, name)));
                // The 100-byte executable counts toward the bundle size GetApp reports.
                Put(zip, "Payload/" + name + ".app/" + name, new byte[100]);
                if (icon) Put(zip, "Payload/" + name + ".app/AppIcon60x60@2x.png", Icon);
            }
            return path;
        }

        private static void Put(ZipArchive zip, string entry, byte[] data)
        {
            using (Stream s = zip.CreateEntry(entry).Open()) s.Write(data, 0, data.Length);
        }

        /// <summary>An installed app as the device holds it: its record and Applications/AppKey/Name.app/.</summary>
        private void Installed(string id, string name, bool icon = true)
        {
            // Bundle layout: Applications/AppKey/Name.app, with Documents as its sibling.
            string bundle = Path.Combine(_dev, "Applications", id, name + ".app");
            Directory.CreateDirectory(bundle);
            Directory.CreateDirectory(Path.Combine(_dev, "Applications", id, "Documents"));
            File.WriteAllBytes(Path.Combine(bundle, "Info.plist"), IPhoneConnectionListener.CreatePlistStringdata(Info(id, name)));
            File.WriteAllBytes(Path.Combine(bundle, name), new byte[100]);
            if (icon) File.WriteAllBytes(Path.Combine(bundle, "AppIcon60x60@2x.png"), Icon);
            // Reads the existing records and appends, so calling Installed twice yields both apps
            // in call order.
            List<Dictionary<object, object>> apps = Apps();
            apps.Add(new Dictionary<object, object>
            {
                { "AppKey", id }, { "CFBundleIdentifier", id }, { "Title", name }, { "Version", "1.2" }, { "Bundle", name + ".app" },
                { "UIDeviceFamily", new object[] { 1, 2 } }, { "UIFileSharingEnabled", true }, { "AppStoreID", "42" }
            });
            // The iTunes folder and Apps.plist appear only once something is installed; before
            // that Apps returns an empty list.
            Directory.CreateDirectory(Path.Combine(_dev, "iTunes_Control", "iTunes"));
            File.WriteAllBytes(AppsFile, IPhoneConnectionListener.CreatePlistStringdata(apps));
        }

        private string AppsFile { get { return Path.Combine(_dev, "iTunes_Control", "iTunes", "Apps.plist"); } }

        private List<Dictionary<object, object>> Apps()
        {
            // A missing Apps.plist counts as no apps instead of throwing.
            if (!File.Exists(AppsFile)) return new List<Dictionary<object, object>>();
            // The plist root is an array whose elements are the per-app dictionaries.
            return ((object[])IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(AppsFile))).Cast<Dictionary<object, object>>().ToList();
        }

        /// <summary>Sends one command to a new AppService; returns the replies up to the last one.</summary>
        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            // The port comes back as a string and is parsed before connecting.
            Dictionary<object, object> reply = _create.Ask(Client.Message("CreateService", Udid, "ServiceName", "AppService"));
            Client c = _host.Connect(int.Parse((string)reply["port"]));
            // The new service's first message is its greeting, with Command "CreateSerivce";
            // reading it first leaves only replies for the loop.
            Assert.AreEqual("CreateSerivce", c.Receive()["Command"]);
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                // Handshake messages are neither collected nor treated as an end.
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                m.TryGetValue("state", out state);
                // GetApp answers with one reply without a state, so it ends after the first;
                // AddApps, for example, sends ProgressFileName replies before its ok.
                if ("err".Equals(m["Command"]) || "ok".Equals(state) || command == "GetApp") return all;
            }
        }

        private static string[] States(List<Dictionary<object, object>> replies)
        {
            // Each reply becomes its state, or its Command if it has none, and Distinct keeps
            // first occurrences, so many FileCopy progress replies count as one "FileCopy".
            return replies.Select(m => m.ContainsKey("state") ? (string)m["state"] : (string)m["Command"]).Distinct().ToArray();
        }

        private Dictionary<object, object>[] AppList()
        {
            Dictionary<object, object> reply = Run("GetApp").Single();
            Assert.AreEqual("GetApp", reply["Command"], Client.Describe(reply));
            Assert.AreEqual(Serial, reply["Udid"]);
            // The app list arrives under "Trackslist" as an array of dictionaries.
            return ((object[])reply["Trackslist"]).Cast<Dictionary<object, object>>().ToArray();
        }

        [Test]
        public void GetAppListsTheInstalledAppsWithTheirSizes()
        {
            Installed(Game, "Game");
            // The 30-byte file in Documents is expected back as DocumentSize "30", kept apart from
            // the bundle size.
            File.WriteAllBytes(Path.Combine(_dev, "Applications", Game, "Documents", "save.dat"), new byte[30]);
            Dictionary<object, object> app = AppList().Single();
            Assert.AreEqual(Game, app["AppKey"]);
            Assert.AreEqual("Game", app["Title"]);
            Assert.AreEqual("1.2", app["AppVersion"]);
            Assert.AreEqual("42", app["AppStoreID"]);
            Assert.AreEqual("0", app["DBId"]);
            Assert.AreEqual("Applications", app["MediaTypeName"]);
            Assert.AreEqual(true, app["UIFileSharingEnabled"]);
            // The record's integer device families 1 and 2 are expected as the strings "1" and
            // "2".
            CollectionAssert.AreEqual(new[] { "1", "2" }, (object[])app["UIDeviceFamily"]);
            // GetFiles is not recursive; the bundle has no subfolders, so this is its full size:
            // the binary, Info.plist and icon.
            long bundle = new DirectoryInfo(Path.Combine(_dev, "Applications", Game, "Game.app")).GetFiles().Sum(f => f.Length);
            Assert.AreEqual(bundle, ((Dictionary<object, object>)app["IPodTrackSize"])["ByteCount"]);
            Assert.AreEqual("30", app["DocumentSize"]);
        }

        [Test]
        public void AddAppsInstallsEachIpaSoALaterGetAppListsIt()
        {
            string a = Ipa("Game.ipa", Game, "Game"), b = Ipa("Notes.ipa", Notes, "Notes");
            List<Dictionary<object, object>> replies = Run("AddApps", "path", new object[] { a, b });
            // One ProgressFileName reply per archive, carrying the app's name, in the order the
            // paths were sent.
            CollectionAssert.AreEqual(new[] { "Game", "Notes" }, replies.Where(m => "ProgressFileName".Equals(m["state"])).Select(m => m["fileName"]));
            Dictionary<object, object> ok = replies.Last();
            Assert.AreEqual("ok", ok["state"]);
            Assert.AreEqual(Serial, ok["Udid"]);
            // The ok reply echoes the local archive paths, not app keys.
            CollectionAssert.AreEqual(new[] { a, b }, (object[])ok["Trackslist"]);
            CollectionAssert.AreEqual(new[] { Game, Notes }, Apps().Select(d => d["AppKey"]));
            // The icon inside the archive is copied into the installed bundle unchanged, and a
            // Documents folder is created beside it.
            Assert.AreEqual(Icon, File.ReadAllBytes(Path.Combine(_dev, "Applications", Notes, "Notes.app", "AppIcon60x60@2x.png")));
            Assert.IsTrue(Directory.Exists(Path.Combine(_dev, "Applications", Notes, "Documents")));
            CollectionAssert.AreEqual(new[] { "Game", "Notes" }, AppList().Select(d => d["Title"]));
        }

        [Test]
        public void ExportAppWritesTheAppsArchiveIntoTheFolder()
        {
            Installed(Game, "Game");
            // One installed key and one unknown key; only the installed app is expected to yield
            // an archive.
            List<Dictionary<object, object>> replies = Run("ExportApp", "destination", _local, "source", new object[] { Game, "com.unknown" });
            CollectionAssert.AreEqual(new[] { "FileCopy", "ok" }, States(replies));
            Dictionary<object, object> ok = replies.Last();
            string file = Path.Combine(_local, Game + ".zip");
            // pathList and DBId name only the exported app; the unknown key leaves no entry.
            CollectionAssert.AreEqual(new[] { file }, (object[])ok["pathList"]);
            CollectionAssert.AreEqual(new[] { Game }, (object[])ok["DBId"]);
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                // AreEquivalent ignores entry order; the archive rebuilds the Payload/Game.app
                // layout from the bundle.
                CollectionAssert.AreEquivalent(new[] { "Payload/Game.app/AppIcon60x60@2x.png", "Payload/Game.app/Game", "Payload/Game.app/Info.plist" }, zip.Entries.Select(e => e.FullName));
            }
            // The archive is also expected on the device under ApplicationArchives.
            Assert.IsTrue(File.Exists(Path.Combine(_dev, "ApplicationArchives", Game + ".zip")));
        }

        [Test]
        public void DeleteAppRemovesTheAppsWithKeyAndTitle()
        {
            Installed(Game, "Game");
            Installed(Notes, "Notes");
            // Game is given with key and title, Notes with key alone; the assertions expect only
            // Game removed, Notes keeping both its record and its bundle.
            List<Dictionary<object, object>> replies = Run("DeleteApp", "nodes", "Category_Applications", "DeleteApps", new object[]
            {
                new Dictionary<object, object> { { "AppKey", Game }, { "Title", "Game" } },
                new Dictionary<object, object> { { "AppKey", Notes } }
            });
            Assert.AreEqual("ok", replies.Single()["state"]);
            CollectionAssert.AreEqual(new[] { Notes }, Apps().Select(d => d["AppKey"]));
            Assert.IsFalse(Directory.Exists(Path.Combine(_dev, "Applications", Game)));
            Assert.IsTrue(Directory.Exists(Path.Combine(_dev, "Applications", Notes, "Notes.app")));
        }

        [Test]
        public void AllMediaInstallsAddTracksThenRemovesDeleteTracks()
        {
            Installed(Game, "Game");
            string ipa = Ipa("n.ipa", Notes, "Notes");
            // One AllMedia request both installs and removes: AddTracks gives a local archive with
            // a display title, DeleteTracks an installed app by key and title.
            List<Dictionary<object, object>> replies = Run("AllMedia",
                "AddTracks", new object[] { new Dictionary<object, object> { { "LocalPath", ipa }, { "Title", "My Notes" } } },
                "DeleteTracks", new object[] { new Dictionary<object, object> { { "AppKey", Game }, { "Title", "Game" } } });
            CollectionAssert.AreEqual(new[] { "ProgressFileName", "FileTotalProgress", "ok" }, States(replies));
            // The progress reply uses the title from the request, yet the record stored later
            // takes its title from the bundle, "Notes".
            Assert.AreEqual("My Notes", replies[0]["fileName"]);
            // The last total-progress reply reports 100.
            Assert.AreEqual(100, replies.Last(m => "FileTotalProgress".Equals(m["state"]))["num"]);
            Assert.AreEqual(Serial, replies.Last()["Udid"]);
            Dictionary<object, object> app = Apps().Single();
            Assert.AreEqual(Notes, app["AppKey"]);
            Assert.AreEqual("Notes", app["Title"]);
            Assert.IsFalse(Directory.Exists(Path.Combine(_dev, "Applications", Game)));
        }

        [Test]
        public void GetTracksArtworkWritesEachAppsIconNamedByItsKey()
        {
            Installed(Game, "Game");
            // Notes has no icon, and a stale file named by its key is placed in the folder first.
            Installed(Notes, "Notes", icon: false);
            string folder = Path.Combine(_local, "art");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, Notes), "old");
            // Three keys, one unknown; only Game has an icon to write.
            List<Dictionary<object, object>> replies = Run("GetTracksArtwork", "ArtworkPath", folder, "dbid", new object[] { Game, Notes, "com.unknown" });
            string game = Path.Combine(folder, Game), notes = Path.Combine(folder, Notes);
            // Only Game yields a ProgressFileName reply, and the written file is named by the bare
            // AppKey with no extension.
            CollectionAssert.AreEqual(new[] { game }, replies.Where(m => "ProgressFileName".Equals(m["state"])).Select(m => m["fileName"]));
            Dictionary<object, object> list = (Dictionary<object, object>)replies.Last()["ArtworkList"];
            // ArtworkList is keyed by both installed apps, including the iconless Notes; the
            // unknown key is omitted.
            CollectionAssert.AreEquivalent(new[] { Game, Notes }, list.Keys);
            Assert.AreEqual(game, list[Game]);
            Assert.AreEqual(Icon, File.ReadAllBytes(game));
            Assert.IsFalse(File.Exists(notes), "an app without icon leaves no file, the old one is removed");
        }

        [Test]
        public void BadRequestsGetTheCodesAnswers()
        {
            // No app has been installed yet, so Apps.plist does not exist.
            Assert.IsEmpty(AppList(), "no Apps.plist: empty list");
            Assert.AreEqual("err", Run("AddApps").Single()["Command"], "missing path");
            // A missing archive may produce progress first, so only the last reply is checked.
            Assert.AreEqual("err", Run("AddApps", "path", new object[] { Path.Combine(_local, "none.ipa") }).Last()["Command"]);
            File.WriteAllText(Path.Combine(_local, "bad.ipa"), "not a zip");
            Assert.AreEqual("err", Run("AddApps", "path", new object[] { Path.Combine(_local, "bad.ipa") }).Last()["Command"]);
            // Failed installs leave no record behind.
            Assert.IsEmpty(Apps());
            Installed(Game, "Game");
            // Without "nodes" the delete is refused and the record stays.
            Assert.AreEqual("err", Run("DeleteApp", "DeleteApps", new object[] { new Dictionary<object, object> { { "AppKey", Game }, { "Title", "Game" } } }).Single()["Command"], "missing nodes");
            Assert.AreEqual(1, Apps().Count);
            // A key with no record still answers ok and removes nothing.
            Assert.AreEqual("ok", Run("DeleteApp", "nodes", "x", "DeleteApps", new object[] { new Dictionary<object, object> { { "AppKey", "com.unknown" }, { "Title", "x" } } }).Single()["state"]);
            Assert.AreEqual(1, Apps().Count);
            // A source containing "../" exports nothing and yields an empty pathList.
            Dictionary<object, object> export = Run("ExportApp", "destination", _local, "source", new object[] { "../" + Game }).Single();
            Assert.IsEmpty((object[])export["pathList"]);
            // AllMedia with neither AddTracks nor DeleteTracks still answers ok.
            Assert.AreEqual("ok", Run("AllMedia").Single()["state"], "neither list: still ok");
        }
    }
}
