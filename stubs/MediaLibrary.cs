// Stand-in for the maker's media library (VelraLixClass, VelraLix.DataAccess, VelraLixClass.Databinding): the
// device's track list (iTunes_Control/iTunes/Tracks.plist), purchased tracks (Purchases/Purchases.plist) and
// playlists (iTunes_Control/iTunes/Playlists.plist: records {Id, Name, Is...Playlist flags, Tracks: [DBId ...]}),
// read from and written to the device folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelraLixClass.DataTypes;
using VelraLixClass.Parsers.iTunesDB;

namespace VelraLixClass
{
    public partial class IPod
    {
        public const string TracksFile = "/iTunes_Control/iTunes/Tracks.plist";
        public const string PlaylistsFile = "/iTunes_Control/iTunes/Playlists.plist";
        public const string PurchasesFile = "/Purchases/Purchases.plist";

        private TrackList _tracks;
        private string _tracksStamp;

        /// <summary>The device's tracks; reloaded when Tracks.plist or Playlists.plist changed since the last load.</summary>
        public TrackList Tracks
        {
            get
            {
                lock (this)
                {
                    if (_tracks == null || _tracksStamp != TracksStamp()) RefreshMusic();
                    return _tracks;
                }
            }
        }

        /// <summary>Purchased tracks, or null when the device has no Purchases.plist.</summary>
        public Purchase Purchase
        {
            get { return FileSystem.FileExists(PurchasesFile) ? new Purchase(LoadTracks(PurchasesFile)) : null; }
        }

        public string DriveLetter { get { return FileSystem.DriveLetter; } }

        /// <summary>Reloads the track list from the device folder.</summary>
        public void RefreshMusic()
        {
            lock (this)
            {
                _tracksStamp = TracksStamp();
                _tracks = new TrackList(LoadTracks(TracksFile).Concat(LoadBooks()).ToList());
            }
        }

        /// <summary>Writes the loaded track list (with any changes made to it) back to Tracks.plist, its books to Books.plist.</summary>
        internal void SaveTracks()
        {
            lock (this)
            {
                List<Track> all = (_tracks ?? Tracks).BindingList;
                DeviceStore.Save(FileSystem, TracksFile, all.Where(t => !IsBookRecord(t)).Select(t => t.Fields).ToList());
                SaveBooks(all.Where(IsBookRecord));
                RefreshMusic();
            }
        }

        /// <summary>A new id above every track and playlist id (64-bit, as the device's persistent ids).</summary>
        internal long NewId()
        {
            long max = 1L << 40;
            foreach (Dictionary<object, object> r in DeviceStore.Load(FileSystem, TracksFile).Concat(DeviceStore.Load(FileSystem, PlaylistsFile)).Concat(DeviceStore.Load(FileSystem, BooksFile)))
                foreach (string key in new[] { "DBId", "Id" })
                    if (r.ContainsKey(key) && !(r[key] is string)) max = Math.Max(max, Convert.ToInt64(r[key]));
            return max + 1;
        }

        private List<Track> LoadTracks(string devicePath)
        {
            List<Dictionary<object, object>> playlists = DeviceStore.Load(FileSystem, PlaylistsFile);
            List<Track> tracks = new List<Track>();
            foreach (Dictionary<object, object> r in DeviceStore.Load(FileSystem, devicePath))
            {
                Track t = new Track(r);
                t.FileIsExist = !string.IsNullOrEmpty(t.FilePath) && MediaExists(t.FilePath);
                t._NewfileSize = new IPodTrackSize(t.FileSize == null ? 0 : t.FileSize.ByteCount);
                t._NewfileSize.NewByteCount = t.FileIsExist ? MediaLength(t.FilePath) : 0;
                foreach (Playlist p in playlists.Select(d => new Playlist(d)))
                    if (p.TrackIds.Contains(t.DBId)) t.PlaylistPids.Add(p.Id);
                tracks.Add(t);
            }
            return tracks;
        }

        private string TracksStamp()
        {
            string a = FileSystem.LocalPath(TracksFile), b = FileSystem.LocalPath(PlaylistsFile);
            Func<string, string> s = f => File.Exists(f) ? File.GetLastWriteTimeUtc(f).Ticks + ":" + new FileInfo(f).Length : "-";
            return s(a) + "|" + s(b) + "|" + s(FileSystem.LocalPath(BooksFile));
        }
    }

    /// <summary>The device's track list.</summary>
    public partial class TrackList
    {
        public List<Track> BindingList { get; private set; }

        public TrackList(List<Track> tracks) { BindingList = tracks; }

        public int Count { get { return BindingList.Count; } }

        public Track this[int index] { get { return BindingList[index]; } }
    }

    /// <summary>The device's purchased tracks.</summary>
    public class Purchase
    {
        public List<Track> PurchasesTracks { get; private set; }

        public Purchase(List<Track> tracks) { PurchasesTracks = tracks; }
    }
}

namespace VelraLixClass.Databinding
{
    public class DataBoundList<T> : List<T>
    {
    }
}

namespace VelraLixClass.Parsers.iTunesDB
{
    /// <summary>One playlist record of Playlists.plist; Tracks are resolved from the device's track list.</summary>
    public partial class Playlist
    {
        public readonly Dictionary<object, object> Fields;

        public Playlist(Dictionary<object, object> fields) { Fields = fields; Tracks = new List<Track>(); }

        private bool Flag(string key, bool fallback) { object o; return Fields.TryGetValue(key, out o) && o is bool ? (bool)o : fallback; }

        public long Id { get { object o; return Fields.TryGetValue("Id", out o) && !(o is string) ? Convert.ToInt64(o) : 0; } set { Fields["Id"] = value; } }
        public string Name { get { object o; return Fields.TryGetValue("Name", out o) ? o.ToString() : null; } set { Fields["Name"] = value; } }
        public bool IsShow { get { return Flag("IsShow", true); } }
        public bool IsMaster { get { return Flag("IsMaster", false); } }
        public bool IsUserDefinedPlaylist { get { return Flag("IsUserDefinedPlaylist", false); } }
        public bool IsSmartPlaylist { get { return Flag("IsSmartPlaylist", false); } }
        public bool IsPodcastPlaylist { get { return Flag("IsPodcastPlaylist", false); } }
        public bool IsAudiobookPlaylist { get { return Flag("IsAudiobookPlaylist", false); } }
        public bool IsiTunesUPlaylist { get { return Flag("IsiTunesUPlaylist", false); } }
        public bool IsVoiceMemoPlaylist { get { return Flag("IsVoiceMemoPlaylist", false); } }

        /// <summary>DBIds of the playlist's tracks, in order (record key Tracks).</summary>
        public List<long> TrackIds
        {
            get { object o; object[] a = Fields.TryGetValue("Tracks", out o) ? o as object[] : null; return a == null ? new List<long>() : a.Where(x => !(x is string)).Select(x => Convert.ToInt64(x)).ToList(); }
            set { Fields["Tracks"] = value.Cast<object>().ToArray(); }
        }

        public List<Track> Tracks { get; private set; }
    }
}

namespace VelraLix.DataAccess
{
    /// <summary>The device's tracks followed by its purchased tracks.</summary>
    public class TrackRepository
    {
        public List<Track> SourceTracks { get; private set; }

        public void InitDeviceMediaData(VelraLixClass.IPod ipod)
        {
            SourceTracks = ipod.Tracks.BindingList.ToList();
            if (ipod.Purchase != null) SourceTracks.AddRange(ipod.Purchase.PurchasesTracks);
        }
    }

    /// <summary>The device's playlists with their tracks.</summary>
    public class PlaylistRepository
    {
        public VelraLixClass.Databinding.DataBoundList<Playlist> PlaylistData { get; private set; }

        public static PlaylistRepository CreateInstence() { return new PlaylistRepository(); }

        public void InitPlaylistRepository(VelraLixClass.IPod ipod)
        {
            PlaylistData = new VelraLixClass.Databinding.DataBoundList<Playlist>();
            Dictionary<long, Track> byId = new Dictionary<long, Track>();
            foreach (Track t in ipod.Tracks.BindingList) byId[t.DBId] = t;
            foreach (Dictionary<object, object> r in VelraLixClass.DeviceStore.Load(ipod.FileSystem, VelraLixClass.IPod.PlaylistsFile))
            {
                Playlist p = new Playlist(r);
                foreach (long id in p.TrackIds)
                    if (byId.ContainsKey(id)) p.Tracks.Add(byId[id]);
                PlaylistData.Add(p);
            }
        }
    }
}
