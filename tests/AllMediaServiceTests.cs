/*
 * Exercises AllMediaService end to end. Each test seeds the device folder with plist records and
 * media files, then sends one AllMedia request naming a category under nodes plus its edit lists.
 * It then checks the replies and the plists rewritten on disk. Sync skips ShakeHands and decides
 * when a request is finished, so off replies that report single transfers do not end the read.
 * Write and Read convert between objects and XML plist bytes. L and Ids turn numbers into longs
 * for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>One-request syncs of a category through AllMediaService.</summary>
    [TestFixture]
    public class AllMediaServiceTests
    {
        private const string Udid = "UDID-A", Serial = "SER-A";
        /// <summary>
        /// These are the device-relative paths of the track records and playlists that the music
        /// tests write and read back.
        /// </summary>
        private const string TracksFile = "iTunes_Control/iTunes/Tracks.plist", PlaylistsFile = "iTunes_Control/iTunes/Playlists.plist";
        private ServiceHost _host;
        private string _dev;

        [SetUp]
        public void Start()
        {
            _host = new ServiceHost();
            _dev = _host.AddDevice(Udid, Serial);
        }

        [TearDown]
        public void Stop() { _host.Dispose(); }

        /// <summary>Sends one AllMedia request and returns every reply up to "ok" or an error.</summary>
        private List<Dictionary<object, object>> Sync(params object[] pairs)
        {
            // OpenService gives a connection to a fresh AllMediaService for the device.
            Client c = _host.OpenService(Udid, "AllMediaService");
            c.Send(Client.Message("AllMedia", Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                // ShakeHands messages are skipped and never returned.
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                // A reply with no state ends the read, and so do ok and SyncCigError.
                if (!m.TryGetValue("state", out state) || "ok".Equals(state) || "SyncCigError".Equals(state)) return all;
                // off normally ends the read too. Off with MSG_COM_File_Not_Exist or
                // MSG_Transfer_Success reports one transfer's outcome inside a longer sync, so
                // reading goes on to the real end.
                if ("off".Equals(state) && !"MSG_COM_File_Not_Exist".Equals(m["msg"]) && !"MSG_Transfer_Success".Equals(m["msg"])) return all;
            }
        }

        /// <summary>
        /// Device paths start with a slash; trimming it keeps Path.Combine from treating them as
        /// rooted and dropping the device folder.
        /// </summary>
        private string Local(string devicePath) { return Path.Combine(_dev, devicePath.TrimStart('/')); }

        private void Write(string devicePath, object root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllBytes(Local(devicePath), IPhoneConnectionListener.CreatePlistStringdata(root));
        }

        private List<Dictionary<object, object>> Read(string devicePath)
        {
            // The file's root must be an array of dictionaries; track, playlist, book and photo
            // lists are all read this way.
            return ((object[])IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Local(devicePath)))).Cast<Dictionary<object, object>>().ToList();
        }

        private void Put(string devicePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllText(Local(devicePath), content);
        }

        /// <summary>
        /// Numbers read back are compared as long, whatever integer type the plist parser produced.
        /// </summary>
        private static long L(object o) { return Convert.ToInt64(o); }

        private static List<long> Ids(Dictionary<object, object> playlist) { return ((object[])playlist["Tracks"]).Select(L).ToList(); }

        /// <summary>
        /// null marks replies without a state, so the subset check only matches real states.
        /// </summary>
        private static List<object> States(List<Dictionary<object, object>> replies) { return replies.Select(r => r.ContainsKey("state") ? r["state"] : null).ToList(); }

        /// <summary>Tracks 11 (A.mp3) and 12 (B.mp3) in playlist 7 "Mix".</summary>
        private void TwoTracksInAPlaylist()
        {
            Put("/iTunes_Control/Music/F00/A.mp3", "abcd");
            Put("/iTunes_Control/Music/F01/B.mp3", "xy");
            // Each FileSize matches its content: abcd is 4 bytes, xy is 2.
            Write(TracksFile, new[]
            {
                new Dictionary<object, object> { { "DBId", 11 }, { "Title", "Song" }, { "MediaType", "Audio" }, { "FilePath", "/iTunes_Control/Music/F00/A.mp3" }, { "FileSize", 4 } },
                new Dictionary<object, object> { { "DBId", 12 }, { "Title", "Other" }, { "MediaType", "Audio" }, { "FilePath", "/iTunes_Control/Music/F01/B.mp3" }, { "FileSize", 2 } }
            });
            Write(PlaylistsFile, new[] { new Dictionary<object, object> { { "Id", 7 }, { "Name", "Mix" }, { "IsUserDefinedPlaylist", true }, { "Tracks", new object[] { 11, 12 } } } });
        }

        private string LocalFile(string name, string content)
        {
            // Local files sit in the host folder, outside the device folder, as the PC side of an
            // import.
            string path = Path.Combine(_host.Dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Test]
        public void AllMediaAddsDeletesAndEditsTracksInOneSync()
        {
            TwoTracksInAPlaylist();
            string song = LocalFile("New Song.mp3", "music!");
            // One request carries every kind of edit: import the new file, delete 11, retitle 12
            // and set its year from a string, rename playlist 7 to Best, and add 12 to it.
            List<Dictionary<object, object>> replies = Sync("nodes", "Category_Music",
                "AddTracks", new object[] { song },
                "DeleteTracks", "11",
                "UpdteTracks", new Dictionary<object, object> { { "12", new Dictionary<object, object> { { "Title", "Renamed" }, { "Year", "1999" } } } },
                "UpdatePlaylist", new Dictionary<object, object> { { "7", "Best" } },
                "AddTrackToPlaylist", new Dictionary<object, object> { { "7", new object[] { "12" } } });
            List<object> states = States(replies);
            CollectionAssert.IsSubsetOf(new[] { "TransferFileCount", "ProgressFileName", "FrackCreateCompleted", "FrackTransConnt", "FileTotalProgress", "ok" }, states);
            // The first TransferFileCount reply must announce 3, and the last total progress reply
            // carries the string 100.
            Assert.AreEqual(3, L(replies.First(r => "TransferFileCount".Equals(r["state"]))["TransCount"]));
            Assert.AreEqual("100", replies.Last(r => "FileTotalProgress".Equals(r["state"]))["num"]);
            Dictionary<object, object> ok = replies.Last();
            // The closing ok carries the resulting track list: the imported track, titled from its
            // file name without the extension, and the renamed one.
            CollectionAssert.AreEquivalent(new[] { "New Song", "Renamed" }, ((object[])ok["Trackslist"]).Cast<Dictionary<object, object>>().Select(t => t["Title"]));

            List<Dictionary<object, object>> tracks = Read(TracksFile);
            CollectionAssert.AreEquivalent(new[] { "Renamed", "New Song" }, tracks.Select(t => t["Title"]));
            // The year sent as the string 1999 is stored as a number.
            Assert.AreEqual(1999, L(tracks.Single(t => "Renamed".Equals(t["Title"]))["Year"]));
            Dictionary<object, object> added = tracks.Single(t => "New Song".Equals(t["Title"]));
            Assert.AreEqual("music!", File.ReadAllText(Local((string)added["FilePath"])));
            // Deleting 11 removes its media file as well as its record.
            Assert.IsFalse(File.Exists(Local("/iTunes_Control/Music/F00/A.mp3")));
            Dictionary<object, object> playlist = Read(PlaylistsFile).Single();
            Assert.AreEqual("Best", playlist["Name"]);
            // Playlist 7 ends with 12 alone: 11 went with its deleted track, and adding 12,
            // already present, does not make a second entry.
            CollectionAssert.AreEqual(new[] { 12L }, Ids(playlist));
        }

        [Test]
        public void AllMediaPutsNewFilesIntoANewPlaylist()
        {
            TwoTracksInAPlaylist();
            string song = LocalFile("Tune.m4a", "tune");
            // AddUpdatePlaylist maps a new playlist name to a mix of local files to import and
            // DBIds of existing tracks.
            Dictionary<object, object> ok = Sync("nodes", "Category_Music",
                "AddUpdatePlaylist", new Dictionary<object, object> { { "Road Trip", new object[] { song, "11" } } }).Last();
            Assert.AreEqual("ok", ok["state"]);
            Dictionary<object, object> added = Read(TracksFile).Single(t => "Tune".Equals(t["Title"]));
            Dictionary<object, object> trip = Read(PlaylistsFile).Single(p => "Road Trip".Equals(p["Name"]));
            // The playlist keeps the request's order: the imported track first, then 11; the
            // playlist's own id must differ from the new track's DBId.
            CollectionAssert.AreEqual(new[] { L(added["DBId"]), 11L }, Ids(trip));
            Assert.AreNotEqual(L(added["DBId"]), L(trip["Id"]));
        }

        [Test]
        public void AllMediaRemovesAPlaylistAndATrackFromAnother()
        {
            TwoTracksInAPlaylist();
            Write(PlaylistsFile, new[]
            {
                new Dictionary<object, object> { { "Id", 7 }, { "Name", "Mix" }, { "Tracks", new object[] { 11, 12 } } },
                new Dictionary<object, object> { { "Id", 8 }, { "Name", "Old" }, { "Tracks", new object[] { 11 } } }
            });
            // DeletePlayIdlist takes the playlist id as a string; RemoveTrackToPlaylist maps a
            // playlist id to the DBIds to take out of it.
            Dictionary<object, object> ok = Sync("nodes", "Category_Music", "DeletePlayIdlist", "8",
                "RemoveTrackToPlaylist", new Dictionary<object, object> { { "7", new object[] { "11" } } }).Last();
            Assert.AreEqual("ok", ok["state"]);
            Dictionary<object, object> mix = Read(PlaylistsFile).Single();
            Assert.AreEqual(7, L(mix["Id"]));
            CollectionAssert.AreEqual(new[] { 12L }, Ids(mix));
            // Taking 11 out of Mix and dropping the Old playlist, which held it, leaves both track
            // records in place.
            Assert.AreEqual(2, Read(TracksFile).Count);
        }

        [Test]
        public void AllMediaReportsTheTransferResultWhenAFileIsTurnedDown()
        {
            TwoTracksInAPlaylist();
            string song = LocalFile("Good.mp3", "good");
            // The second path does not exist; the first file is still imported.
            List<Dictionary<object, object>> replies = Sync("nodes", "Category_Music",
                "AddTracks", new object[] { song, Path.Combine(_host.Dir, "missing.mp3") });
            // The per-file result arrives as one off reply with MSG_Transfer_Success, which Sync
            // reads past to the closing ok. The 3 records are the 2 seeded tracks plus Good.
            Dictionary<object, object> result = replies.Single(r => "off".Equals(r["state"]));
            Assert.AreEqual("MSG_Transfer_Success", result["msg"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.AreEqual(3, Read(TracksFile).Count);
        }

        [Test]
        public void AllMediaDeletesARingtoneFromItsRecordAndTheRingtoneList()
        {
            Put("/iTunes_Control/Ringtones/R1.m4r", "ring");
            // A ringtone has a record in Tracks.plist and an entry in Ringtones.plist, keyed by
            // its file name with the record's DBId as PID.
            Write(TracksFile, new[] { new Dictionary<object, object> { { "DBId", 20 }, { "Title", "Bell" }, { "MediaType", "Ringtone" }, { "FilePath", "/iTunes_Control/Ringtones/R1.m4r" } } });
            Write("/iTunes_Control/iTunes/Ringtones.plist", new Dictionary<object, object>
            {
                { "Ringtones", new Dictionary<object, object> { { "R1.m4r", new Dictionary<object, object> { { "Name", "Bell" }, { "PID", 20 } } } } }
            });
            Dictionary<object, object> ok = Sync("nodes", "Category_Ringtone",
                "DeleteTracks", new object[] { new Dictionary<object, object> { { "DBId", "20" }, { "BookSize", "0" } } }).Last();
            Assert.AreEqual("ok", ok["state"]);
            Assert.IsFalse(File.Exists(Local("/iTunes_Control/Ringtones/R1.m4r")));
            CollectionAssert.IsEmpty(Read(TracksFile));
            Dictionary<object, object> rings = (Dictionary<object, object>)IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Local("/iTunes_Control/iTunes/Ringtones.plist")));
            // The file, the record and the Ringtones entry must all be gone.
            CollectionAssert.IsEmpty((Dictionary<object, object>)rings["Ringtones"]);
        }

        [Test]
        public void AllMediaImportsABookAndDeletesOneByItsPersistentId()
        {
            Put("/Books/old.pdf", "%PDF");
            // The thumbnail named after PersistentID 900 is expected to be deleted along with the
            // book.
            Put("/Books/Thumbnails/900.png", "png");
            Write("/Books/Books.plist", new[] { new Dictionary<object, object> { { "DBId", 900 }, { "PersistentID", "900" }, { "Title", "Old" }, { "MediaType", "PDFBooks" }, { "FilePath", "/Books/old.pdf" } } });
            string book = Path.Combine(_host.Dir, "Story.epub");
            using (ZipArchive zip = ZipFile.Open(book, ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("mimetype").Open())) w.Write("application/epub+zip");
            Dictionary<object, object> ok = Sync("nodes", "Category_iBooks",
                "AddTracks", new object[] { new Dictionary<object, object> { { "LocalPath", book }, { "ArtworkPath", "" }, { "MediaTypeName", "Books" } } },
                "DeleteTracks", new object[] { new Dictionary<object, object> { { "PersistentID", "900" }, { "BookSize", "4" } } }).Last();
            Assert.AreEqual("ok", ok["state"]);
            Assert.IsFalse(File.Exists(Local("/Books/old.pdf")));
            Assert.IsFalse(File.Exists(Local("/Books/Thumbnails/900.png")));
            Dictionary<object, object> added = Read("/Books/Books.plist").Single();
            Assert.AreEqual("Books", added["MediaType"]);
            StringAssert.StartsWith("/Books/", (string)added["FilePath"]);
            // The added book's FilePath is a folder under /Books/ that holds the archive's
            // entries, so mimetype is read as a file inside it.
            Assert.AreEqual("application/epub+zip", File.ReadAllText(Path.Combine(Local((string)added["FilePath"]), "mimetype")));
        }

        [Test]
        public void AllMediaTurnsDownABookThatIsNoEpub()
        {
            string book = LocalFile("Fake.epub", "not a zip");
            List<Dictionary<object, object>> replies = Sync("nodes", "Category_iBooks",
                "AddTracks", new object[] { new Dictionary<object, object> { { "LocalPath", book }, { "ArtworkPath", "" }, { "MediaTypeName", "Books" } } });
            // A file that is not a zip is refused, and the last reply's message says so.
            StringAssert.Contains("is not an EPUB book", (string)replies.Last()["msg"]);
            // This passes when Books.plist is absent or holds no record.
            Assert.IsFalse(File.Exists(Local("/Books/Books.plist")) && Read("/Books/Books.plist").Count > 0);
        }

        [Test]
        public void AllMediaCopiesPicturesIntoANewAlbum()
        {
            string picture = LocalFile("beach.jpg", "jpeg");
            Dictionary<object, object> album = new Dictionary<object, object>
            {
                { "AlbumKey", "-1000" }, { "AlbumTitle", "Holiday" }, { "IsDelete", "false" },
                { "Photolist", new object[] { new Dictionary<object, object> { { "FilePath", picture }, { "Key", "0" }, { "IsAdd", "true" } } } }
            };
            List<Dictionary<object, object>> replies = Sync("nodes", "Category_Photos", "Photos", new object[] { album });
            // The FrackCreateCompleted reply carries the album title.
            Assert.AreEqual("Holiday", replies.First(r => "FrackCreateCompleted".Equals(r["state"]))["Title"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Dictionary<object, object> photo = Read("/PhotoData/Photos.plist").Single();
            Assert.AreEqual("jpeg", File.ReadAllText(Local((string)photo["FilePath"])));
            Dictionary<object, object> holiday = Read("/PhotoData/Albums.plist").Single();
            Assert.AreEqual("Holiday", holiday["Title"]);
            // The album must list exactly the new photo's Key.
            CollectionAssert.AreEqual(new[] { L(photo["Key"]) }, ((object[])holiday["Photos"]).Select(L));
        }

        [Test]
        public void AllMediaWithAnUnknownPhotoAlbumIsOff()
        {
            Dictionary<object, object> album = new Dictionary<object, object>
            {
                { "AlbumKey", "55" }, { "AlbumTitle", "Gone" }, { "IsDelete", "true" },
                { "Photolist", new object[] { new Dictionary<object, object> { { "Key", "1" } } } }
            };
            Dictionary<object, object> reply = Sync("nodes", "Category_Photos", "Photos", new object[] { album }).Last();
            Assert.AreEqual("off", reply["state"]);
            StringAssert.Contains("No album", (string)reply["msg"]);
        }

        [Test]
        public void AllMediaWithoutNodesIsAnError()
        {
            // Without nodes the service answers with a single err reply, the only one Sync
            // collects.
            Dictionary<object, object> reply = Sync("AddTracks", new object[0]).Single();
            Assert.AreEqual("err", reply["Command"]);
        }

        [Test]
        public void AllMediaWithABadPlaylistIdIsAnErrorAndChangesNothing()
        {
            TwoTracksInAPlaylist();
            // A playlist id that is not a number gives err, and the playlists file still holds its
            // single playlist.
            Dictionary<object, object> reply = Sync("nodes", "Category_Music", "DeletePlayIdlist", "x").Single();
            Assert.AreEqual("err", reply["Command"]);
            Assert.AreEqual(1, Read(PlaylistsFile).Count);
        }
    }
}
