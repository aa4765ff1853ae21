/*
 * Drives the media service of one device through its commands for tracks, playlists, ringtones and
 * voice memos. The device keeps tracks and playlists in two plist arrays, and playlists refer to
 * tracks by DBId. Helpers write those files and any media files in the device folder, send one
 * command through Run and read the files back. Commands that change the library are checked both
 * in their replies and in the rewritten plists. The flac case uses a raw client, because that
 * request ends the stream instead of sending a final state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IPhoneConnector;
using NUnit.Framework;

namespace MacIosService.Tests
{
    /// <summary>Music, videos, playlists, ringtones and voice memos through MediaService.</summary>
    [TestFixture]
    public class MediaServiceTests
    {
        private const string Udid = "UDID-M", Serial = "SER-M";
        /// <summary>
        /// Device-relative paths of the track and playlist records; Local maps them into the device
        /// folder.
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

        /// <summary>Sends one command to a new MediaService and returns every reply up to the final one.</summary>
        private List<Dictionary<object, object>> Run(string command, params object[] pairs)
        {
            // A new connection per call, so each test reads only the replies of its own command.
            Client c = _host.OpenService(Udid, "MediaService");
            c.Send(Client.Message(command, Udid, pairs));
            List<Dictionary<object, object>> all = new List<Dictionary<object, object>>();
            while (true)
            {
                Dictionary<object, object> m = c.Receive();
                if ("ShakeHands".Equals(m["Command"])) continue;
                all.Add(m);
                object state;
                // The exchange ends on a reply without state or with state ok or off; progress
                // states such as FileCopy keep the loop reading.
                if (!m.TryGetValue("state", out state) || "ok".Equals(state) || "off".Equals(state)) return all;
            }
        }

        /// <summary>
        /// The leading slash is trimmed so Path.Combine keeps _dev in front instead of returning
        /// the rooted path alone.
        /// </summary>
        private string Local(string devicePath) { return Path.Combine(_dev, devicePath.TrimStart('/')); }

        private void Write(string devicePath, object root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            // The root may be an array of records or a dictionary, as the ringtone file needs.
            File.WriteAllBytes(Local(devicePath), IPhoneConnectionListener.CreatePlistStringdata(root));
        }

        private List<Dictionary<object, object>> Read(string devicePath)
        {
            // Expects the root to be an array of dictionaries, which holds for the track, playlist
            // and recordings files.
            return ((object[])IPhoneConnectionListener.ManagedPropertyListFromXMLData(File.ReadAllBytes(Local(devicePath)))).Cast<Dictionary<object, object>>().ToList();
        }

        private void Put(string devicePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(devicePath)));
            File.WriteAllText(Local(devicePath), content);
        }

        /// <summary>A track record; its file is written when content is given.</summary>
        private Dictionary<object, object> Track(long id, string title, string path, string content = null, string type = "Audio")
        {
            // Without content no file is written, and FileSize is fixed at 100; such tracks are
            // listed with FileIsExist false.
            if (content != null) Put(path, content);
            return new Dictionary<object, object>
            {
                { "DBId", id }, { "Title", title }, { "Artist", "Ann" }, { "Album", "One" }, { "MediaType", type },
                { "FilePath", path }, { "FileSize", content == null ? 100 : content.Length }
            };
        }

        private static Dictionary<object, object> Playlist(long id, string name, params long[] tracks)
        {
            // Track ids are boxed into an object array, the form the plist writer takes for an
            // array.
            return new Dictionary<object, object> { { "Id", id }, { "Name", name }, { "IsUserDefinedPlaylist", true }, { "Tracks", tracks.Cast<object>().ToArray() } };
        }

        /// <summary>
        /// Convert.ToInt64 accepts any boxed integral type, so checks do not depend on whether the
        /// plist reader returns int or long.
        /// </summary>
        private static long L(object o) { return Convert.ToInt64(o); }

        private static List<long> Ids(Dictionary<object, object> record) { return ((object[])record["Tracks"]).Select(L).ToList(); }

        private void TwoTracksInAPlaylist()
        {
            // Track 11 has a 4-byte file ("abcd") and track 12 a 2-byte file ("xy"), both in
            // playlist 7.
            Write(TracksFile, new[] { Track(11, "Song", "/iTunes_Control/Music/F00/A.mp3", "abcd"), Track(12, "Other", "/iTunes_Control/Music/F01/B.mp3", "xy") });
            Write(PlaylistsFile, new[] { Playlist(7, "Mix", 11, 12) });
        }

        [Test]
        public void GetTracksListsTheTrackRecordsWithoutVoiceMemos()
        {
            Write(TracksFile, new[]
            {
                Track(11, "Song", "/iTunes_Control/Music/F00/A.mp3", "abcd"),
                Track(12, "Memo", "/Recordings/m.m4a", "m", "VoiceMemo"),
                Track(13, "Gone", "/iTunes_Control/Music/F00/B.mp3")
            });
            Write(PlaylistsFile, new[] { Playlist(7, "Mix", 11) });
            // GetTracks answers with one reply; Single fails if progress replies appear.
            Dictionary<object, object> reply = Run("GetTracks", "ArtworkPath", _host.Dir).Single();
            Assert.AreEqual("GetTracks", reply["Command"]);
            List<Dictionary<object, object>> list = ((object[])reply["Trackslist"]).Cast<Dictionary<object, object>>().ToList();
            CollectionAssert.AreEqual(new[] { "Song", "Gone" }, list.Select(t => t["Title"]));
            Assert.AreEqual(true, list[0]["FileIsExist"]);
            Assert.AreEqual(false, list[1]["FileIsExist"]);
            // NewByteCount is the length of the file on the device, 4 for "abcd", not the record's
            // FileSize.
            Assert.AreEqual(4, L(((Dictionary<object, object>)list[0]["IPodTrackSize"])["NewByteCount"]));
            // PlaylistPids lists the playlists holding the track as a string, "7" here.
            Assert.AreEqual("7", list[0]["PlaylistPids"]);
            Assert.AreEqual("Ann", list[0]["Artist"]);
            Assert.AreEqual("Audio", list[0]["MediaTypeName"]);
            Assert.AreEqual(11, L(list[0]["DBId"]));
        }

        [Test]
        public void AddTracksCopiesTheFilesOntoTheDeviceAndRecordsThem()
        {
            string song = Path.Combine(_host.Dir, "My Song.mp3");
            File.WriteAllText(song, "music");
            List<Dictionary<object, object>> replies = Run("AddTracks", "nodes", "Category_Music", "path", new object[] { song });
            // The replies include a FrackCreateCompleted state before the final ok.
            CollectionAssert.Contains(replies.Select(r => r["state"]), "FrackCreateCompleted");
            Dictionary<object, object> ok = replies.Last();
            Assert.AreEqual("ok", ok["state"]);
            Dictionary<object, object> added = (Dictionary<object, object>)((object[])ok["Trackslist"]).Single();
            // The title is the file name without its extension: "My Song.mp3" gives "My Song".
            Assert.AreEqual("My Song", added["Title"]);
            Assert.AreEqual(song, added["LocalPath"]);
            Dictionary<object, object> record = Read(TracksFile).Single();
            Assert.AreEqual("My Song", record["Title"]);
            Assert.AreEqual("Audio", record["MediaType"]);
            // FileSize is the length of the copied file: "music" is 5 bytes.
            Assert.AreEqual(5, L(record["FileSize"]));
            Assert.AreEqual(L(added["DBId"]), L(record["DBId"]));
            // The record's FilePath points at a device copy holding the same bytes as the source.
            Assert.AreEqual("music", File.ReadAllText(Local((string)record["FilePath"])));

            // A file that needs converting still ends the request.
            string flac = Path.Combine(_host.Dir, "Live.flac");
            File.WriteAllText(flac, "lossless");
            Client c = _host.OpenService(Udid, "MediaService");
            c.Send(Client.Message("AddTracks", Udid, "nodes", "Category_Music", "path", new object[] { flac }));
            // The connection ends with no final reply, so reading on throws EndOfStreamException;
            // Run would wait forever for a final state.
            Assert.Throws<EndOfStreamException>(() => { while (true) c.Receive(); });
        }

        [Test]
        public void DeleteTracksRemovesFileRecordAndPlaylistEntry()
        {
            TwoTracksInAPlaylist();
            // dbidlist is a comma-separated string here, not an array.
            List<Dictionary<object, object>> replies = Run("DeleteTracks", "dbidlist", "11", "nodes", "Category_Music");
            Assert.AreEqual("ok", replies.Last()["state"]);
            Assert.IsFalse(File.Exists(Local("/iTunes_Control/Music/F00/A.mp3")));
            CollectionAssert.AreEqual(new[] { 12L }, Read(TracksFile).Select(r => L(r["DBId"])));
            // The playlist loses the deleted id while the other track stays listed.
            CollectionAssert.AreEqual(new[] { 12L }, Ids(Read(PlaylistsFile).Single()));
        }

        [Test]
        public void UpdteTracksWritesTheEditedFields()
        {
            TwoTracksInAPlaylist();
            // Edits arrive as dictionaries keyed by DBId as strings; Year is a string here but is
            // stored as the number 2010.
            Dictionary<object, object> edit = new Dictionary<object, object> { { "DBId", "12" }, { "Title", "New" }, { "Year", "2010" } };
            Dictionary<object, object> unknown = new Dictionary<object, object> { { "DBId", "999999" }, { "Title", "x" } };
            // The unknown id 999999 comes first; it is skipped, and only track 12 is edited and
            // returned.
            Dictionary<object, object> ok = Run("UpdteTracks", "nodes", "Category_Music", "dbidlist", new object[] { unknown, edit }).Last();
            Assert.AreEqual("ok", ok["state"]);
            Assert.AreEqual("New", ((Dictionary<object, object>)((object[])ok["Trackslist"]).Single())["Title"]);
            Dictionary<object, object> record = Read(TracksFile).Single(r => L(r["DBId"]) == 12);
            Assert.AreEqual("New", record["Title"]);
            Assert.AreEqual(2010, L(record["Year"]));
            // Track 11 keeps its title, so only fields of the named id are written.
            Assert.AreEqual("Song", Read(TracksFile).Single(r => L(r["DBId"]) == 11)["Title"]);
        }

        [Test]
        public void ExportTracksCopiesOutUnderAFreeNameWithProgress()
        {
            TwoTracksInAPlaylist();
            string target = Path.Combine(_host.Dir, "out");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "Song.mp3"), "old");
            // source maps each title to a dictionary of DBId to device path; the title becomes the
            // exported file name.
            Dictionary<object, object> source = new Dictionary<object, object>
            {
                { "Song", new Dictionary<object, object> { { "11", "/iTunes_Control/Music/F00/A.mp3" } } }
            };
            List<Dictionary<object, object>> replies = Run("ExportTracks", "nodes", "Category_Music", "source", source, "destination", target);
            Assert.AreEqual("FileCopy", replies[0]["state"]);
            // The first reply is FileCopy with the length as a string: "abcd" gives "4".
            Assert.AreEqual("4", replies[0]["fileLength"]);
            Dictionary<object, object> ok = replies.Last();
            Assert.AreEqual("ok", ok["state"]);
            // Song.mp3 already exists in the target, so the copy is written as Song(0).mp3.
            string copied = Path.Combine(target, "Song(0).mp3");
            CollectionAssert.AreEqual(new[] { copied }, (object[])ok["pathList"]);
            CollectionAssert.AreEqual(new[] { "11" }, (object[])ok["DBId"]);
            Assert.AreEqual("abcd", File.ReadAllText(copied));
        }

        [Test]
        public void GetTracksArtworkCopiesTheArtworkOfEachId()
        {
            Dictionary<object, object> t = Track(11, "Song", "/iTunes_Control/Music/F00/A.mp3", "abcd");
            t["ArtworkList"] = new object[] { new Dictionary<object, object> { { "FormatType", "320389912" }, { "FilePath", "/iTunes_Control/Artwork/a.jpg" } } };
            Put("/iTunes_Control/Artwork/a.jpg", "jpeg");
            Write(TracksFile, new[] { t, Track(12, "Other", "/iTunes_Control/Music/F01/B.mp3", "xy") });
            // Track 12 has no ArtworkList and is left out of the result.
            Dictionary<object, object> ok = Run("GetTracksArtwork", "dbid", new object[] { "11", "12" }, "ArtworkPath", _host.Dir).Single();
            Assert.AreEqual("ok", ok["state"]);
            Dictionary<object, object> art = (Dictionary<object, object>)ok["ArtworkList"];
            CollectionAssert.AreEqual(new[] { "11" }, art.Keys);
            Assert.AreEqual("a.jpg", art["11"]);
            // The artwork file is copied into ArtworkPath under its own name, and the reply maps
            // the id to that name.
            Assert.AreEqual("jpeg", File.ReadAllText(Path.Combine(_host.Dir, "a.jpg")));
        }

        [Test]
        public void GetPlaylistListsPlaylistsWithTheirShownTracks()
        {
            Dictionary<object, object> hidden = Track(12, "Hidden", "/iTunes_Control/Music/F01/B.mp3", "xy");
            // A track with IsShow false stays in its playlist's record but is not listed.
            hidden["IsShow"] = false;
            Dictionary<object, object> song = Track(11, "Song", "/iTunes_Control/Music/F00/A.mp3", "abcd");
            song["ArtworkPath"] = "/iTunes_Control/Artwork/a.jpg";
            song["ArtworkList"] = new object[] { new Dictionary<object, object> { { "FormatType", "320389912" }, { "FilePath", "/iTunes_Control/Artwork/a.jpg" } } };
            Write(TracksFile, new[] { song, hidden });
            Write(PlaylistsFile, new[] { Playlist(7, "Mix", 11, 12), Playlist(8, "Empty") });
            Dictionary<object, object> reply = Run("GetPlaylist", "ArtworkPath", _host.Dir).Single();
            List<Dictionary<object, object>> lists = ((object[])reply["Playlist"]).Cast<Dictionary<object, object>>().ToList();
            CollectionAssert.AreEqual(new[] { "Mix", "Empty" }, lists.Select(p => p["Name"]));
            Assert.AreEqual(7, L(lists[0]["Id"]));
            Assert.AreEqual(true, lists[0]["IsUserDefinedPlaylist"]);
            Dictionary<object, object> shown = (Dictionary<object, object>)((object[])lists[0]["Trackslist"]).Single();
            Assert.AreEqual("Song", shown["Title"]);
            // The track's ArtworkPath is given back as the file name alone, a.jpg.
            Assert.AreEqual("a.jpg", shown["ArtworkPath"]);
            // A playlist with no tracks is listed with an empty array.
            Assert.IsEmpty((object[])lists[1]["Trackslist"]);
        }

        [Test]
        public void AddPlaylistCreatesAUserPlaylist()
        {
            List<Dictionary<object, object>> replies = Run("AddPlaylist", "addName", "Road");
            // The first reply has state ProcedureMessage; the final ok follows.
            Assert.AreEqual("ProcedureMessage", replies[0]["state"]);
            Assert.AreEqual("ok", replies.Last()["state"]);
            Dictionary<object, object> p = Read(PlaylistsFile).Single();
            Assert.AreEqual("Road", p["Name"]);
            Assert.AreEqual(true, p["IsUserDefinedPlaylist"]);
            // The final message contains the new playlist's Id.
            StringAssert.Contains(p["Id"].ToString(), (string)replies.Last()["msg"]);
        }

        [Test]
        public void UpdatePlaylistRenamesIt()
        {
            TwoTracksInAPlaylist();
            Assert.AreEqual("ok", Run("UpdatePlaylist", "PlayId", "7", "UpdateName", "Trip").Last()["state"]);
            Assert.AreEqual("Trip", Read(PlaylistsFile).Single()["Name"]);
        }

        [Test]
        public void DelPlaylistRemovesThePlaylistsOnly()
        {
            TwoTracksInAPlaylist();
            Write(PlaylistsFile, new[] { Playlist(7, "Mix", 11), Playlist(8, "Keep"), Playlist(9, "Old") });
            // PlayIdlist is comma-separated, so "7,9" deletes two playlists.
            Assert.AreEqual("ok", Run("DelPlaylist", "PlayIdlist", "7,9").Last()["state"]);
            CollectionAssert.AreEqual(new[] { "Keep" }, Read(PlaylistsFile).Select(p => p["Name"]));
            // Deleting playlists leaves the track records alone.
            Assert.AreEqual(2, Read(TracksFile).Count);
        }

        [Test]
        public void AddTrackToPlaylistAppendsTheIds()
        {
            TwoTracksInAPlaylist();
            Write(PlaylistsFile, new[] { Playlist(7, "Mix", 12) });
            Assert.AreEqual("ok", Run("AddTrackToPlaylist", "dbidlist", "11,12", "PlayIdlist", "7").Last()["state"]);
            // Ids already in the playlist are not added again: adding 11 and 12 to [12] gives [12,
            // 11].
            CollectionAssert.AreEqual(new[] { 12L, 11L }, Ids(Read(PlaylistsFile).Single()));
        }

        [Test]
        public void RemoveTrackToPlaylistTakesTheIdsOut()
        {
            TwoTracksInAPlaylist();
            Assert.AreEqual("ok", Run("RemoveTrackToPlaylist", "dbidlist", "11", "PlayIdlist", "7").Last()["state"]);
            CollectionAssert.AreEqual(new[] { 12L }, Ids(Read(PlaylistsFile).Single()));
            // Removing a track from a playlist keeps its track record.
            Assert.AreEqual(2, Read(TracksFile).Count);
        }

        [Test]
        public void GetRingtoneListsTheRingtonesWhoseFileIsThere()
        {
            Put("/iTunes_Control/Ringtones/R1.m4r", "ring");
            Dictionary<object, object> rings = new Dictionary<object, object>
            {
                { "R1.m4r", new Dictionary<object, object> { { "Name", "Bell" }, { "PID", 99 }, { "Total Time", 30000 } } },
                { "R2.m4r", new Dictionary<object, object> { { "Name", "Missing" } } }
            };
            // The ringtone file is a dictionary whose Ringtones entry maps file names to ringtone
            // details.
            Write("/iTunes_Control/iTunes/Ringtones.plist", new Dictionary<object, object> { { "Ringtones", rings } });
            // R2.m4r has no file on the device, so only R1 is listed.
            Dictionary<object, object> ring = (Dictionary<object, object>)((object[])Run("GetRingtone").Single()["Trackslist"]).Single();
            Assert.AreEqual("Bell", ring["Title"]);
            // PID becomes the DBId.
            Assert.AreEqual(99, L(ring["DBId"]));
            // Total Time is in milliseconds: 30000 gives "0:30".
            Assert.AreEqual("0:30", ring["Length"]);
            Assert.AreEqual("Ringtone", ring["MediaTypeName"]);
            // FilePath joins the ringtones folder with the dictionary key.
            Assert.AreEqual("/iTunes_Control/Ringtones/R1.m4r", ring["FilePath"]);
        }

        [Test]
        public void GetVoiceMemosListsTheRecordings()
        {
            Write("/Recordings/Recordings.plist", new[]
            {
                new Dictionary<object, object> { { "Name", "Memo 1" }, { "Path", "/Recordings/1.m4a" }, { "Z_PK", 3 }, { "Sizelength", 10 }, { "Timelength", 4.5 } },
                new Dictionary<object, object> { { "Name", "Memo 2" }, { "Path", "/Recordings/2.m4a" }, { "Z_PK", 4 }, { "Size", "2 KB" } }
            });
            object[] memos = (object[])Run("GetVoiceMemos").Single()["VoiceMemos"];
            // A memo without Sizelength keeps its own Size text.
            Assert.AreEqual("2 KB", ((Dictionary<object, object>)memos[1])["Size"]);
            Dictionary<object, object> memo = (Dictionary<object, object>)memos[0];
            Assert.AreEqual("Memo 1", memo["Name"]);
            Assert.AreEqual(3, L(memo["Z_PK"]));
            // Sizelength is given back as Size, 10 here.
            Assert.AreEqual(10, L(memo["Size"]));
            Assert.AreEqual(4.5, memo["Timelength"]);
        }
    }
}
