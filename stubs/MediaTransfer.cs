// Stand-in for the maker's transfer library (VelraLixClass.Transfer.MediaTrans, VelraLix.Transfer.PrepareData,
// VelraLixClass.Transfer.ResultData): sorts local files for import (PrepareImport), copies them onto the device
// folder and records them in iTunes_Control/iTunes/Tracks.plist (AirSync AddTrack), or writes edited track
// records back (AirSync UpdateTrack). It reads no tags from the files: a new track's title is its file name and
// its length stays unknown. It runs on the caller's thread and never raises SyncCigErrorMsgEvent, which belongs
// to the product's online check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelraLixClass.CommonEnum;
using VelraLixClass.Parsers.iTunesDB;
using VelraLix.Transfer.PrepareData;

namespace VelraLixClass
{
    /// <summary>
    /// Progress events of a transfer. It lives in VelraLixClass because VelraLixClass.Transfer.MediaTrans.AbstractProgress
    /// is a namespace (stubs/AirSync.cs); every service that names this class imports VelraLixClass.
    /// </summary>
    public abstract class AbstractProgress
    {
        public delegate void SyncCigErrorMsgHandler(int errorCode);
        public delegate void TransferFileCountHandler(double transCount);
        public delegate void CurrentTransferTypeHandler(string typeName);
        public delegate void StartProgressHandler();
        public delegate void FileProgressMessageHandler(string messID, object[] parms);
        public delegate void FileErrorMessageHandler(string messID, object[] parms);
        public delegate void FileTotalProgressMessageHandler(string messID, object[] parms);
        public delegate void ProgressFileNameHandler(string fileName);
        public delegate void TrackCreateCompletedHandler(object track);
        public delegate void FileProgressCompleteHandle(string messID, object[] parms);

        public event SyncCigErrorMsgHandler SyncCigErrorMsgEvent;
        public event TransferFileCountHandler TransferFileCountEvent;
        public event CurrentTransferTypeHandler CurrentTransferTypeEvent;
        public event StartProgressHandler StartProgressEvent;
        public event FileProgressMessageHandler FileProgressMessageEvent;
        public event FileErrorMessageHandler FileErrorMessageEvent;
        public event FileTotalProgressMessageHandler FileTotalProgressMessageEvent;
        public event ProgressFileNameHandler ProgressFileNameEvent;
        public event TrackCreateCompletedHandler TrackCreateCompletedEvent;
        public event FileProgressCompleteHandle FileProgressCompleteEvent;

        /// <summary>Starts the transfer; each transfer class overrides it.</summary>
        public virtual void startProgress() { }

        protected void OnStart() { if (StartProgressEvent != null) StartProgressEvent(); }
        protected void OnCount(int n) { if (TransferFileCountEvent != null) TransferFileCountEvent(n); }
        protected void OnType(string t) { if (CurrentTransferTypeEvent != null) CurrentTransferTypeEvent(t); }
        protected void OnFileName(string f) { if (ProgressFileNameEvent != null) ProgressFileNameEvent(f); }
        protected void OnMessage(string m, params object[] p) { if (FileProgressMessageEvent != null) FileProgressMessageEvent(m, p); }
        protected void OnError(string m, params object[] p) { if (FileErrorMessageEvent != null) FileErrorMessageEvent(m, p); }
        protected void OnTotal(string m, params object[] p) { if (FileTotalProgressMessageEvent != null) FileTotalProgressMessageEvent(m, p); }
        protected void OnCreated(Track t) { if (TrackCreateCompletedEvent != null) TrackCreateCompletedEvent(t); }
        protected void OnComplete() { if (FileProgressCompleteEvent != null) FileProgressCompleteEvent("MSG_COM_Transfer_Completed", null); }
    }
}

namespace VelraLixClass.Transfer.MediaTrans
{
    public partial class AirSync : global::VelraLixClass.AbstractProgress
    {
        private readonly Nodes _node;
        private readonly List<NewTrack> _newTracks;
        private readonly long _playlistId;
        private readonly bool _writeDatabase;

        /// <summary>Tracks created by an AddTrack transfer.</summary>
        public List<Track> AddTracks { get; private set; }
        /// <summary>Tracks written back by an UpdateTrack transfer.</summary>
        public List<Track> UpdsteTracks { get; private set; }

        /// <summary>Writes the edited device tracks back (UpdateTrack); writeDatabase false leaves Tracks.plist alone.</summary>
        public AirSync(IPod device, List<Track> tracks, SyncCtrType type, string node, bool writeDatabase)
        {
            _ipod = device;
            _type = type;
            UpdsteTracks = tracks;
            AddTracks = new List<Track>();
            _writeDatabase = writeDatabase;
        }

        /// <summary>Copies the prepared files onto the device as tracks of the category (AddTrack), into the playlist when playlistId is not 0.</summary>
        public AirSync(IPod device, SyncCtrType type, Nodes node, List<NewTrack> newTracks, long playlistId)
        {
            _ipod = device;
            _type = type;
            _node = node;
            _newTracks = newTracks;
            _playlistId = playlistId;
            AddTracks = new List<Track>();
            UpdsteTracks = new List<Track>();
        }

        public bool PrepareData()
        {
            return _type == SyncCtrType.UpdateTrack || _type == SyncCtrType.AIRSYNC_UPDATEFILEINFO ? UpdsteTracks.Count > 0 : _newTracks != null;
        }

        /// <summary>Starts the transfer (startProgress: after the passcode check).</summary>
        public void StartTransfer()
        {
            startProgress();
        }

        partial void Transfer()
        {
            if ((_type == SyncCtrType.UpdateTrack || _type == SyncCtrType.AIRSYNC_UPDATEFILEINFO) && UpdsteTracks != null) Update();
            else if ((_type == SyncCtrType.AddTrack || _type == SyncCtrType.AIRSYNC_IMPORTFILE) && _newTracks != null) Add();
            else if (_type == SyncCtrType.ContrType_exchange) TransferPhotos();
            else if (_contacts) SyncContacts();
        }

        private void Update()
        {
            OnStart();
            OnCount(UpdsteTracks.Count);
            foreach (Track t in UpdsteTracks)
            {
                OnType(t.MediaType.ToString());
                OnFileName(t.Title);
                t.IsUpdate = false;
                t.DateLastModified = DateTimeOffset.UtcNow;
                if (!string.IsNullOrEmpty(t.ArtworkPath) && File.Exists(t.ArtworkPath))
                {
                    // The local picture becomes the device artwork and is not kept in the record.
                    SetArtwork(t, t.ArtworkPath);
                    t.Fields.Remove("ArtworkPath");
                }
                OnTotal("{0}", t.Title);
            }
            if (_writeDatabase) _ipod.SaveTracks();
            OnComplete();
        }

        private void Add()
        {
            OnStart();
            List<Playlist> playlists = MediaOperate.AbstractProcedure.LoadPlaylists(_ipod);
            Playlist playlist = playlists.Find(p => p.Id == _playlistId);
            if (_playlistId != 0 && playlist == null)
            {
                OnError("No playlist with the id {0}.", _playlistId);
                return;
            }
            OnCount(_newTracks.Count);
            long id = _ipod.NewId();
            List<Track> all = _ipod.Tracks.BindingList;
            foreach (NewTrack n in _newTracks)
            {
                string name = Path.GetFileName(n.FilePath);
                Track t = new Track();
                t.MediaType = n.MediaType;
                OnType(t.MediaType.ToString());
                OnFileName(name);
                if (!File.Exists(n.FilePath))
                {
                    Undo();
                    OnError("The file {0} can't be read.", name);
                    return;
                }
                string ext = Path.GetExtension(n.FilePath).ToLowerInvariant();
                t.DBId = id;
                t.PersistentID = id.ToString();
                t.Title = n.Title;
                t.FileType = ext.TrimStart('.').ToUpperInvariant();
                t.FilePath = IPod.IsBookRecord(t) ? "/Books/" + id.ToString("X") + ext
                    : t.MediaType == MediaType.Ringtone
                    ? "/iTunes_Control/Ringtones/" + id.ToString("X") + ext
                    : "/iTunes_Control/Music/F" + (id % 50).ToString("00") + "/" + id.ToString("X") + ext;
                t.SrcFilePath = n.FilePath;
                t.FileSize = new DataTypes.IPodTrackSize(new FileInfo(n.FilePath).Length);
                t.DateAdded = t.DateLastModified = DateTimeOffset.UtcNow;
                OnMessage("Copying {0}", name);
                if (!IPod.IsBookRecord(t)) _ipod.FileSystem.CopyFileToDevice(n.FilePath, t.FilePath);
                else if (!CopyBookToDevice(n.FilePath, t))
                {
                    Undo();
                    OnError(NotABookMessage, name);
                    return;
                }
                if (!string.IsNullOrEmpty(n.ArtworkPath) && File.Exists(n.ArtworkPath)) SetArtwork(t, n.ArtworkPath);
                if (t.MediaType == MediaType.Ringtone) RingtoneList.Add(_ipod, t);
                AddTracks.Add(t);
                if (playlist != null) playlist.TrackIds = playlist.TrackIds.Concat(new[] { id }).ToList();
                id++;
                OnCreated(t);
                OnTotal("{0}", name);
            }
            all.AddRange(AddTracks);
            _ipod.SaveTracks();
            if (playlist != null) MediaOperate.AbstractProcedure.SavePlaylists(_ipod, playlists);
            OnComplete();
        }

        /// <summary>Takes back the files of a failed import's earlier tracks, which are not yet in the track list.</summary>
        private void Undo()
        {
            foreach (Track t in AddTracks)
            {
                _ipod.FileSystem.DeleteItem(t.FilePath);
                if (!string.IsNullOrEmpty(t.DeviceArtworkPath)) _ipod.FileSystem.DeleteItem(t.DeviceArtworkPath);
                if (t.MediaType == MediaType.Ringtone) RingtoneList.Remove(_ipod, t);
            }
            AddTracks.Clear();
        }

        /// <summary>Copies a local picture to /iTunes_Control/Artwork/ and makes it the track's artwork.</summary>
        private void SetArtwork(Track t, string localPicture)
        {
            string devicePath = "/iTunes_Control/Artwork/" + t.DBId.ToString("X") + Path.GetExtension(localPicture);
            _ipod.FileSystem.CopyFileToDevice(localPicture, devicePath);
            t.DeviceArtworkPath = devicePath;
            t.Fields["ArtworkList"] = new object[]
            {
                new Dictionary<object, object> { { "FormatType", t.IsVideo ? "268500717" : "320389912" }, { "FilePath", devicePath } }
            };
        }
    }

    /// <summary>iTunes_Control/iTunes/Ringtones.plist: {Ringtones: {file name: {Name, GUID, PID}}}.</summary>
    internal static class RingtoneList
    {
        private const string File = "/iTunes_Control/iTunes/Ringtones.plist";

        private static Dictionary<object, object> Load(IPod device, out Dictionary<object, object> rings)
        {
            Dictionary<object, object> root = device.FileSystem.FileExists(File)
                ? IPhoneConnector.IPhoneConnectionListener.FromNS(Claunia.PropertyList.PropertyListParser.Parse(device.FileSystem.LocalPath(File))) as Dictionary<object, object>
                : null;
            if (root == null) root = new Dictionary<object, object>();
            rings = root.ContainsKey("Ringtones") ? root["Ringtones"] as Dictionary<object, object> : null;
            if (rings == null) root["Ringtones"] = rings = new Dictionary<object, object>();
            return root;
        }

        private static void Save(IPod device, Dictionary<object, object> root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(device.FileSystem.LocalPath(File)));
            System.IO.File.WriteAllBytes(device.FileSystem.LocalPath(File), IPhoneConnector.IPhoneConnectionListener.CreatePlistStringdata(root));
        }

        internal static void Add(IPod device, Track t)
        {
            Dictionary<object, object> rings;
            Dictionary<object, object> root = Load(device, out rings);
            rings[Path.GetFileName(t.FilePath)] = new Dictionary<object, object> { { "Name", t.Title }, { "GUID", Guid.NewGuid().ToString("N").ToUpperInvariant() }, { "PID", t.DBId } };
            Save(device, root);
        }

        internal static void Remove(IPod device, Track t)
        {
            Dictionary<object, object> rings;
            Dictionary<object, object> root = Load(device, out rings);
            if (rings.Remove(Path.GetFileName(t.FilePath))) Save(device, root);
        }
    }
}

namespace VelraLix.Transfer.PrepareData
{
    /// <summary>A local file queued for import.</summary>
    public class NewTrack
    {
        public string FilePath { get; set; }
        public string ArtworkPath { get; set; }
        public string Title { get { return Path.GetFileNameWithoutExtension(FilePath); } }
        public MediaType MediaType { get; set; }
    }

    /// <summary>
    /// Sorts the files of an import: those the device plays go to PrepareTracks, those that need converting to
    /// ConvertTracks, and missing or unknown ones to ResultDataManager's failed list.
    /// </summary>
    public partial class PrepareImport
    {
        private static readonly PrepareImport _instance = new PrepareImport();
        private static readonly string[] Audio = { ".mp3", ".m4a", ".aac", ".wav", ".aif", ".aiff", ".m4b", ".m4r" };
        private static readonly string[] Video = { ".mp4", ".m4v", ".mov" };
        private static readonly string[] ToConvert = { ".wma", ".flac", ".ogg", ".ape", ".avi", ".wmv", ".mkv", ".flv", ".mpg", ".mpeg", ".3gp" };

        private Nodes _node;

        public List<NewTrack> PrepareTracks = new List<NewTrack>();
        public List<NewTrack> ConvertTracks = new List<NewTrack>();
        public List<string> TransApps = new List<string>();
        public Dictionary<string, List<string>> PreparePlaylists = new Dictionary<string, List<string>>();
        public bool SupportAudio, SupportVideo, SupportAudioConvert, SupportVideoConvert, ConvertArtwork;

        public static PrepareImport getInstence() { return _instance; }

        public void InitPrepareData(VelraLixClass.IPod device, Nodes node)
        {
            OnDispose();
            FailedAtStart = VelraLixClass.Transfer.ResultData.ResultDataManager.getInstence().FailedCollection.Count;
            _node = node;
            bool video = node == Nodes.Category_Movies || node == Nodes.Category_MusicVideo || node == Nodes.Category_HomeVideo || node == Nodes.Category_TVShow;
            bool audio = node == Nodes.Category_Music || node == Nodes.Category_Ringtone || node == Nodes.Category_Audiobook || node == Nodes.Category_iBooks;
            SupportVideo = SupportVideoConvert = !audio;
            SupportAudio = SupportAudioConvert = !video;
        }

        public void PrepareImportTracks(string[] paths)
        {
            PrepareImportTracks(paths, new string[0]);
        }

        public void PrepareImportTracks(string[] paths, string[] artworkPaths)
        {
            for (int i = 0; i < paths.Length; i++) Sort(paths[i], i < artworkPaths.Length ? artworkPaths[i] : null);
        }

        public void PrepareImportPlaylist(Dictionary<string, List<string>> playlists)
        {
            foreach (KeyValuePair<string, List<string>> p in playlists)
            {
                PreparePlaylists[p.Key] = p.Value;
                foreach (string path in p.Value) Sort(path, null);
            }
        }

        public void OnDispose()
        {
            PrepareTracks.Clear();
            ConvertTracks.Clear();
            TransApps.Clear();
            PreparePlaylists.Clear();
        }

        /// <summary>Takes a file of a category sorted elsewhere (photos: stubs/AllMedia.cs).</summary>
        partial void SortPhoto(string path, ref bool taken);

        private void Sort(string path, string artwork)
        {
            bool taken = false;
            SortPhoto(path, ref taken);
            if (taken) return;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            bool isVideo = Video.Contains(ext) || (ToConvert.Contains(ext) && new[] { ".avi", ".wmv", ".mkv", ".flv", ".mpg", ".mpeg", ".3gp" }.Contains(ext));
            NewTrack t = new NewTrack { FilePath = path, ArtworkPath = artwork, MediaType = BookType(ext, TypeOf(isVideo)) };
            bool supported = isVideo ? SupportVideo : SupportAudio;
            if (!File.Exists(path) || !supported || !(Audio.Contains(ext) || Video.Contains(ext) || ToConvert.Contains(ext) || IsBookFile(ext)))
                VelraLixClass.Transfer.ResultData.ResultDataManager.getInstence().AddFailedToCollection(Path.GetFileName(path));
            else if (ToConvert.Contains(ext) || (_node == Nodes.Category_Ringtone && ext != ".m4r"))
                ConvertTracks.Add(t);
            else
                PrepareTracks.Add(t);
        }

        private MediaType TypeOf(bool isVideo)
        {
            switch (_node)
            {
                case Nodes.Category_Movies: return MediaType.Movie;
                case Nodes.Category_MusicVideo: return MediaType.MusicVideo;
                case Nodes.Category_HomeVideo: return MediaType.HomeVideo;
                case Nodes.Category_TVShow: return MediaType.TVShow;
                case Nodes.Category_PodCasts: return isVideo ? MediaType.VideoPodcast : MediaType.Podcast;
                case Nodes.Category_Audiobook: return MediaType.Audiobook;
                case Nodes.Category_iTunesU: return MediaType.iTunesU;
                case Nodes.Category_Ringtone: return MediaType.Ringtone;
                default: return isVideo ? MediaType.HomeVideo : MediaType.Audio;
            }
        }
    }
}

namespace VelraLixClass.Transfer.ResultData
{
    /// <summary>Names of the files an import could not take.</summary>
    public class ResultDataManager
    {
        private static readonly ResultDataManager _instance = new ResultDataManager();

        public readonly List<string> FailedCollection = new List<string>();

        public static ResultDataManager getInstence() { return _instance; }

        public void AddFailedToCollection(string fileName)
        {
            lock (FailedCollection) FailedCollection.Add(fileName);
            VelraLixTools.SysLog.LogMessager.WriteInfo("import failed: " + fileName);
        }
    }
}
