// Stand-in for the maker's sync engine as AllMediaService drives it (AirSync with SyncCigUTF8): one request's
// changes to a category are applied to the device folder in one go. Playlist edits (IPod.Playlists) and track
// removals/edits (IPod.Tracks) are made on the loaded lists and written to Playlists.plist/Tracks.plist when the
// sync runs; queued local files are copied onto the device and recorded as tracks (books to /Books/ as stubs/Books.cs keeps them); removed
// tracks lose their file, their record and their playlist entries. Photo syncs copy pictures into an album and take
// photos out of albums through the photo stand-ins (stubs/Photos.cs). Never raises SyncCigErrorMsgEvent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelraLix.Transfer.PrepareData;
using VelraLixClass.Parsers.iTunesDB;
using VelraLixClass.Parsers.Photo;

namespace VelraLixClass
{
    public partial class IPod
    {
        private PlaylistList _playlists;
        private long _lastId;

        /// <summary>The device's playlists; edits are kept until the next sync writes them (or the file changes).</summary>
        public PlaylistList Playlists
        {
            get
            {
                lock (this)
                {
                    if (_playlists == null || _playlists.Stamp != PlaylistsStamp()) _playlists = new PlaylistList(this, PlaylistsStamp());
                    return _playlists;
                }
            }
        }

        /// <summary>Writes the loaded playlists back and drops them.</summary>
        internal void SavePlaylists()
        {
            lock (this)
            {
                if (_playlists != null) DeviceStore.Save(FileSystem, PlaylistsFile, _playlists.Items.Select(p => p.Fields).ToList());
                _playlists = null;
            }
        }

        /// <summary>A new id, also above the ids handed out but not yet written.</summary>
        internal long NextId()
        {
            lock (this) { return _lastId = Math.Max(NewId(), _lastId + 1); }
        }

        private string PlaylistsStamp()
        {
            string f = FileSystem.LocalPath(PlaylistsFile);
            return File.Exists(f) ? File.GetLastWriteTimeUtc(f).Ticks + ":" + new FileInfo(f).Length : "-";
        }
    }

    /// <summary>The playlists of Playlists.plist as loaded.</summary>
    public class PlaylistList
    {
        private readonly IPod _device;
        internal readonly string Stamp;
        internal readonly List<Playlist> Items;

        internal PlaylistList(IPod device, string stamp)
        {
            _device = device;
            Stamp = stamp;
            Items = DeviceStore.Load(device.FileSystem, IPod.PlaylistsFile).Select(d => new Playlist(d)).ToList();
        }

        public Playlist GetPlaylistById(long id) { return Items.Find(p => p.Id == id); }

        public void Remove(Playlist playlist, bool deleteTracks) { Items.Remove(playlist); }

        /// <summary>A new user playlist with the name.</summary>
        public Playlist Add(string name)
        {
            Playlist p = new Playlist(new Dictionary<object, object> { { "Name", name }, { "IsUserDefinedPlaylist", true }, { "Tracks", new object[0] } });
            p.Id = _device.NextId();
            Items.Add(p);
            return p;
        }
    }

    public partial class TrackList
    {
        public Track GetTrack(long dbId) { return BindingList.Find(t => t.DBId == dbId); }

        /// <summary>Takes the track out of the loaded list (written at the next sync).</summary>
        public void Remove(Track track) { BindingList.Remove(track); }
    }
}

namespace VelraLixClass.Parsers.iTunesDB
{
    public partial class Playlist
    {
        public void AddTrack(Track track)
        {
            if (!TrackIds.Contains(track.DBId)) TrackIds = TrackIds.Concat(new[] { track.DBId }).ToList();
        }

        public void RemoveTrack(Track track) { TrackIds = TrackIds.Where(id => id != track.DBId).ToList(); }
    }

    public partial class Track
    {
        /// <summary>Hash of an app package or book (record key PackageHash).</summary>
        public string PackageHash { get { return Text("PackageHash"); } set { Set("PackageHash", value); } }
        /// <summary>Local copy of the track's file, if one was made (record key LocalPath).</summary>
        public string LocalPath { get { return Text("LocalPath"); } set { Set("LocalPath", value); } }
    }
}

namespace VelraLix.Transfer.PrepareData
{
    public partial class PrepareImport
    {
        /// <summary>How many failed files ResultDataManager had when this import began.</summary>
        internal int FailedAtStart;

        private static readonly string[] BookFiles = { ".epub", ".pdf", ".ibooks" };

        /// <summary>Queues files with the media type the client gives each; books (.epub, .pdf) are taken as they are.</summary>
        public void PrepareImportTracks(string[] paths, string[] artworkPaths, List<MediaType> types)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                MediaType type = i < types.Count ? types[i] : MediaType.Audio;
                string art = i < artworkPaths.Length && !string.IsNullOrEmpty(artworkPaths[i]) ? artworkPaths[i] : null;
                if (type == MediaType.Books || type == MediaType.PDFBooks || BookFiles.Contains(Path.GetExtension(paths[i]).ToLowerInvariant()))
                {
                    if (File.Exists(paths[i]) && BookFiles.Contains(Path.GetExtension(paths[i]).ToLowerInvariant()))
                        PrepareTracks.Add(new NewTrack { FilePath = paths[i], ArtworkPath = art, MediaType = Path.GetExtension(paths[i]).ToLowerInvariant() == ".pdf" ? MediaType.PDFBooks : MediaType.Books });
                    else
                        VelraLixClass.Transfer.ResultData.ResultDataManager.getInstence().AddFailedToCollection(Path.GetFileName(paths[i]));
                    continue;
                }
                int before = PrepareTracks.Count;
                Sort(paths[i], art);
                if (PrepareTracks.Count > before) PrepareTracks[before].MediaType = type;
            }
        }
    }
}

namespace VelraLixClass.Parsers.Photo
{
    /// <summary>Local folders the client imports pictures from (kept for the request only).</summary>
    public class PhotoImageSyncPathHelper
    {
        private static readonly PhotoImageSyncPathHelper _instance = new PhotoImageSyncPathHelper();
        public static PhotoImageSyncPathHelper getInstence() { return _instance; }
        public object[] Paths { get; set; }
    }

    /// <summary>The photo changes of the coming sync: the album pictures go to, and photos to take out of albums.</summary>
    public class PhotoOperateInfo
    {
        private static readonly PhotoOperateInfo _instance = new PhotoOperateInfo();
        public static PhotoOperateInfo getInstence() { return _instance; }

        public List<NewTrack> SyncPhotoList = new List<NewTrack>();
        public int AlbumKey { get; set; }
        public string AlbumName { get; set; }
        public bool IsCreateAlbums { get; set; }
        /// <summary>Album key to the keys of the photos to take out of it (-999999: out of the library).</summary>
        public readonly Dictionary<int, List<int>> RemovePhotos = new Dictionary<int, List<int>>();
        /// <summary>Local picture to the album (key, name) it goes to.</summary>
        internal readonly Dictionary<string, KeyValuePair<int, string>> Targets = new Dictionary<string, KeyValuePair<int, string>>();

        public void ReleaseData()
        {
            RemovePhotos.Clear();
            Targets.Clear();
        }

        public void AddRemovePhotos(List<int> keys, int albumKey)
        {
            int key = albumKey == -999999 ? -999 : albumKey;
            if (!RemovePhotos.ContainsKey(key)) RemovePhotos[key] = new List<int>();
            RemovePhotos[key].AddRange(keys.Where(k => !RemovePhotos[key].Contains(k)));
        }
    }
}

namespace VelraLix.Transfer.PrepareData
{
    public partial class PrepareImport
    {
        private static readonly string[] PhotoFiles = { ".jpg", ".jpeg", ".png", ".heic", ".gif", ".bmp", ".tif", ".tiff", ".mov", ".mp4", ".m4v" };

        /// <summary>For the photo category: queues a picture for the album PhotoOperateInfo names.</summary>
        partial void SortPhoto(string path, ref bool taken)
        {
            if (_node != VelraLixClass.CommonEnum.Nodes.Category_Photos) return;
            taken = true;
            PhotoOperateInfo info = PhotoOperateInfo.getInstence();
            if (File.Exists(path) && PhotoFiles.Contains(Path.GetExtension(path).ToLowerInvariant()))
                PrepareTracks.Add(new NewPhotoTrack { FilePath = path, AlbumKey = info.AlbumKey, AlbumName = info.AlbumName });
            else
                VelraLixClass.Transfer.ResultData.ResultDataManager.getInstence().AddFailedToCollection(Path.GetFileName(path));
        }
    }
}

namespace VelraLixClass.Transfer.MediaTrans
{
    public partial class AirSync
    {
        public delegate void ProgressValueHandler(long transVal, long totalsize);

        /// <summary>Bytes copied so far and bytes to copy in all.</summary>
        public event ProgressValueHandler ProgressValueEvent;

        private readonly List<Track> _delTracks;
        private readonly string _syncNode;
        /// <summary>The tracks the queued files become (made at once, so playlists can take them before the sync).</summary>
        private readonly List<Track> _planned = new List<Track>();

        /// <summary>A sync of a category (SyncCigUTF8): removes delTracks, copies newTracks onto the device, writes the edits.</summary>
        public AirSync(IPod device, List<Track> delTracks, List<NewTrack> newTracks, SyncCtrType type, string node)
        {
            _ipod = device;
            _type = type;
            _syncNode = node;
            _delTracks = delTracks ?? new List<Track>();
            _newTracks = newTracks ?? new List<NewTrack>();
            _items = _newTracks;
            UpdsteTracks = new List<Track>();
            AddTracks = new List<Track>();
            if (node == CommonEnum.Nodes.Category_Photos.ToString()) return;
            foreach (NewTrack n in _newTracks)
            {
                long id = device.NextId();
                string ext = Path.GetExtension(n.FilePath).ToLowerInvariant();
                Track t = new Track { DBId = id, Title = n.Title, MediaType = n.MediaType, SrcFilePath = n.FilePath, FileType = ext.TrimStart('.').ToUpperInvariant() };
                t.FilePath = n.MediaType == MediaType.Books || n.MediaType == MediaType.PDFBooks ? "/Books/" + id.ToString("X") + ext
                    : n.MediaType == MediaType.Ringtone ? "/iTunes_Control/Ringtones/" + id.ToString("X") + ext
                    : "/iTunes_Control/Music/F" + (id % 50).ToString("00") + "/" + id.ToString("X") + ext;
                if (n.MediaType == MediaType.Books || n.MediaType == MediaType.PDFBooks) t.PersistentID = id.ToString();
                if (!string.IsNullOrEmpty(n.ArtworkPath)) t.ArtworkPath = n.ArtworkPath;
                _planned.Add(t);
                AddTracks.Add(t);
            }
        }

        /// <summary>Runs the sync once the device lets it (a device locked with a passcode gets an error instead).</summary>
        public void NewstartProgress()
        {
            bool locked = new DeviceInfo(((IPhoneConnector.IPhone)_ipod.FileSystem.GetProvider()).RootPath).PasscodeLocked;
            if (locked)
            {
                AbstractProgress.InputPassCodeMessageHandler h = InputPassCodeMessageEvent;
                if (h != null) h(_ipod);
                OnError("The device is locked with a passcode.");
                return;
            }
            if (YesPwd != null) YesPwd();
            if (_syncNode == CommonEnum.Nodes.Category_Photos.ToString()) SyncPhotos();
            else SyncTracks();
        }

        private void SyncTracks()
        {
            OnStart();
            List<Track> updated = AddTracks.Where(t => !_planned.Contains(t)).ToList();
            OnCount(_delTracks.Count + _planned.Count + updated.Count);
            long total = _planned.Where(t => File.Exists(t.SrcFilePath)).Sum(t => new FileInfo(t.SrcFilePath).Length), done = 0;
            // Files the preparation turned down (missing, or of a kind the category does not take) count as failed.
            int failed = VelraLixClass.Transfer.ResultData.ResultDataManager.getInstence().FailedCollection.Count - PrepareImport.getInstence().FailedAtStart;
            int copied = 0;
            List<Track> missing = new List<Track>();
            foreach (Track t in _delTracks)
            {
                OnType(t.MediaType.ToString());
                OnFileName(t.Title);
                if (!string.IsNullOrEmpty(t.FilePath)) _ipod.FileSystem.DeleteItem(t.FilePath);
                if (t.MediaType == MediaType.Ringtone) RingtoneList.Remove(_ipod, t);
                _ipod.Tracks.Remove(_ipod.Tracks.GetTrack(t.DBId) ?? t);
                foreach (Playlist p in _ipod.Playlists.Items) p.RemoveTrack(t);
                OnTotal("{0}", t.Title);
            }
            foreach (Track t in updated)
            {
                OnType(t.MediaType.ToString());
                OnFileName(t.Title);
                t.IsUpdate = false;
                t.DateLastModified = DateTimeOffset.UtcNow;
                OnTotal("{0}", t.Title);
            }
            foreach (Track t in _planned)
            {
                string name = Path.GetFileName(t.SrcFilePath);
                OnType(t.MediaType.ToString());
                OnFileName(name);
                if (!File.Exists(t.SrcFilePath))
                {
                    failed++;
                    missing.Add(t);
                    OnError("MSG_COM_File_Not_Exist", name);
                    continue;
                }
                OnMessage("Copying {0}", name);
                if (!IPod.IsBookRecord(t)) _ipod.FileSystem.CopyFileToDevice(t.SrcFilePath, t.FilePath);
                else if (!CopyBookToDevice(t.SrcFilePath, t))
                {
                    // Not a book: the track is dropped like a missing file.
                    failed++;
                    OnError(NotABookMessage, name);
                    missing.Add(t);
                    continue;
                }
                t.FileSize = new DataTypes.IPodTrackSize(new FileInfo(t.SrcFilePath).Length);
                t.DateAdded = t.DateLastModified = DateTimeOffset.UtcNow;
                if (!string.IsNullOrEmpty(t.ArtworkPath) && File.Exists(t.ArtworkPath))
                {
                    SetArtwork(t, t.ArtworkPath);
                    t.Fields.Remove("ArtworkPath");
                }
                if (t.MediaType == MediaType.Ringtone) RingtoneList.Add(_ipod, t);
                _ipod.Tracks.BindingList.Add(t);
                done += t.FileSize.ByteCount;
                copied++;
                ProgressValueHandler pv = ProgressValueEvent;
                if (pv != null) pv(done, total);
                OnCreated(t);
                OnTotal("{0}", name);
            }
            // Tracks that did not reach the device leave the playlists they were put in.
            foreach (Track t in missing)
            {
                foreach (Playlist p in _ipod.Playlists.Items) p.RemoveTrack(t);
                AddTracks.Remove(t);
            }
            _ipod.SavePlaylists();
            _ipod.SaveTracks();
            if (failed > 0) OnError("MSG_COM_Transfer_Result", copied, failed);
            OnComplete();
        }

        private void SyncPhotos()
        {
            PhotoOperateInfo info = PhotoOperateInfo.getInstence();
            if (info.RemovePhotos.Count > 0)
            {
                MediaOperate.DeletePhotos delete = new MediaOperate.DeletePhotos(_ipod, null, new Dictionary<int, List<int>>(info.RemovePhotos));
                string error = null;
                object[] parms = null;
                delete.ProcedureErrorEvent += (m, p) => { error = m; parms = p; };
                delete.StartProcedure();
                info.ReleaseData();
                if (error != null)
                {
                    OnError(error, parms ?? new object[0]);
                    return;
                }
            }
            TransferPhotos();
        }
    }
}
