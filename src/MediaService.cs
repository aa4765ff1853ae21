/*
 * Turns each request dictionary from the front end into work on the connected device, and replies
 * with dictionaries tagged Command, Udid and state. ReadMessage locks the instance, reads the
 * Command string and runs one branch. Read branches flatten Track, Playlist or recording objects
 * into nested dictionaries, and export branches copy device files to a local folder. Edit branches
 * build a PlaylistOperate, DeleteTrack or AirSync object, subscribe anonymous handlers that
 * forward its progress, then block on a ManualResetEvent until a completion or error handler sets
 * it. GetTracks needs Verify to refill _sourceTracks first, and GetRingtone needs
 * CopyRingtonePlistToTempFolder to set the two plist paths first; AddTracks, ConvertMediaFiles
 * and the UpdteTracks counters all read the object returned by PrepareImport.getInstence.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading;

using VelraLix.DataAccess;
using VelraLix.Transfer.PrepareData;
using VelraLixClass;
using VelraLixClass.CommonEnum;
using VelraLixClass.Databinding;
using VelraLixClass.IPodDevice;
using VelraLixClass.Parsers.iTunesDB;
using VelraLixClass.Parsers.Recordings;
using VelraLixClass.Transfer.MediaOperate;
using VelraLixClass.Transfer.MediaTrans;
using VelraLixClass.Transfer.ResultData;
using VelraLixEncryptor;
using VelraLixTools.SysLog;
using VelraLixTools.Tool;

namespace MacIosService
{
    /// <summary>
    /// Handles one device's media requests. The device field and Receive, SendData, SendErr,
    /// HasCommand and Close are not declared here, so they come from ServiceBase; every reply goes
    /// out through SendData.
    /// </summary>
    public class MediaService : ServiceBase
    {
        /// <summary>
        /// Track snapshot that GetTracks serialises. InitDeviceMediaData rebuilds it as the
        /// device's track list followed by its purchased tracks, and Verify calls that right before
        /// each GetTracks listing.
        /// </summary>
        private List<Track> _sourceTracks = new List<Track>();
        /// <summary>
        /// Starts true. The background copy worker in SaveFiles sets it to false when it finds
        /// _thread cleared and stops before copying every file.
        /// </summary>
        private bool isSaveFile = true;

        /// <summary>
        /// Created on the first ConvertRingtoneDictionaryToTrack call and kept afterwards.
        /// InitDeviceMediaData runs on it only at creation, and later ringtone requests reuse the
        /// same repository.
        /// </summary>
        private TrackRepository trackRepository;
        /// <summary>
        /// Map from message ids to display text. GetMessageText fills it on its first call.
        /// </summary>
        private Dictionary<string, string> msglist;

        /// <summary>
        /// Static lock object guarding _thread. Because it is static, it is shared by every
        /// MediaService instance in the process, not only this one.
        /// </summary>
        public static object threadLock = new object();
        /// <summary>
        /// The one background artwork-copy thread started by SaveFiles, or null. GetPlaylist nulls
        /// it under lock threadLock, and the worker checks it between files to decide whether to keep going.
        /// </summary>
        public static Thread _thread;

        //ringtone plist file path
        private string ringtonePlistPcPath = string.Empty;
        /// <summary>
        /// Local copies of the device's ringtone plist and purchased ringtone plist.
        /// CopyRingtonePlistToTempFolder points both into the per-device RingtoneTemp folder, and
        /// GetRingtone then reads them back.
        /// </summary>
        private string purchasedRingtonePlistPcPath = string.Empty;

        /// <summary>
        /// Does nothing beyond the base constructor; device-dependent setup happens per request.
        /// </summary>
        public MediaService() : base()
        {       
            
        }

        /// <summary>
        /// Returns true only when that database file exists on the device's file system; it does
        /// not read the file or change any state.
        /// </summary>
        private bool VerifyMediaDBIsExist(IPod ipod)
        {
            bool result = false;

            if (ipod.FileSystem.FileExists("/iTunes_Control/iTunes/iTunesCDB"))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Refreshes the device's music data, then rebuilds _sourceTracks. A SystemException from
        /// RefreshMusic is swallowed, so the snapshot is still rebuilt from whatever track data the
        /// device object holds at that point.
        /// </summary>
        private void Verify()
        {          
            try
            {             
                device.RefreshMusic();
            }
            catch (SystemException)
            {
               
            }

            InitDeviceMediaData(device);                                
        }

        /// <summary>
        /// Replaces _sourceTracks with a new list built from ipod.Tracks, then appends the
        /// purchased tracks. Any exception is swallowed, so a failure part-way leaves the list as
        /// far as it got and the caller sees no error. It returns early, leaving the old snapshot
        /// untouched, when the device field is null.
        /// </summary>
        public void InitDeviceMediaData(IPod ipod)
        {
            try
            {
                if (device == null)
                {
                    LogMessager.WriteInfo("device ipod object is null.");

                    return;
                }

                if (ipod.Tracks != null)
                {
                    // ToList builds a new list, so the AddRange below appends purchases to the
                    // snapshot and not to the device's binding list.
                    _sourceTracks = ipod.Tracks.BindingList.ToList();
                }

                if (ipod.Purchase != null)
                {
                    List<Track> purchasesTracks = device.Purchase.PurchasesTracks;

                    if (purchasesTracks != null && purchasesTracks.Count > 0)
                    {
                        // Purchased tracks go after the main tracks, so GetTracks sends them last.
                        // They are added only when the list is non-null and non-empty.
                        _sourceTracks.AddRange(purchasesTracks);
                    }
                }
            }
            catch { }
        }

        #region Public Method

        /// <summary>
        /// Serves one request per call. lock(this) keeps a second call on the same instance waiting
        /// until this one finishes, including the long ManualResetEvent waits in the edit branches.
        /// A SystemException from any branch is logged, reported through SendErr, and followed by
        /// Close.
        /// </summary>
        public override void ReadMessage()
        {
            lock (this)
            {
                try
                {
                    // The request must be a Dictionary<object, object> that HasCommand accepts.
                    // Anything else returns with no reply and no Close.
                    Dictionary<object, object> dict = this.Receive() as Dictionary<object, object>;

                    if (dict == null || !HasCommand(dict))
                    {                        
                        return;
                    }

                    // Branches compare this string exactly and case-sensitively. A command that
                    // matches no branch falls through the chain and gets no reply.
                    string command = dict["Command"].ToString();

                    if (command == "GetTracks")
                    {
                        // Refreshes the device and rebuilds _sourceTracks before listing, so the
                        // reply reflects the current device contents.
                        Verify();

                        // The key must be present. A missing key throws KeyNotFoundException,
                        // which the outer catch turns into a SendErr reply.
                        string  ArtworkPath = dict["ArtworkPath"].ToString();

                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "GetTracks");
                        // The device's SerialNumberForHashing goes under Udid, as in the other
                        // replies built in this class.
                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                        List<object> trackList = new List<object>();
                        // The list is stored in the reply before it is filled. It is the same
                        // reference, so tracks added in the loop below are in the dictionary
                        // SendData sends.
                        resultList["Trackslist"] = trackList;

                        for (int i = 0; i < _sourceTracks.Count; i++)
                        {
                            // Voice memos are left out here; the GetVoiceMemos command lists them
                            // from the recording database instead.
                            if (_sourceTracks[i].MediaType != VelraLixClass.Parsers.iTunesDB.MediaType.VoiceMemo)
                            {
                                Dictionary<object, object> objValue = new Dictionary<object, object>();

                                // FileIsExist is true when the track's NewByteCount is greater
                                // than zero. For example, 0 bytes gives false and 4096 gives true.
                                objValue.Add("FileIsExist", _sourceTracks[i]._NewfileSize.NewByteCount > 0);

                                if (!string.IsNullOrEmpty(_sourceTracks[i].FilePath))
                                {
                                    objValue.Add("FilePath", _sourceTracks[i].FilePath);
                                }

                                if (_sourceTracks[i]._NewfileSize != null)
                                {
                                    // The size goes as a nested dictionary of four values built by
                                    // ToIPodTrackSize, not as a single number.
                                    objValue.Add("IPodTrackSize", ToIPodTrackSize(_sourceTracks[i]._NewfileSize));
                                }

                                // Hidden tracks are still sent here, with IsShow false.
                                // GetPlaylist, by contrast, drops tracks whose IsShow is false.
                                objValue.Add("IsShow", _sourceTracks[i].IsShow);
                                objValue.Add("PlayCount", _sourceTracks[i].PlayCount.ToString());

                                if (!string.IsNullOrEmpty(_sourceTracks[i].Album))
                                {
                                    objValue.Add("Album", _sourceTracks[i].Album);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].AlbumArtist))
                                {
                                    objValue.Add("AlbumArtist", _sourceTracks[i].AlbumArtist);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].Artist))
                                {
                                    objValue.Add("Artist", _sourceTracks[i].Artist);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].ArtworkPath))
                                {
                                    objValue.Add("ArtworkPath", _sourceTracks[i].ArtworkPath);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].Comment))
                                {
                                    objValue.Add("Comment", _sourceTracks[i].Comment);
                                }

                                objValue.Add("AudioChannels", _sourceTracks[i].AudioChannels);
                                objValue.Add("Bitrate", _sourceTracks[i].Bitrate);
                                objValue.Add("BookmarkTime", _sourceTracks[i].BookmarkTime);
                                objValue.Add("BookSize", _sourceTracks[i].BookSize);

                                if (!string.IsNullOrEmpty(_sourceTracks[i].Composer))
                                {
                                    objValue.Add("Composer", _sourceTracks[i].Composer);
                                }

                                // The three dates go as DateTime values taken from each track
                                // date's DateTime property.
                                objValue.Add("DateAdded", _sourceTracks[i].DateAdded.DateTime);
                                objValue.Add("DateLastModified", _sourceTracks[i].DateLastModified.DateTime);
                                objValue.Add("DateLastPlayed", _sourceTracks[i].DateLastPlayed.DateTime);

                                // DBId falls back to sqlID when DBId is 0 and the track has a
                                // non-empty FilePath. For example, DBId 0, FilePath "/a.mp3" and
                                // sqlID 42 sends DBId 42; DBId 0 with no path sends no DBId key at
                                // all.
                                if (_sourceTracks[i].DBId != 0)
                                {
                                    objValue.Add("DBId", _sourceTracks[i].DBId);
                                }
                                else
                                {
                                    if (_sourceTracks[i].FilePath != null && _sourceTracks[i].FilePath.Length > 0)
                                    {
                                        objValue.Add("DBId", _sourceTracks[i].sqlID);
                                    }
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].DescriptionText))
                                {
                                    objValue.Add("DescriptionText", _sourceTracks[i].DescriptionText);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].DeviceArtworkPath))
                                {
                                    objValue.Add("DeviceArtworkPath", _sourceTracks[i].DeviceArtworkPath);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].FileType))
                                {
                                    objValue.Add("FileType", _sourceTracks[i].FileType);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].Genre))
                                {
                                    objValue.Add("Genre", _sourceTracks[i].Genre);
                                }

                                if (!string.IsNullOrEmpty(_sourceTracks[i].GUID))
                                {
                                    objValue.Add("GUID", _sourceTracks[i].GUID);
                                }

                                objValue.Add("IsDirty", _sourceTracks[i].IsDirty);
                                objValue.Add("MediaTypeName", _sourceTracks[i].MediaType.ToString());
                                objValue.Add("SampleRate", _sourceTracks[i].SampleRate.ToString());
                                                                                            
                                // The playlist ids go as one comma-joined string. For example, ids
                                // 5 and 9 give "5,9", and no ids give "".
                                objValue.Add("PlaylistPids", GetPlaylistId(_sourceTracks[i].PlaylistPids));

                                if (!string.IsNullOrEmpty(_sourceTracks[i].Title))
                                {
                                    objValue.Add("Title", _sourceTracks[i].Title);
                                }

                                // Length is sent as its string form, and only when the track has a
                                // length object.
                                if (_sourceTracks[i].Length != null)
                                {
                                    objValue.Add("Length", _sourceTracks[i].Length.ToString());
                                }

                                objValue.Add("TotalDiscCount", _sourceTracks[i].TotalDiscCount.ToString());
                                objValue.Add("TrackNumber", _sourceTracks[i].TrackNumber);
                                objValue.Add("Year", _sourceTracks[i].Year);

                                trackList.Add(objValue);
                            }
                        }

                        // Close runs only when SendData reports success; otherwise the service
                        // stays open after the reply attempt.
                        if (SendData(resultList)) Close();
                    }

                    else if (command == "GetTracksArtwork")
                    {
                        // Copies artwork for the requested DBIds into a local folder, and replies
                        // with a map from each id to the copied file name.
                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "GetTracksArtwork");
                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                        Dictionary<object, object> artworkDic = new Dictionary<object, object>();
                        resultList["ArtworkList"] = artworkDic;

                        // dbid must arrive as an object array. Each element is converted with
                        // ToString and parsed as long; a non-numeric entry throws FormatException,
                        // which the outer catch reports.
                        object[] dbids = dict["dbid"] as object[];
                        long[] ids = new long[dbids.Length];

                        for (int k = 0; k < dbids.Length; k++)
                        {
                            ids[k] = long.Parse(dbids[k].ToString());
                        }

                        string ArtworkPath = dict["ArtworkPath"].ToString();

                        // Each id scans the device track list from the start and stops at its
                        // first track with a matching DBId, so the cost is ids times tracks.
                        for (int j = 0; j < ids.Length; j++)
                        {
                            for (int p = 0; p < device.Tracks.Count; p++)
                            {
                                Track track = device.Tracks[p];

                                if (track.DBId == ids[j])
                                {
                                    // Tracks with no artwork entries are skipped and leave no key
                                    // in ArtworkList.
                                    if (track.ArtworkList.Count > 0)
                                    {
                                        try
                                        {
                                            string formatVal = string.Empty;

                                            // Picks the preferred FormatType string for audio or
                                            // for video tracks. An entry with that format is used
                                            // first when it exists.
                                            if (!track.IsVideo)
                                            {
                                                formatVal = "320389912";
                                            }
                                            else
                                            {
                                                formatVal = "268500717";
                                            }

                                            var value = track.ArtworkList.Find(f => f.FormatType == formatVal);

                                            // Fallback order: the first artwork entry, unless its
                                            // path is empty or missing on the device. In that case
                                            // the first entry whose file exists is used, and if
                                            // none exists the first entry stays chosen.
                                            if (value == null)
                                            {
                                                value = track.ArtworkList[0];

                                                if (string.IsNullOrEmpty(value.FilePath)
                                                || !device.FileSystem.FileExists(value.FilePath))
                                                {
                                                    foreach (var item in track.ArtworkList)
                                                    {
                                                        if (!string.IsNullOrEmpty(item.FilePath)
                                                            && device.FileSystem.FileExists(item.FilePath))
                                                        {
                                                            value = item;

                                                            break;     
                                                        }                                                                                                               
                                                    }
                                                }
                                            }

                                            // The local name is the device file's own name placed
                                            // in ArtworkPath. An existing local file with that
                                            // name is deleted first so the copy writes a fresh
                                            // file.
                                            string artName = Path.GetFileName(value.FilePath);
                                            string destArtPath = Path.Combine(ArtworkPath, artName);

                                            if (File.Exists(destArtPath))
                                            {
                                                File.Delete(destArtPath);
                                            }

                                            device.FileSystem.CopyFileFromDevice(value.FilePath, destArtPath);

                                            // The id maps to the file name only after the copy
                                            // returns. Any exception in this block jumps to the
                                            // empty catch, so a failed track simply has no key.
                                            // For example, id 123 copied as a.jpg adds "123" →
                                            // "a.jpg".
                                            artworkDic.Add(ids[j].ToString(), artName);                                            
                                        }
                                        catch { }
                                    }

                                    // Stops scanning after the first track with this DBId, whether
                                    // or not its artwork was copied.
                                    break;
                                }
                            }
                        }

                        // The state is ok even when some or all copies failed; the only sign of a
                        // failure is an id missing from ArtworkList.
                        resultList.Add("state", "ok");

                        if (SendData(resultList)) Close();
                    }

                    else if (command == "GetPlaylist")
                    {                                            
                        // The key must be present, or KeyNotFoundException reaches the outer
                        // catch.
                        string ArtworkPath = dict["ArtworkPath"].ToString();

                        // The repository is initialised from the device on every GetPlaylist
                        // request, so the playlist data reflects the device at request time.
                        PlaylistRepository playlistRepository = PlaylistRepository.CreateInstence();
                        playlistRepository.InitPlaylistRepository(device);
                         
                        DataBoundList<Playlist> playlists = playlistRepository.PlaylistData;

                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "GetPlaylist");
                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                        List<object> playlistList = new List<object>();
                        List<string> pidList = new List<string>();

                        resultList["Playlist"] = playlistList;

                        // Each playlist becomes a dictionary holding its type flags, Id, an
                        // optional Name and its own Trackslist.
                        for (int i = 0; i < playlists.Count; i++)
                        {
                            Dictionary<object, object> objValue = new Dictionary<object, object>();

                            if (!string.IsNullOrEmpty(playlists[i].Name))
                            {                             
                                objValue.Add("Name", playlists[i].Name);
                            }

                            objValue.Add("IsShow", playlists[i].IsShow);
                            objValue.Add("IsUserDefinedPlaylist", playlists[i].IsUserDefinedPlaylist);
                            objValue.Add("IsAudiobookPlaylist", playlists[i].IsAudiobookPlaylist);
                            objValue.Add("IsiTunesUPlaylist", playlists[i].IsiTunesUPlaylist);
                            objValue.Add("IsPodcastPlaylist", playlists[i].IsPodcastPlaylist);
                            objValue.Add("IsSmartPlaylist", playlists[i].IsSmartPlaylist);
                            objValue.Add("IsVoiceMemoPlaylist", playlists[i].IsVoiceMemoPlaylist);
                            objValue.Add("IsMaster", playlists[i].IsMaster);                                                    
                            
                            objValue.Add("Id", playlists[i].Id);

                            List<object> trackList = new List<object>();
                            objValue["Trackslist"] = trackList;

                            foreach (Track track in playlists[i].Tracks)
                            {
                                // Inside playlists, voice memos and tracks whose IsShow is false
                                // are both skipped.
                                if (track.MediaType != MediaType.VoiceMemo)
                                {
                                    if (track.IsShow)
                                    {
                                        Dictionary<object, object> valList = new Dictionary<object, object>();

                                        // Same FileIsExist rule as GetTracks: true when
                                        // NewByteCount is greater than zero.
                                        valList.Add("FileIsExist", track._NewfileSize.NewByteCount > 0);

                                        if (!string.IsNullOrEmpty(track.FilePath))
                                        {
                                            valList.Add("FilePath", track.FilePath);
                                        }

                                        if (track._NewfileSize != null)
                                        {
                                            valList.Add("IPodTrackSize", ToIPodTrackSize(track._NewfileSize));
                                        }

                                        if (!string.IsNullOrEmpty(track.Album))
                                        {
                                            valList.Add("Album", track.Album);
                                        }

                                        if (!string.IsNullOrEmpty(track.AlbumArtist))
                                        {
                                            valList.Add("AlbumArtist", track.AlbumArtist);
                                        }

                                        if (!string.IsNullOrEmpty(track.Artist))
                                        {
                                            valList.Add("Artist", track.Artist);
                                        }

                                        valList.Add("PlayCount", track.PlayCount.ToString());

                                        if (!string.IsNullOrEmpty(track.ArtworkPath))
                                        {
                                            valList.Add("ArtworkPath", track.ArtworkPath);
                                        }

                                        if (!string.IsNullOrEmpty(track.Comment))
                                        {
                                            valList.Add("Comment", track.Comment);
                                        }

                                        valList.Add("AudioChannels", track.AudioChannels);
                                        valList.Add("IsShow", track.IsShow);
                                        valList.Add("Bitrate", track.Bitrate);
                                        valList.Add("BookmarkTime", track.BookmarkTime);
                                        valList.Add("BookSize", track.BookSize);

                                        if (!string.IsNullOrEmpty(track.Composer))
                                        {
                                            valList.Add("Composer", track.Composer);
                                        }

                                        valList.Add("DateAdded", track.DateAdded.DateTime);
                                        valList.Add("DateLastModified", track.DateLastModified.DateTime);
                                        valList.Add("DateLastPlayed", track.DateLastPlayed.DateTime);
                                        // DBId is sent as it is here, with no sqlID fallback as in
                                        // GetTracks.
                                        valList.Add("DBId", track.DBId);

                                        if (!string.IsNullOrEmpty(track.DescriptionText))
                                        {
                                            valList.Add("DescriptionText", track.DescriptionText);
                                        }

                                        if (!string.IsNullOrEmpty(track.DeviceArtworkPath))
                                        {
                                            valList.Add("DeviceArtworkPath", track.DeviceArtworkPath);
                                        }

                                        if (!string.IsNullOrEmpty(track.FileType))
                                        {
                                            valList.Add("FileType", track.FileType);
                                        }

                                        if (!string.IsNullOrEmpty(track.Genre))
                                        {
                                            valList.Add("Genre", track.Genre);
                                        }

                                        if (!string.IsNullOrEmpty(track.GUID))
                                        {
                                            valList.Add("GUID", track.GUID);
                                        }

                                        valList.Add("IsDirty", track.IsDirty);
                                        valList.Add("MediaTypeName", track.MediaType.ToString());
                                        valList.Add("SampleRate", track.SampleRate.ToString());

                                        valList.Add("PlaylistPids", GetPlaylistId(track.PlaylistPids));

                                        if (!string.IsNullOrEmpty(track.Title))
                                        {
                                            valList.Add("Title", track.Title);
                                        }

                                        if (track.Length != null)
                                        {
                                            valList.Add("Length", track.Length.ToString());
                                        }

                                        valList.Add("TotalDiscCount", track.TotalDiscCount.ToString());
                                        valList.Add("TrackNumber", track.TrackNumber);
                                        valList.Add("Year", track.Year);

                                        // When the track has artwork, only the file name of its
                                        // first artwork entry is sent under ArtworkPath, without
                                        // the device folder.
                                        if (track.ArtworkList.Count > 0)
                                        {
                                            string artName = Path.GetFileName(track.ArtworkList[0].FilePath);
                                            valList["ArtworkPath"] = artName;
                                        }

                                        trackList.Add(valList);
                                    }
                                }
                            }

                            playlistList.Add(objValue);
                        }                

                        // Clears _thread under the shared lock. A running SaveFiles worker sees
                        // null before its next file and stops, and a later SaveFiles call may start
                        // a new worker.
                        lock (threadLock)
                        {
                            _thread = null;
                        }

                        if (SendData(resultList)) Close();
                    }

                    else if (command == "AddPlaylist")
                    {
                        // Pauses 300 ms before starting. Each playlist and track edit command in
                        // this method does the same.
                        Thread.Sleep(300);

                        // Starts unset. One of the handlers below sets it, and the WaitOne further
                        // down has no timeout, so the request only moves on once an error or
                        // completion handler runs.
                        ManualResetEvent _Event = new ManualResetEvent(false);

                        string name = dict["addName"].ToString();

                        // Built with the device and the requested name taken from addName.
                        PlaylistOperate procedure = new PlaylistOperate(device, name);

                        // Does nothing; this command sends no reply for the product limit event.
                        AbstractProcedure.ProductLimitShowHandle ProductLimitshow = delegate(IPod pod, string shareDialogName){};

                        // Forwards each progress message as state ProcedureMessage. It does not
                        // set the event, so the wait continues.
                        AbstractProcedure.ProcedureMessageHandler ProcedureMessage = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "ProcedureMessage");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        // Declared as null first because the completion handler removes itself
                        // from the event. A C# anonymous method can only refer to a local variable
                        // that is already declared and assigned.
                        AbstractProcedure.ProcedureCompeleteHandler ProcedureCompelete = null;

                        // Error path: sends state off with the message text, then releases the
                        // wait. The handlers stay subscribed on this path.
                        AbstractProcedure.ProcedureErrorHandler ProcedureError = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProductLimitShowEvent += ProductLimitshow;
                        procedure.ProcedureMessageEvent += ProcedureMessage;
                        procedure.ProcedureErrorEvent += ProcedureError;

                        // Completion path: removes all four handlers from the procedure, sends
                        // state ok with the message text, then releases the wait.
                        ProcedureCompelete = delegate(string messID, object[] parms)
                        {
                            procedure.ProductLimitShowEvent -= ProductLimitshow;
                            procedure.ProcedureMessageEvent -= ProcedureMessage;
                            procedure.ProcedureErrorEvent -= ProcedureError;

                            procedure.ProcedureCompeleteEvent -= ProcedureCompelete;

                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ok");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProcedureCompeleteEvent += ProcedureCompelete;
                        
                        // If StartProcedure raises completion or error before returning, the event
                        // is already set and the WaitOne below returns at once.
                        procedure.StartProcedure();

                        _Event.WaitOne();

                        // Closes after either outcome, ok or off.
                        Close();
                    }

                    else if (command == "DelPlaylist")
                    {
                        // Same flow as AddPlaylist, but it removes a list of playlists and replies
                        // with Command DelPlaylist.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        List<long> idList = new List<long>();

                        // PlayIdlist is a comma-separated list of ids. For example, "12,34" gives
                        // 12 and 34; an empty part such as in "12," throws FormatException, which
                        // the outer catch reports.
                        string[] ids = dict["PlayIdlist"].ToString().Split(',');

                        foreach (string id in ids)
                        {
                            idList.Add(long.Parse(id));
                        }

                        // Built with the device, the parsed ids and false.
                        PlaylistOperate procedure = new PlaylistOperate(device, idList, false);

                        AbstractProcedure.ProductLimitShowHandle ProductLimitshow = delegate(IPod pod, string shareDialogName){};

                        AbstractProcedure.ProcedureMessageHandler ProcedureMessage = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "DelPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "ProcedureMessage");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        AbstractProcedure.ProcedureCompeleteHandler ProcedureCompelete = null;

                        AbstractProcedure.ProcedureErrorHandler ProcedureError = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "DelPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProductLimitShowEvent += ProductLimitshow;
                        procedure.ProcedureMessageEvent += ProcedureMessage;
                        procedure.ProcedureErrorEvent += ProcedureError;

                        ProcedureCompelete = delegate(string messID, object[] parms)
                        {
                            procedure.ProductLimitShowEvent -= ProductLimitshow;
                            procedure.ProcedureMessageEvent -= ProcedureMessage;
                            procedure.ProcedureErrorEvent -= ProcedureError;

                            procedure.ProcedureCompeleteEvent -= ProcedureCompelete;

                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "DelPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ok");
                            resultList.Add("msg", message);
                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProcedureCompeleteEvent += ProcedureCompelete;
                        
                        procedure.StartProcedure();

                        _Event.WaitOne();

                        Close();
                    }

                    else if (command == "RemoveTrackToPlaylist")
                    {
                        // Removes tracks from one playlist, using the same pause, event and
                        // handler pattern as the playlist commands.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        // Each id in dbidlist is parsed again for every device track it is
                        // compared with. Every track with a matching DBId is collected, so an id
                        // repeated in the list adds the same track twice.
                        string[] dbids = dict["dbidlist"].ToString().Split(',');

                        List<Track> list = new List<Track>();

                        for (int i = 0; i < dbids.Length; i++)
                        {
                            for (int j = 0; j < device.Tracks.Count; j++)
                            {
                                if (long.Parse(dbids[i]) == device.Tracks[j].DBId)
                                {
                                    list.Add(device.Tracks[j]);
                                }
                            }
                        }

                        // When no id matched a device track, the reply is state off with no msg
                        // key, and the branch returns before any procedure starts.
                        if (list.Count <= 0)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "RemoveTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");

                            SendData(resultList);

                            return;
                        }

                        // Here PlayIdlist holds a single playlist id, not a list. "12" parses to
                        // 12, while "12,34" throws FormatException.
                        long playid = long.Parse(dict["PlayIdlist"].ToString());

                        // OperateEnum.RemoveTracks selects removal for this constructor overload.
                        PlaylistOperate procedure = new PlaylistOperate(device, list, playid, OperateEnum.RemoveTracks);

                        AbstractProcedure.ProductLimitShowHandle ProductLimitshow = delegate(IPod pod, string shareDialogName){};

                        AbstractProcedure.ProcedureMessageHandler ProcedureMessage = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "RemoveTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "ProcedureMessage");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        AbstractProcedure.ProcedureCompeleteHandler ProcedureCompelete = null;

                        AbstractProcedure.ProcedureErrorHandler ProcedureError = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "RemoveTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };


                        procedure.ProductLimitShowEvent += ProductLimitshow;
                        procedure.ProcedureMessageEvent += ProcedureMessage;
                        procedure.ProcedureErrorEvent += ProcedureError;

                        ProcedureCompelete = delegate(string messID, object[] parms)
                        {
                            procedure.ProductLimitShowEvent -= ProductLimitshow;
                            procedure.ProcedureMessageEvent -= ProcedureMessage;
                            procedure.ProcedureErrorEvent -= ProcedureError;

                            procedure.ProcedureCompeleteEvent -= ProcedureCompelete;

                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "RemoveTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ok");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProcedureCompeleteEvent += ProcedureCompelete;
                        
                        procedure.StartProcedure();

                        _Event.WaitOne();

                        Close();
                    }

                    else if (command == "AddTrackToPlaylist")
                    {
                        // Adds tracks to one playlist. It matches tracks the same way as
                        // RemoveTrackToPlaylist, and differs only in the constructor call and the
                        // Command name in replies.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        string[] dbids = dict["dbidlist"].ToString().Split(',');

                        List<Track> list = new List<Track>();

                        for (int i = 0; i < dbids.Length; i++)
                        {
                            for (int j = 0; j < device.Tracks.Count; j++)
                            {
                                if (long.Parse(dbids[i]) == device.Tracks[j].DBId)
                                {
                                    list.Add(device.Tracks[j]);
                                }
                            }
                        }

                        if (list.Count <= 0)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");

                            SendData(resultList);

                            return;
                        }

                        long playid = long.Parse(dict["PlayIdlist"].ToString());

                        // This overload takes no OperateEnum argument; the removal command passes
                        // OperateEnum.RemoveTracks instead.
                        PlaylistOperate procedure = new PlaylistOperate(device, list, playid);

                        AbstractProcedure.ProductLimitShowHandle ProductLimitshow = delegate(IPod pod, string shareDialogName){};

                        AbstractProcedure.ProcedureMessageHandler ProcedureMessage = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "ProcedureMessage");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        AbstractProcedure.ProcedureCompeleteHandler ProcedureCompelete = null;

                        AbstractProcedure.ProcedureErrorHandler ProcedureError = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };


                        procedure.ProductLimitShowEvent += ProductLimitshow;
                        procedure.ProcedureMessageEvent += ProcedureMessage;
                        procedure.ProcedureErrorEvent += ProcedureError;

                        ProcedureCompelete = delegate(string messID, object[] parms)
                        {
                            procedure.ProductLimitShowEvent -= ProductLimitshow;
                            procedure.ProcedureMessageEvent -= ProcedureMessage;
                            procedure.ProcedureErrorEvent -= ProcedureError;

                            procedure.ProcedureCompeleteEvent -= ProcedureCompelete;

                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTrackToPlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ok");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProcedureCompeleteEvent += ProcedureCompelete;

                        procedure.StartProcedure();

                        _Event.WaitOne();

                        Close();
                    }

                    else if (command == "UpdatePlaylist")
                    {
                        // Renames or updates one playlist, using the same event pattern as the
                        // other playlist commands.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        string UpdateName = dict["UpdateName"].ToString();

                        // PlayId must parse as long; a non-numeric value throws FormatException,
                        // which the outer catch reports.
                        long PlayId = long.Parse(dict["PlayId"].ToString());

                        PlaylistOperate procedure = new PlaylistOperate(device, PlayId, UpdateName);

                        AbstractProcedure.ProductLimitShowHandle ProductLimitshow = delegate(IPod pod, string shareDialogName){};

                        AbstractProcedure.ProcedureMessageHandler ProcedureMessage = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "UpdatePlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ProcedureMessage");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        AbstractProcedure.ProcedureCompeleteHandler ProcedureCompelete = null;

                        AbstractProcedure.ProcedureErrorHandler ProcedureError = delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "UpdatePlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "off");
                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };


                        procedure.ProductLimitShowEvent += ProductLimitshow;
                        procedure.ProcedureMessageEvent += ProcedureMessage;
                        procedure.ProcedureErrorEvent += ProcedureError;

                        ProcedureCompelete = delegate(string messID, object[] parms)
                        {
                            procedure.ProductLimitShowEvent -= ProductLimitshow;
                            procedure.ProcedureMessageEvent -= ProcedureMessage;
                            procedure.ProcedureErrorEvent -= ProcedureError;

                            procedure.ProcedureCompeleteEvent -= ProcedureCompelete;

                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "UpdatePlaylist");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ok");

                            resultList.Add("msg", message);

                            SendData(resultList);

                            _Event.Set();
                        };

                        procedure.ProcedureCompeleteEvent += ProcedureCompelete;                        
                        procedure.StartProcedure();

                        _Event.WaitOne();

                        Close();
                    }

                    else if (command == "GetRingtone")
                    {
                        // Copies both ringtone plists off the device first. This also sets the two
                        // local paths checked right below.
                        CopyRingtonePlistToTempFolder();
                        
                        List<Track> tracks = new List<Track>();

                        // When the local copy is missing, the command only logs and goes on,
                        // leaving the list empty for this plist.
                        if (File.Exists(ringtonePlistPcPath))
                        {
                            object plistRoot = null;

                            try
                            {
                                // An IOException while reading is logged and treated as no data.
                                // Other exceptions reach the outer catch and end the request with
                                // SendErr.
                                plistRoot = VelraLixTools.Plist.PListReadWrite.readPlist(ringtonePlistPcPath);
                            }
                            catch(System.IO.IOException ioex)
                            {
                                plistRoot = null;

                                LogMessager.WriteInfo("ringtone plist corrupted! or IOex:" + ioex.ToString());
                            }

                            // The plist root must be a string-keyed dictionary. A root of any
                            // other type is logged and contributes no tracks.
                            if (plistRoot != null && plistRoot is Dictionary<string, object>)
                            {
                                Dictionary<string, object> plistDict = plistRoot as Dictionary<string, object>;
                                // The first plist replaces the empty list, and the purchased plist
                                // below appends to it. Ordinary ringtones therefore come before
                                // purchased ones in the reply.
                                tracks = ConvertRingtoneDictionaryToTrack(plistDict);
                            }
                            else
                            {
                                LogMessager.WriteInfo("Read ringtone Plist Is Error.");
                            }
                        }
                        else
                        {
                            LogMessager.WriteInfo("ringtone plist not exist.");
                        }

                        if (File.Exists(purchasedRingtonePlistPcPath))
                        {
                            object plistRoot = null;

                            try
                            {
                                plistRoot = VelraLixTools.Plist.PListReadWrite.readPlist(purchasedRingtonePlistPcPath);
                            }
                            catch (System.IO.IOException ioex)
                            {
                                plistRoot = null;

                                LogMessager.WriteInfo("ringtone plist corrupted! or IOex:" + ioex.ToString());
                            }

                            if (plistRoot != null && plistRoot is Dictionary<string, object>)
                            {
                                Dictionary<string, object> plistDict = plistRoot as Dictionary<string, object>;

                                // This null check cannot fail after the type test above; the
                                // append happens for any dictionary root.
                                if (plistDict != null)
                                {
                                    tracks.AddRange(this.ConvertRingtoneDictionaryToTrack(plistDict));
                                }
                            }
                            else
                            {
                                LogMessager.WriteInfo("Read ringtone Plist Is Error.");
                            }
                        }
                        else
                        {
                            LogMessager.WriteInfo("ringtone plist not exist.");
                        }
                       
                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "GetRingtone");
                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                        List<object> trackList = new List<object>();
                        resultList["Trackslist"] = trackList;

                        for (int i = 0; i < tracks.Count; i++)
                        {                            
                            Dictionary<object, object> objValue = new Dictionary<object, object>();

                            // ConvertRingtoneDictionaryToTrack returns only tracks whose file was
                            // found on the device, with FileIsExist set to true, so this value is
                            // true for every ringtone sent.
                            objValue.Add("FileIsExist", tracks[i].FileIsExist);

                            if (!string.IsNullOrEmpty(tracks[i].FilePath))
                            {
                                objValue.Add("FilePath", tracks[i].FilePath);
                            }

                            // Ringtone tracks carry their size in FileSize, which the conversion
                            // sets from the device file length, and not in _NewfileSize as device
                            // tracks do.
                            if (tracks[i].FileSize != null)
                            {
                                objValue.Add("IPodTrackSize", ToIPodTrackSize(tracks[i].FileSize));
                            }

                            if (!string.IsNullOrEmpty(tracks[i].Album))
                            {
                                objValue.Add("Album", tracks[i].Album);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].AlbumArtist))
                            {
                                objValue.Add("AlbumArtist", tracks[i].AlbumArtist);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].Artist))
                            {
                                objValue.Add("Artist", tracks[i].Artist);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].ArtworkPath))
                            {
                                objValue.Add("ArtworkPath", tracks[i].ArtworkPath);
                            }

                            objValue.Add("AudioChannels", tracks[i].AudioChannels);
                            objValue.Add("Bitrate", tracks[i].Bitrate);
                            objValue.Add("BookmarkTime", tracks[i].BookmarkTime);
                            objValue.Add("BookSize", tracks[i].BookSize);

                            if (!string.IsNullOrEmpty(tracks[i].Composer))
                            {
                                objValue.Add("Composer", tracks[i].Composer);
                            }

                            objValue.Add("DateAdded", tracks[i].DateAdded.DateTime);
                            objValue.Add("DateLastModified", tracks[i].DateLastModified.DateTime);
                            objValue.Add("DateLastPlayed", tracks[i].DateLastPlayed.DateTime);
                            // DBId here is the value the conversion assigned: a matched device
                            // track's DBId, the parsed persistent id, or 0.
                            objValue.Add("DBId", tracks[i].DBId);

                            if (!string.IsNullOrEmpty(tracks[i].DescriptionText))
                            {
                                objValue.Add("DescriptionText", tracks[i].DescriptionText);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].DeviceArtworkPath))
                            {
                                objValue.Add("DeviceArtworkPath", tracks[i].DeviceArtworkPath);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].FileType))
                            {
                                objValue.Add("FileType", tracks[i].FileType);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].Genre))
                            {
                                objValue.Add("Genre", tracks[i].Genre);
                            }

                            if (!string.IsNullOrEmpty(tracks[i].GUID))
                            {
                                objValue.Add("GUID", tracks[i].GUID);
                            }

                            objValue.Add("IsDirty", tracks[i].IsDirty);
                            objValue.Add("MediaTypeName", tracks[i].MediaType.ToString());
                            objValue.Add("SampleRate", tracks[i].SampleRate.ToString());
                            objValue.Add("PlayCount", tracks[i].PlayCount.ToString());

                            if (!string.IsNullOrEmpty(tracks[i].Title))
                            {
                                objValue.Add("Title", tracks[i].Title);
                            }

                            if (tracks[i].Length != null)
                            {
                                objValue.Add("Length", tracks[i].Length.ToString());
                            }

                            objValue.Add("TotalDiscCount", tracks[i].TotalDiscCount.ToString());
                            objValue.Add("TrackNumber", tracks[i].TrackNumber);
                            objValue.Add("Year", tracks[i].Year);

                            (resultList["Trackslist"] as List<object>).Add(objValue);
                        }

                        // Replies even when both plists were missing, with an empty Trackslist.
                        if (SendData(resultList)) Close();
                    }

                    else if (command == "UpdteTracks")
                    {
                        // Edits track fields and pushes them to the device through AirSync,
                        // reporting progress like AddTracks.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        // dbidlist must be an object array of dictionaries, each with a DBId and
                        // any of the editable fields as optional keys.
                        object[] dbidlist = dict["dbidlist"] as object[];
                        // The nodes string picks the category; strings ToNodes does not list map
                        // to Category_Calendar.
                        Nodes node = ToNodes(dict["nodes"].ToString());

                        List<Track> updateTracks = new List<Track>();

                        for (int i = 0; i < dbidlist.Length; i++)
                        {
                            for (int j = 0; j < device.Tracks.Count; j++)
                            {
                                Dictionary<object, object> map = dbidlist[i] as Dictionary<object, object>;

                                long dbid = long.Parse(map["DBId"].ToString());

                                if (dbid == device.Tracks[j].DBId)
                                {
                                    // The device track object itself is marked and edited, not a
                                    // copy, so the new values are on the device's Track before the
                                    // transfer starts.
                                    device.Tracks[j].IsUpdate = true;
                                    updateTracks.Add(device.Tracks[j]);

                                    // Only keys present in the request change a field, and each
                                    // value is converted with ToString. Year is parsed as uint, so
                                    // "2010" gives 2010, while "-1" throws OverflowException and
                                    // ends the request through the outer catch.
                                    if (map.ContainsKey("Year"))
                                    {
                                        device.Tracks[j].Year = uint.Parse(map["Year"].ToString());
                                    }

                                    if (map.ContainsKey("Title"))
                                    {
                                        device.Tracks[j].Title = map["Title"].ToString();
                                    }

                                    if (map.ContainsKey("Album"))
                                    {
                                        device.Tracks[j].Album = map["Album"].ToString();
                                    }

                                    if (map.ContainsKey("Artist"))
                                    {
                                        device.Tracks[j].Artist = map["Artist"].ToString();
                                    }

                                    if (map.ContainsKey("AlbumArtist"))
                                    {
                                        device.Tracks[j].AlbumArtist = map["AlbumArtist"].ToString();
                                    }

                                    if (map.ContainsKey("Comment"))
                                    {
                                        device.Tracks[j].Comment = map["Comment"].ToString();
                                    }

                                    if (map.ContainsKey("Genre"))
                                    {
                                        device.Tracks[j].Genre = map["Genre"].ToString();
                                    }

                                    if (map.ContainsKey("Composer"))
                                    {
                                        device.Tracks[j].Composer = map["Composer"].ToString();
                                    }

                                    if (map.ContainsKey("ArtworkPath"))
                                    {
                                        device.Tracks[j].ArtworkPath = map["ArtworkPath"].ToString();
                                    }

                                    // Each requested id edits at most its first matching device
                                    // track.
                                    break;
                                }
                            }
                        }

                        // The transfer, the handlers and Close happen only when at least one
                        // requested id matched a device track.
                        if (updateTracks.Count > 0)
                        {
                            // AirSync is built with the edited tracks, the UpdateTrack mode, the
                            // category name and true.
                            VelraLixClass.Transfer.MediaTrans.AirSync _airsync = new VelraLixClass.Transfer.MediaTrans.AirSync(device, updateTracks, SyncCtrType.UpdateTrack, node.ToString(), true);

                            // Error code -2 and -1 each get a fixed message; any other code sends
                            // state SyncCigError with no msg. Either way the wait is released.
                            AbstractProgress.SyncCigErrorMsgHandler UpdateErrorMsg = delegate(int errorCode)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "SyncCigError");

                                if (errorCode == -2)
                                {
                                    resultList.Add("msg", "Import failed, please make sure your network connection is working.");
                                }
                                else if (errorCode == -1)
                                {
                                    resultList.Add("msg", "Import failed, please contact us for a solution.");
                                }

                                SendData(resultList);

                                _Event.Set();
                            };
                            
                            _airsync.SyncCigErrorMsgEvent += UpdateErrorMsg;            
       
                            // PrepareImport is read here only for its conversion and app counts,
                            // which are added into the progress total.
                            PrepareImport prepareimport = PrepareImport.getInstence();
                            int _totalCount = 0;

                            AbstractProgress.TransferFileCountHandler TransferFileCount = delegate(double transCount)
                            {
                                // The total is the transfer count plus pending conversions plus
                                // pending apps. For example, 3 + 1 + 0 gives 4. A total of 0
                                // releases the wait at once, with no ok reply.
                                _totalCount = (int)transCount + prepareimport.ConvertTracks.Count + prepareimport.TransApps.Count;

                                Dictionary<object, object> resultList = new Dictionary<object, object>();
                                
                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                resultList.Add("state", "TransferFileCount");

                                resultList.Add("TransCount", _totalCount);

                                SendData(resultList);

                                if (_totalCount == 0)
                                {
                                    _Event.Set();
                                }
                            };

                            _airsync.TransferFileCountEvent += TransferFileCount;

                            AbstractProgress.CurrentTransferTypeHandler CurrentTransferType = delegate(string typeName)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                resultList.Add("state", "CurrentTransferType");
                                resultList.Add("Type", typeName.ToString());

                                SendData(resultList);
                            };

                            _airsync.CurrentTransferTypeEvent += CurrentTransferType;

                            // The start event reuses state CurrentTransferType but carries msg
                            // instead of Type.
                            AbstractProgress.StartProgressHandler StartProgress = delegate()
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                resultList.Add("state", "CurrentTransferType");
                                resultList.Add("msg", "Transferring Media");

                                SendData(resultList);
                            };

                            _airsync.StartProgressEvent += StartProgress;

                            AbstractProgress.FileProgressMessageHandler FileProgressMessage = delegate(string messID, object[] parms)
                            {
                                string message = this.GetMessageText(messID, parms);

                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "FileProgress");
                                resultList.Add("msg", message);

                                SendData(resultList);
                            };

                            _airsync.FileProgressMessageEvent += FileProgressMessage;

                            AbstractProgress.FileErrorMessageHandler FileErrorMessage = delegate(string messID, object[] parms)
                            {
                                string message = this.GetMessageText(messID, parms);

                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("msg", message);

                                // A file error ends the whole request: state off, then the wait is
                                // released.
                                resultList.Add("state", "off");

                                SendData(resultList);

                                _Event.Set();
                            };

                            _airsync.FileErrorMessageEvent += FileErrorMessage;

                            // Counts total-progress events. The anonymous method below captures
                            // and increments it, and the same method uses _totalCount, which
                            // TransferFileCount sets.
                            int _currCount = 0;

                            AbstractProgress.FileTotalProgressMessageHandler FileTotalProgressMessage = delegate(string messID, object[] parms)
                            {
                                _currCount++;

                                // Percent complete, rounded to four decimals. For example, after 1
                                // of 3 files: 1 / 3 × 100 = 33.3333.
                                double progress = Math.Round((_currCount / (double)_totalCount) * 100, 4);

                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "FileTotalProgress");
                                resultList.Add("num", progress);

                                SendData(resultList);
                            };

                            _airsync.FileTotalProgressMessageEvent += FileTotalProgressMessage;

                            AbstractProgress.ProgressFileNameHandler ProgressFileName = delegate(string fileName)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "ProgressFileName");
                                resultList.Add("fileName", fileName);

                                SendData(resultList);
                            };

                            _airsync.ProgressFileNameEvent += ProgressFileName;
                            
                            AbstractProgress.TrackCreateCompletedHandler TrackCreateCompleted = delegate(object track)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                                
                                // This state string is spelled as written, so the front end must
                                // match it exactly.
                                resultList.Add("state", "FrackCreateCompleted");

                                resultList.Add("Title", (track as Track).Title);

                                SendData(resultList);
                            };

                            _airsync.TrackCreateCompletedEvent += TrackCreateCompleted;

                            AbstractProgress.FileProgressCompleteHandle FileProgressComplete = delegate(string messID, object[] parms)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                // Trackslist is filled from the tracks AirSync reports as updated,
                                // and then the ok reply releases the wait.
                                GetTracksObj(resultList, _airsync.UpdsteTracks);

                                resultList.Add("Command", "UpdteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "ok");

                                SendData(resultList);

                                _Event.Set();
                            };

                            _airsync.FileProgressCompleteEvent += FileProgressComplete;

                            // StartTransfer runs only when PrepareData returns true.
                            if (_airsync.PrepareData())
                            {
                                _airsync.StartTransfer();
                            }

                            _Event.WaitOne();

                            Close();
                        }
                    }

                    else if (command == "AddTracks")
                    {
                        // Imports local files onto the device, either as plain tracks or into one
                        // playlist, then may run media conversion. Progress is reported
                        // throughout.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        Nodes node = ToNodes(dict["nodes"].ToString());

                        long playId = 0;

                        // Playid is unboxed straight to long. It must arrive as a boxed long; a
                        // boxed int throws InvalidCastException, which the outer catch reports.
                        if (dict.ContainsKey("Playid"))
                        {
                            playId = (long)dict["Playid"];
                        }

                        // The shared PrepareImport instance is initialised for this device and
                        // category before any paths are queued.
                        PrepareImport prepareimport = PrepareImport.getInstence();
                        prepareimport.InitPrepareData(device, node);

                        object[] path = dict["path"] as object[];

                        string[] paths = new string[path.Length];

                        for (int i = 0; i < path.Length; i++)
                        {
                            paths[i] = path[i].ToString();
                        }

                        // With a playlist id, all paths go under that id as one entry. For
                        // example, id 7 with paths a and b gives {"7": [a, b]}. Without one, they
                        // are queued as plain tracks, paired with artwork paths when the
                        // ArtWorkpath key (case as written) is present.
                        if (playId != 0)
                        {
                            Dictionary<string, List<string>> pldic = new Dictionary<string, List<string>>();

                            List<string> pllist = paths.ToList();
                            pldic.Add(playId.ToString(), pllist);

                            prepareimport.PrepareImportPlaylist(pldic);
                        }
                        else
                        {
                            if (!dict.ContainsKey("ArtWorkpath"))
                            {
                                prepareimport.PrepareImportTracks(paths);
                            }
                            else
                            {
                                object[] artpath = dict["ArtWorkpath"] as object[];

                                string[] artpaths = new string[artpath.Length];

                                for (int i = 0; i < artpath.Length; i++)
                                {
                                    artpaths[i] = artpath[i].ToString();
                                }

                                prepareimport.PrepareImportTracks(paths, artpaths);
                            }
                        }

                        // AirSync receives the tracks PrepareImport queued above, together with
                        // the playlist id (0 when none was given).
                        AirSync iProgress = new AirSync(device, SyncCtrType.AddTrack, node, prepareimport.PrepareTracks, playId);

                        AbstractProgress.SyncCigErrorMsgHandler SyncCigErrorMsg = delegate(int errorCode)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "SyncCigError");

                            if (errorCode == -2)
                            {
                                resultList.Add("msg", "Import failed, please make sure your network connection is working.");
                            }
                            else if (errorCode == -1)
                            {
                                resultList.Add("msg", "Import failed, please contact us for a solution.");
                            }

                            SendData(resultList);

                            _Event.Set();
                        };
                        
                        iProgress.SyncCigErrorMsgEvent += SyncCigErrorMsg;      

                        // getInstence is called again; the handlers below read its ConvertTracks,
                        // TransApps, PrepareTracks and PreparePlaylists.
                        PrepareImport currentImport = PrepareImport.getInstence();
                        int _totalCount = 0;

                        iProgress.TransferFileCountEvent += delegate(double transCount)
                        {
                            // Same total as in UpdteTracks. A total of 0 releases the wait without
                            // an ok reply.
                            _totalCount = (int)transCount + currentImport.ConvertTracks.Count + currentImport.TransApps.Count;

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "TransferFileCount");

                            resultList.Add("TransCount", _totalCount);

                            SendData(resultList);

                            if (_totalCount == 0)
                            {
                                _Event.Set();
                            }
                        };

                        iProgress.CurrentTransferTypeEvent += delegate(string typeName)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "CurrentTransferType");
                            resultList.Add("Type", typeName.ToString());

                            SendData(resultList);
                        };

                        iProgress.StartProgressEvent += delegate()
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "CurrentTransferType");
                            resultList.Add("msg", "Transferring Media");

                            SendData(resultList);
                        };

                        iProgress.FileProgressMessageEvent += delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "FileProgress");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        iProgress.FileErrorMessageEvent += delegate(string messID, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("msg", message);

                            resultList.Add("state", "off");

                            SendData(resultList);

                            _Event.Set();
                        };

                        // Counts total-progress events for the percentage below. It is kept
                        // separate from the UpdteTracks counter because each command builds its
                        // own closures.
                        int _currCount = 0;

                        iProgress.FileTotalProgressMessageEvent += delegate(string messID, object[] parms)
                        {
                            _currCount++;

                            double progress = Math.Round((_currCount / (double)_totalCount) * 100, 4);

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "FileTotalProgress");
                            resultList.Add("num", progress);

                            SendData(resultList);
                        };

                        iProgress.ProgressFileNameEvent += delegate(string fileName)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "ProgressFileName");
                            resultList.Add("fileName", fileName);

                            SendData(resultList);
                        };

                        iProgress.TrackCreateCompletedEvent += delegate(object track)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "AddTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "FrackCreateCompleted");

                            resultList.Add("Title", (track as Track).Title);

                            SendData(resultList);
                        };

                        // On completion the queued tracks and playlists are cleared. When apps are
                        // pending, it releases the wait with no reply. When conversions are
                        // pending, ConvertMediaFiles takes over before the wait is released; only
                        // the plain path sends ok with the Trackslist.
                        iProgress.FileProgressCompleteEvent += delegate(string messID, object[] parms)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            GetTracksObj(resultList, iProgress.AddTracks);

                            currentImport.PrepareTracks.Clear();
                            currentImport.PreparePlaylists.Clear();

                            if (currentImport.TransApps.Count > 0)
                            {
                                _Event.Set();
                                return;
                            }

                            if (currentImport.ConvertTracks.Count > 0)
                            {
                                // Conversion progress replies are tagged AddTracks because that
                                // name is passed here.
                                ConvertMediaFiles(false, "AddTracks");
                                _Event.Set();
                            }
                            else
                            {
                                resultList.Add("Command", "AddTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "ok");

                                SendData(resultList);

                                _Event.Set();
                            }
                        };

                        // StartProgress begins the import; the request then blocks until a handler
                        // releases the event.
                        iProgress.startProgress();
                        _Event.WaitOne();

                        Close();
                    }

                    else if (command == "DeleteTracks")
                    {
                        // Deletes tracks or voice memos and reports the outcome of the DeleteTrack
                        // procedure.
                        Thread.Sleep(300);

                        ManualResetEvent _Event = new ManualResetEvent(false);

                        string[] dbidlist = dict["dbidlist"].ToString().Split(',');

                        string [] pathList = null;

                        // Pathlist is optional and split on commas like dbidlist. Its entries pair
                        // by position with the ids, and only the voice memo path below reads them.
                        if (dict.ContainsKey("Pathlist"))
                        {
                            pathList = dict["Pathlist"].ToString().Split(',');
                        }

                        Nodes node = ToNodes(dict["nodes"].ToString());

                        List<Track> _removeTracks = new List<Track>();

                        // Voice memos are not looked up among device tracks. Placeholder Track
                        // objects carrying only DBId and the voice memo type are built, and the
                        // recordings are deleted through RecordingFile before the DeleteTrack
                        // procedure runs.
                        if (node == Nodes.Category_VoiceMemos)
                        {
                            Dictionary<int, string> map = new Dictionary<int,string>();

                            for (int k = 0; k < dbidlist.Length; k++)
                            {
                                _removeTracks.Add(new Track()
                                {
                                    DBId = long.Parse(dbidlist[k]),
                                    MediaType = MediaType.VoiceMemo
                                });

                                // The recording map is keyed by int, so an id above Int32.MaxValue
                                // throws OverflowException here, even though long.Parse accepted
                                // it just above.
                                map.Add(int.Parse(dbidlist[k]), pathList[k]);
                            }

                            RecordingFile rfile = RecordingFile.GetRecordingFile(device);
                            rfile.DeleteRecording(device.iPhoneObject, map);
                        }
                        else
                        {
                            // Every device track whose DBId matches is collected; an id that
                            // matches nothing is ignored.
                            for (int i = 0; i < dbidlist.Length; i++)
                            {
                                for (int j = 0; j < device.Tracks.Count; j++)
                                {
                                    if (long.Parse(dbidlist[i]) == device.Tracks[j].DBId)
                                    {
                                        _removeTracks.Add(device.Tracks[j]);
                                    }
                                }
                            }
                        }                                                        

                        // With nothing to delete, the reply is state off with no msg.
                        if (_removeTracks.Count <= 0)
                        {
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", "DeleteTracks");
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "off");

                            SendData(resultList);
                        }
                        else
                        {
                            // DeleteTrack receives the category as its ToString name.
                            AbstractProcedure _removeMedia = new DeleteTrack(device, _removeTracks, node.ToString());

                            _removeMedia.ProcedureErrorEvent += delegate(string messID, object[] parms)
                            {
                                string message = GetMessageText(messID, parms);

                                Dictionary<object, object> resultList = new Dictionary<object, object>();
                                resultList.Add("Command", "DeleteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                resultList.Add("state", "off");
                                resultList.Add("msg", message);

                                SendData(resultList);

                                _Event.Set();
                            };

                            _removeMedia.ProcedureMessageEvent += delegate(string messID, object[] parms)
                            {
                                string message = GetMessageText(messID, parms);

                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "DeleteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                resultList.Add("state", "ProcedureMessage");
                                resultList.Add("msg", message);

                                SendData(resultList);
                            };

                            // A product limit event is treated as a failure with a fixed message,
                            // and releases the wait.
                            _removeMedia.ProductLimitShowEvent += delegate(IPod Ipod, string shareDialogName)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "DeleteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                resultList.Add("state", "off");

                                resultList.Add("msg", "Delete Track Error.");

                                SendData(resultList);

                                _Event.Set();
                            };

                            _removeMedia.ProcedureCompeleteEvent += delegate(string messID, object[] parms)
                            {
                                Dictionary<object, object> resultList = new Dictionary<object, object>();

                                resultList.Add("Command", "DeleteTracks");
                                resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                resultList.Add("state", "ok");

                                SendData(resultList);

                                _Event.Set();
                            };

                            _removeMedia.StartProcedure();

                            _Event.WaitOne();

                            Close();
                        }
                    }

                    else if (command == "ExportTracks")
                    {         
                        // Copies device files into a local folder. The reply holds pathList,
                        // drmList and DBId lists; pathList and DBId grow together, one entry per
                        // copied file.
                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "ExportTracks");
                        resultList["pathList"] = new List<object>();
                        resultList["drmList"] = new List<object>();
                        resultList["DBId"] = new List<object>();
                        Nodes node = ToNodes(dict["nodes"].ToString());

                        // Each source key is the local base name. Its value is a dictionary whose
                        // first entry maps a DBId to a device path. For example, key "Song" with
                        // {123: "/Music/a.mp3"} targets Song.mp3 in the destination folder.
                        Dictionary<object, object> expList = dict["source"] as Dictionary<object, object>;
                        string destination = dict["destination"].ToString();

                        bool isTempEncrypt = false;

                        // isTempEncrypt must be a boxed bool; anything else throws
                        // InvalidCastException, which the outer catch reports.
                        if (dict.ContainsKey("isTempEncrypt"))
                        {
                            isTempEncrypt = (bool)dict["isTempEncrypt"];

                        }

                        // Forwards copy progress. It is attached just before each copy and removed
                        // just after, so events from other copies are not forwarded under this
                        // command.
                        VelraLixClass.IPodDevice.FileSystems.FileCopyProgressHandler fileCopyEventHandler = delegate(long fileLength, long bytesTransferred, int byteCopy)
                        {
                            Dictionary<object, object> list = new Dictionary<object, object>();

                            list.Add("Command", "ExportTracks");
                            list.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            list.Add("byteCopy", byteCopy.ToString());
                            list.Add("fileLength", fileLength.ToString());

                            list.Add("state", "FileCopy");
                            
                            SendData(list);
                        };

                        // The category number is used both for the encryption state check and for
                        // the encrypting copy call.
                        int modeltype = this.GetModelType(node);
                        
                        DMEncryDataInitializer encryptInitializer = DMEncryDataInitializer.getInstence();

                        // The suffixed name is checked only when encryption is on in the
                        // initializer, enabled for this category, and requested.
                        bool isEncryptOP = false;
                        if (encryptInitializer.isEncrypt && encryptInitializer.GetStateWithModel(modeltype) && isTempEncrypt)
                        {
                            isEncryptOP = true;
                        }

                        foreach (KeyValuePair<object, object> d in expList)
                        {
                            Dictionary<object, object> map = d.Value as Dictionary<object, object>;


                            // Lower-cased device path, used only for the "purchases" prefix test
                            // below.
                            string lowerDevicePath = map.First().Value.ToString().ToLower();

                            // Target name is the source key plus the extension of the device path.
                            // For example, "Song" and "/Music/a.mp3" give Song.mp3.
                            string basepath = Path.Combine(destination, d.Key + System.IO.Path.GetExtension(map.First().Value.ToString()));

                            // A key that resolves outside the destination folder, such as one
                            // containing "..", is logged and skipped. It adds nothing to any of
                            // the reply lists.
                            if (!IsPathInsideFolder(destination, basepath))
                            {
                                LogMessager.WriteInfo("export target outside destination folder: " + d.Key);

                                continue;
                            }

                            string fullpath = basepath;

                            // With encryption in effect, the existence check looks for the name
                            // with the encrypted-file suffix, while the copy call below still
                            // receives the unsuffixed path.
                            if (isEncryptOP) fullpath = basepath + ".velralix";

                             if (!File.Exists(fullpath))
                             {
                                 string tarPath = Path.Combine(destination, d.Key + System.IO.Path.GetExtension(map.First().Value.ToString()));

                                 device.FileSystem.FileCopyProgress += fileCopyEventHandler;
                                 try
                                 {
                                     // The encrypting copy runs whenever the request asked for it,
                                     // even when isEncryptOP is false.
                                     if (isTempEncrypt)
                                     {
                                         device.FileSystem.CopyFileFromDeviceWithEncrypt(map.First().Value.ToString(), tarPath, modeltype);
                                     }
                                     else
                                     {
                                         device.FileSystem.CopyFileFromDevice(map.First().Value.ToString(), tarPath);
                                     }
                                 }
                                 finally
                                 {
                                     device.FileSystem.FileCopyProgress -= fileCopyEventHandler;
                                 }

                                 (resultList["pathList"] as List<object>).Add(tarPath);

                                 // Device paths that start with "purchases" after lower-casing are
                                 // also listed in drmList, so drmList is a subset of pathList.
                                 if (lowerDevicePath.StartsWith("purchases"))
                                 {                                
                                     (resultList["drmList"] as List<object>).Add(tarPath);
                                 }

                                 (resultList["DBId"] as List<object>).Add(map.First().Key);
                             }
                             else
                             {
                                 // Looks for the first free numbered name, starting at 0. For
                                 // example, Song(0).mp3, then Song(1).mp3, and so on until no such
                                 // file exists.
                                 int num = 0;

                                 while (true)
                                 {
                                     string newpath = Path.Combine(destination, d.Key + "(" + num + ")" + System.IO.Path.GetExtension(map.First().Value.ToString()));

                                     string newfullpath = newpath;

                                     if (isEncryptOP) newfullpath = newpath + ".velralix";


                                     if (!File.Exists(newfullpath))
                                     {
                                         // The lists are updated before the copy. If the copy
                                         // throws, the reply still includes this path, is sent
                                         // with state off and the exception message, and the
                                         // service closes.
                                         try
                                         {
                                             (resultList["pathList"] as List<object>).Add(newpath);

                                             if (lowerDevicePath.StartsWith("purchases"))
                                             {
                                                 (resultList["drmList"] as List<object>).Add(newpath);
                                             }

                                             (resultList["DBId"] as List<object>).Add(map.First().Key);

                                             device.FileSystem.FileCopyProgress += fileCopyEventHandler;
                                             try
                                             {
                                                 if (isTempEncrypt)
                                                 {
                                                     device.FileSystem.CopyFileFromDeviceWithEncrypt(map.First().Value.ToString(), newpath, modeltype);
                                                 }
                                                 else
                                                 {
                                                     device.FileSystem.CopyFileFromDevice(map.First().Value.ToString(), newpath);
                                                 }
                                             }
                                             finally
                                             {
                                                 device.FileSystem.FileCopyProgress -= fileCopyEventHandler;
                                             }

                                         }
                                         catch (SystemException ex)
                                         {
                                             resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                             resultList.Add("state", "off");
                                             resultList.Add("msg", ex.Message);

                                             SendData(resultList);

                                             this.Close();

                                             return;
                                         }

                                         break;
                                     }

                                     num++;
                                 }
                             }
                        }

                        // The ok reply lists every file copied, including those written under a
                        // numbered name.
                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                        resultList.Add("state", "ok");

                        SendData(resultList);

                        this.Close();
                    }

                    else if (command == "ExportTracks1")
                    {
                        // Same export as ExportTracks but with no encryption and no category. The
                        // existence check and the copy both use the plain path.
                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "ExportTracks1");
                        resultList["pathList"] = new List<object>();
                        resultList["drmList"] = new List<object>();
                        resultList["DBId"] = new List<object>();

                        Dictionary<object, object> expList = dict["source"] as Dictionary<object, object>;
                        string destination = dict["destination"].ToString();

                        VelraLixClass.IPodDevice.FileSystems.FileCopyProgressHandler fileCopyEventHandler = delegate(long fileLength, long bytesTransferred, int byteCopy)
                        {
                            Dictionary<object, object> list = new Dictionary<object, object>();

                            list.Add("Command", "ExportTracks1");
                            list.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            list.Add("byteCopy", byteCopy.ToString());
                            list.Add("fileLength", fileLength.ToString());

                            list.Add("state", "FileCopy");

                            SendData(list);
                        };

                        foreach (KeyValuePair<object, object> d in expList)
                        {
                            Dictionary<object, object> map = d.Value as Dictionary<object, object>;

                            string lowerDevicePath = map.First().Value.ToString().ToLower();
                                
                             // Target is the destination folder, the source key and the device
                             // file's extension, checked against the folder below as in
                             // ExportTracks.
                             string fullpath = Path.Combine(destination, d.Key + System.IO.Path.GetExtension(map.First().Value.ToString()));

                             if (!IsPathInsideFolder(destination, fullpath))
                             {
                                 LogMessager.WriteInfo("export target outside destination folder: " + d.Key);

                                 continue;
                             }

                             if (!File.Exists(fullpath))
                             {
                                 string tarPath = Path.Combine(destination, d.Key + System.IO.Path.GetExtension(map.First().Value.ToString()));

                                 device.FileSystem.FileCopyProgress += fileCopyEventHandler;
                                 try
                                 {
                                     device.FileSystem.CopyFileFromDevice(map.First().Value.ToString(), tarPath);
                                 }
                                 finally
                                 {
                                     device.FileSystem.FileCopyProgress -= fileCopyEventHandler;
                                 }

                                 (resultList["pathList"] as List<object>).Add(tarPath);

                                 if (lowerDevicePath.StartsWith("purchases"))
                                 {                                
                                     (resultList["drmList"] as List<object>).Add(tarPath);
                                 }

                                 (resultList["DBId"] as List<object>).Add(map.First().Key);
                             }
                             else
                             {
                                 // Numbered fallback as in ExportTracks: name(0), name(1), … until
                                 // a free name is found.
                                 int num = 0;

                                 while (true)
                                 {
                                     string newpath = Path.Combine(destination, d.Key + "(" + num + ")" + System.IO.Path.GetExtension(map.First().Value.ToString()));

                                     if (!File.Exists(newpath))
                                     {
                                         try
                                         {
                                             (resultList["pathList"] as List<object>).Add(newpath);

                                             if (lowerDevicePath.StartsWith("purchases"))
                                             {
                                                 (resultList["drmList"] as List<object>).Add(newpath);
                                             }

                                             (resultList["DBId"] as List<object>).Add(map.First().Key);

                                             device.FileSystem.FileCopyProgress += fileCopyEventHandler;
                                             try
                                             {
                                                 device.FileSystem.CopyFileFromDevice(map.First().Value.ToString(), newpath);
                                             }
                                             finally
                                             {
                                                 device.FileSystem.FileCopyProgress -= fileCopyEventHandler;
                                             }
                                         }
                                         catch (SystemException ex)
                                         {
                                             resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                             resultList.Add("state", "off");
                                             resultList.Add("msg", ex.Message);

                                             SendData(resultList);

                                             this.Close();

                                             return;
                                         }

                                         break;
                                     }

                                     num++;
                                 }
                             }
                        }

                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                        resultList.Add("state", "ok");

                        SendData(resultList);

                        this.Close();
                    }

                    else if (command == "GetVoiceMemos")
                    {
                        // Lists the recordings database entries, or replies state off when that
                        // database check fails.
                        Dictionary<object, object> resultList = new Dictionary<object, object>();

                        resultList.Add("Command", "GetVoiceMemos");
                        resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                        VelraLixClass.Parsers.Recordings.RecordingFile recordingFile = VelraLixClass.Parsers.Recordings.RecordingFile.GetRecordingFile(device);

                        if (!recordingFile.CheckRecordingDB())
                        {
                            resultList.Add("state", "off");

                            if (SendData(resultList))
                                Close();
                        }
                        else
                        {
                            List<object> voiceMemosList = new List<object>();
                            resultList.Add("VoiceMemos", voiceMemosList);

                            // The true argument is passed through to RecordingFile. A null result
                            // still sends an empty VoiceMemos list.
                            List<RecordingEntry> recordingList = recordingFile.GetRecordingFile(true);

                            if (recordingList != null)
                            {
                                for (int i = 0; i < recordingList.Count; i++)
                                {
                                    voiceMemosList.Add(GetDicRec(recordingList[i]));
                                }
                            }                            

                            if (SendData(resultList))
                                Close();
                        }                        
                    }
                }
                catch (SystemException ex)
                {
                    LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    SendErr(ex.Message);
                    this.Close();
                }
            }
        }

        #endregion

        #region recording


        /// <summary>
        /// Flattens one recording into a dictionary. String fields are added only when non-empty,
        /// while Pid, Recorded, Timelength and Z_PK are always added.
        /// </summary>
        private Dictionary<object, object> GetDicRec(RecordingEntry Entry)
        {
            Dictionary<object, object> list = new Dictionary<object, object>();

            if (!string.IsNullOrEmpty(Entry.Name))
            {
                list.Add("Name", Entry.Name);
            }

            if (!string.IsNullOrEmpty(Entry.Path))
            {
                list.Add("Path", Entry.Path);
            }
            list.Add("Pid", Entry.Pid);
            list.Add("Recorded", Entry.Recorded);

            if (!string.IsNullOrEmpty(Entry.Recordingkey))
            {
                list.Add("Recordingkey", Entry.Recordingkey);
            }

            if (!string.IsNullOrEmpty(Entry.Size))
            {
                list.Add("Size", Entry.Size);
            }
            else
            {
                list.Add("Size", Entry.Sizelength);
            }

            if (!string.IsNullOrEmpty(Entry.Time))
            {
                list.Add("Time", Entry.Time);
            }
            list.Add("Timelength", Entry.Timelength);
            list.Add("Z_PK", Entry.Z_PK);

            return list;
        }        

        #endregion

        #region other

        /// <summary>
        /// Starts at most one background thread, which copies each listed device file into
        /// ArtworkPath under its own file name, replacing any existing local file. If a worker is
        /// already running, the call does nothing and this list is not copied. Any exception ends
        /// the worker silently.
        /// </summary>
        private void SaveFiles(List<string> list,string ArtworkPath)
        {
            lock (threadLock)
            {             
                if (_thread == null)
                {
                    _thread = new Thread(new ParameterizedThreadStart((object ar) =>
                        {
                            try
                            {                               
                                for (int i = 0; i < list.Count; i++)                               
                                {                                                                       
                                    // Reads _thread without taking lock threadLock. Once GetPlaylist has
                                    // set it to null, the worker stops before the next file.
                                    if(_thread != null)
                                    {                                                                                                           
                                        string artfullPath = Path.Combine(ArtworkPath,Path.GetFileName(list[i]));
                                    
                                        if(File.Exists(artfullPath))
                                        {
                                            File.Delete(artfullPath);
                                        }
                                    
                                        device.FileSystem.CopyFileFromDevice(list[i], artfullPath);
                                    }
                                    else
                                    {
                                        isSaveFile = false;

                                        break;  
                                    }                                                           
                                }                                                               
                            }
                            catch {}
                        }));
                    // A background thread does not keep the process alive when foreground threads
                    // end.
                    _thread.IsBackground = true;
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Convert Ringtone DIctionary
        /// </summary>
        public List<Track> ConvertRingtoneDictionaryToTrack(Dictionary<string, object> dict)
        {
            // Builds the track repository on first use, so ringtone files can later be matched to
            // existing device tracks for their DBId.
            if (trackRepository == null)
            {
                trackRepository = new TrackRepository();
                trackRepository.InitDeviceMediaData(device);
            }

            List<Track> tracks = null;
            
            if (trackRepository.SourceTracks != null)
            {
               // Only existing device ringtone tracks whose file exists are kept as candidates for
               // the DBId match below.
               tracks = trackRepository.SourceTracks.FindAll(p => p.MediaType == MediaType.Ringtone && p.FileIsExist).ToList();
            }

            List<Track> returnTracks = new List<Track>();
            // The Ringtones key must exist in the dictionary, or the indexer throws
            // KeyNotFoundException. A null value there yields no tracks.
            Dictionary<string, object> ringtoneDict = (dict["Ringtones"] == null ? null : (Dictionary<string, object>)dict["Ringtones"]);

            if (ringtoneDict != null)
            {
                // Each key under Ringtones is a file name, and its value holds that ringtone's
                // details.
                foreach (string ringtonesFileName in ringtoneDict.Keys)
                {
                    Dictionary<string, object> ringtoneDetailDict = (Dictionary<string, object>)ringtoneDict[ringtonesFileName];

                    if (ringtoneDetailDict != null)
                    {
                        Track newTrack = new Track();

                        // Detail keys are matched after lower-casing, so "Name" and "name" both
                        // set Title. Unrecognised keys are ignored.
                        foreach (KeyValuePair<string, object> s in ringtoneDetailDict)
                        {
                            if (s.Key.ToLower() == "album")
                            {                                
                                newTrack.Album = (s.Value != null ? (string)s.Value : string.Empty);

                            }else if (s.Key.ToLower() == "artist")
                            {
                                newTrack.Artist = (s.Value != null ? (string)s.Value : string.Empty);
                            }
                            else if (s.Key.ToLower() == "guid")
                            {
                                newTrack.GUID = (s.Value != null ? (string)s.Value : string.Empty);
                            }else if (s.Key.ToLower() == "genre")
                            {
                                newTrack.Genre = (s.Value != null ? (string)s.Value : string.Empty);
                            }else if (s.Key.ToLower() == "name")
                            {
                                newTrack.Title = (s.Value != null ? (string)s.Value : string.Empty);
                            }else if (s.Key.ToLower() == "pid")
                            {
                                newTrack.PersistentID = (s.Value != null ? s.Value.ToString() : string.Empty);
                            }
                            else if (s.Key.ToLower() == "purchased")
                            {
                                // A purchased ringtone's path is under the purchases folder, any
                                // other under the ringtone folder. The value must be a bool, or
                                // the cast throws.
                                newTrack.IsPurchaseFile = (s.Value != null && (bool)s.Value);

                                if (!newTrack.IsPurchaseFile)
                                {
                                    newTrack.FilePath = "/iTunes_Control/Ringtones/" + ringtonesFileName;
                                }
                                else
                                {
                                    newTrack.FilePath = "/Purchases/" + ringtonesFileName;
                                }
                            }
                            else if (s.Key.ToLower() == "total time") 
                            {
                                // Total time goes through Convert.ToUInt32. A value that fails to
                                // convert is logged and leaves Length unset.
                                try
                                {
                                    uint totalTime = System.Convert.ToUInt32(s.Value);
                                    newTrack.Length = new VelraLixClass.DataTypes.IPodTrackLength(totalTime);
                                }
                                catch(Exception e)
                                {
                                    LogMessager.WriteInfo("convert ringtone error:" + e.ToString());
                                }
                            }
                        }

                        // This check is case-sensitive, unlike the loop above. An entry without
                        // the exact key "Purchased" gets the ringtone folder path.
                        if (!ringtoneDetailDict.ContainsKey("Purchased"))
                        {
                            newTrack.FilePath = "/iTunes_Control/Ringtones/" + ringtonesFileName;
                        }

                        // An existing device track matches when its FilePath appears inside the
                        // new path. For example, "/iTunes_Control/Ringtones/A.m4r" matches a track
                        // with that same path.
                        Track matchedTrack = tracks != null ? tracks.Find(p =>
                            {
                                return newTrack.FilePath.Contains(p.FilePath);
                            }) : null;

                        if (matchedTrack != null)
                        {
                            newTrack.DBId = matchedTrack.DBId;                          
                        }
                        
                        // With no matching track, the persistent id is parsed as long. A value
                        // that does not parse, or is larger than Int64.MaxValue, is caught and
                        // leaves DBId at 0.
                        if (newTrack.DBId == 0)
                        {
                            try
                            {
                                if (newTrack.PersistentID != string.Empty)
                                {
                                    newTrack.DBId = long.Parse(newTrack.PersistentID);
                                }
                            }
                            catch
                            {

                            }
                        }

                        newTrack.MediaType = MediaType.Ringtone;
                        // The device drive letter is put in front of the path, and any backslashes
                        // become forward slashes.
                        string _filelocalpath = device.DriveLetter + newTrack.FilePath.Replace("\\", "/");

                        if (device.FileSystem.FileExists(_filelocalpath))
                        {
                            newTrack.FileIsExist = true;
                            long fileLength = device.FileSystem.GetFileLength(_filelocalpath);
                           
                            try
                            {
                                // The file length must fit in uint, so a file of 4 GiB or more
                                // throws. That ringtone is logged and left out of the result.
                                uint fileSize = System.Convert.ToUInt32(fileLength);
                                newTrack.FileSize = new VelraLixClass.DataTypes.IPodTrackSize(fileSize);
                                returnTracks.Add(newTrack);
                            }
                            catch (Exception e)
                            {
                                LogMessager.WriteInfo("convert ringtone size fail:" + e.ToString());
                            }                            
                        }
                        else
                        {
                            // A ringtone whose file is missing is never added to the returned
                            // list.
                            newTrack.FileIsExist = false;
                        }                        
                    }
                }
            }

            return returnTracks;
        }

        /// <summary>
        /// Returns the RingtoneTemp folder for this device under the program's temp path, creating
        /// it if needed. With no device, a random GUID without hyphens names the folder, so each
        /// such call gets a new folder.
        /// </summary>
        private string GetTempFilePath()
        {
            string folderName;

            if (device == null)
            {
                folderName = Guid.NewGuid().ToString();
                folderName = folderName.Replace("-", string.Empty);
            }
            else
            {
                folderName = device.DeviceInfo.SerialNumber;
            }
                      
            string programTemp = CommonTools.GetProgramTempPath(folderName);

            programTemp = Path.Combine(programTemp, "RingtoneTemp");

            if (!Directory.Exists(programTemp))
            {
                Directory.CreateDirectory(programTemp);
            }

            return programTemp;
        }

        /// <summary>
        /// Sets both local plist paths, then copies each plist that exists on the device, deleting
        /// an older local copy first. An IOException is logged, so GetRingtone goes on with
        /// whatever files are present.
        /// </summary>
        public void CopyRingtonePlistToTempFolder()
        {
            string tempPath = GetTempFilePath();
            ringtonePlistPcPath = Path.Combine(tempPath, "Ringtones.plist");
            purchasedRingtonePlistPcPath = Path.Combine(tempPath, "PurchasedRingtone.plist");

            try
            {
                if (device.FileSystem.FileExists("/iTunes_Control/iTunes/Ringtones.plist"))
                {
                    if (File.Exists(ringtonePlistPcPath))
                    {
                        File.Delete(ringtonePlistPcPath);
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(ringtonePlistPcPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ringtonePlistPcPath));
                    }
                    device.FileSystem.CopyFileFromDevice("/iTunes_Control/iTunes/Ringtones.plist", ringtonePlistPcPath);
                }

                if (device.FileSystem.FileExists("/Purchases/Ringtones.plist"))
                {
                    if (File.Exists(purchasedRingtonePlistPcPath))
                    {
                        File.Delete(purchasedRingtonePlistPcPath);
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(purchasedRingtonePlistPcPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(purchasedRingtonePlistPcPath));
                    }
                    device.FileSystem.CopyFileFromDevice("/Purchases/Ringtones.plist", purchasedRingtonePlistPcPath);
                }
            }
            catch(IOException ioe)
            {
                LogMessager.WriteInfo("Copy ringtone plist error:" + ioe.ToString());
            }
        }

        /// <summary>
        /// Returns the Windows Forms startup path. If that throws or is empty, it falls back to the
        /// AppDomain base directory, and returns an empty string when both fail.
        /// </summary>
        public string GetStartupPath()
        {
            string startupPath = string.Empty;

            try
            {
                startupPath = System.Windows.Forms.Application.StartupPath;
            }
            catch (Exception)
            {
                LogMessager.WriteInfo("Application.StartupPath Error!");
            }

            if (string.IsNullOrEmpty(startupPath))
            {
                try
                {
                    startupPath = AppDomain.CurrentDomain.BaseDirectory;
                }
                catch (Exception)
                {
                    LogMessager.WriteInfo("AppDomain.CurrentDomain.BaseDirectory Error!");
                }
            }

            return startupPath;
        }

        /// <summary>
        /// True only when a file named exactly ffmpeg, with no extension, exists in the startup
        /// folder. For example, a file named ffmpeg.exe alone does not count.
        /// </summary>
        private bool CheckNeedConvert()
        {
            string path = this.GetStartupPath();

            string ffmpegpath = Path.Combine(path, "ffmpeg");

            return File.Exists(ffmpegpath);
        }

        /// <summary>
        /// Converts the tracks PrepareImport marked for conversion. With nothing to convert it
        /// sends TransferComplete at once. Without the converter file each pending file is recorded
        /// as failed and no reply is sent. Otherwise it queues conversions, forwards converter
        /// events tagged with cmdname, and runs them in the device's Convert temp folder.
        /// </summary>
        private void ConvertMediaFiles(bool isRingtone,string cmdname)
        {
            PrepareImport prepareimport = PrepareImport.getInstence();

            if (prepareimport.ConvertTracks != null && prepareimport.ConvertTracks.Count > 0)
            {
                if (CheckNeedConvert())
                {
                    VelraLixClass.Converter.ConvertTools.MediaConverter converter = VelraLixClass.Converter.ConvertTools.MediaConverter.getInstence();

                    for (int i = 0; i < prepareimport.ConvertTracks.Count; i++)
                    {
                        NewTrack nt = prepareimport.ConvertTracks[i];

                        // The result of CreateConvertInfo is ignored, so a file that cannot be
                        // queued is simply skipped.
                        if (!converter.CreateConvertInfo(nt.FilePath, prepareimport.SupportVideoConvert,
                            prepareimport.SupportAudioConvert, prepareimport.SupportVideo,
                            prepareimport.SupportAudio))
                        {
                            ;
                        }
                    }

                    // Handlers are attached only when at least one conversion was queued. An empty
                    // queue goes straight to TransferComplete.
                    if (converter.ConvertDescrQueue.Length > 0)
                    {
                        converter.EncodeProgressEvent += delegate(string FileName,
                                                       long currItemDateTime,
                                                       long currItemTotalDateTime,
                                                       long currDateTime,
                                                       long TotalDateTime,
                                                       double singleProgressValue,
                                                       double totalProgressValue)
                        {
                            // Builds the progress text. For example, file a.avi at 42.5 gives
                            // "Converting a.avi 42.5%".
                            string filename = FileName + " " + singleProgressValue + "%";
                            string messageFormat = "Converting {0}";

                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", cmdname);
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "EncodeProgress");
                            resultList.Add("msg", string.Format(messageFormat, filename));

                            SendData(resultList);
                        };

                        converter.EncodeProgressMessageEvent += delegate(string fileName)
                        {                            
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", cmdname);
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            resultList.Add("state", "EncodeProgressMessage");
                            resultList.Add("msg", fileName);

                            SendData(resultList);
                        };

                        converter.EncodePopupEvent += delegate(string messID, ErrorLevelEnum errLevel, object[] parms)
                        {
                            string message = this.GetMessageText(messID, parms);

                           
                            Dictionary<object, object> resultList = new Dictionary<object, object>();

                            resultList.Add("Command", cmdname);
                            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            resultList.Add("state", "EncodePopupEvent");
                            resultList.Add("msg", message);

                            SendData(resultList);
                        };

                        // When the converter produced outputs, prepare data is disposed, the
                        // converter reset and ConvertArtwork restored from the prepareimport
                        // captured above; no TransferComplete is sent on that path. With no
                        // outputs it resets the same way and sends TransferComplete tagged
                        // AddTracks, whatever cmdname was.
                        converter.AllEncodeFinishedEvent += delegate(string messID, object[] parms)
                        {
                            VelraLixClass.Converter.ConvertTools.MediaConverter mediaConverter = VelraLixClass.Converter.ConvertTools.MediaConverter.getInstence();

                            if (mediaConverter.OutputPathList != null && mediaConverter.OutputPathList.Count > 0)
                            {                                
                                VelraLix.Transfer.PrepareData.PrepareImport currentImport = VelraLix.Transfer.PrepareData.PrepareImport.getInstence();
                                currentImport.OnDispose();
                                mediaConverter.ReInit();                                       
                                currentImport.ConvertArtwork = prepareimport.ConvertArtwork;                               
                            }   
                            else
                            {
                                PrepareImport currentImport = PrepareImport.getInstence();

                                currentImport.OnDispose();
                                mediaConverter.ReInit();

                                this.TransferComplete(messID, parms,"AddTracks");                                
                            }
                        };

                        // Converted files go to a Convert folder under the program temp path for
                        // this device's serial number.
                        string serialNumber = device.DeviceInfo.SerialNumber;

                        string programTemp = VelraLixTools.Tool.CommonTools.GetProgramTempPath(serialNumber);
                        programTemp = Path.Combine(programTemp, "Convert");

                        if (!Directory.Exists(programTemp))
                        {
                            Directory.CreateDirectory(programTemp);
                        }

                        // Exceptions from cleanup or conversion are only logged; no reply is sent.
                        try
                        {
                            converter.CleanConvertThumbnail();
                            converter.ConvertMedia(programTemp, isRingtone);
                        }
                        catch (Exception ex)
                        {
                            LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                        }
                    }
                    else
                    {
                        this.TransferComplete("MSG_COM_Transfer_Completed", null, "AddTracks");
                    }
                }
                else
                {
                    // Without the converter, each pending file's name is added to the failed
                    // collection of ResultDataManager, and no reply is sent.
                    foreach (NewTrack nt in prepareimport.ConvertTracks)
                    {
                        string fileName = Path.GetFileName(nt.FilePath);
                        ResultDataManager resultData = ResultDataManager.getInstence();
                        resultData.AddFailedToCollection(fileName);
                    }
                }
            }
            else
            {
                this.TransferComplete("MSG_COM_Transfer_Completed", null, "AddTracks");
            }
        }

        /// <summary>
        /// Sends state TransferComplete with the text GetMessageText makes from messID and parms.
        /// </summary>
        private void TransferComplete(string messID, object[] parms, string cmdname)
        {
            string message = this.GetMessageText(messID, parms);

            Dictionary<object, object> resultList = new Dictionary<object, object>();

            resultList.Add("Command", cmdname);
            resultList.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
            resultList.Add("state", "TransferComplete");
            resultList.Add("msg", message);

            SendData(resultList);
        }

        /// <summary>
        /// Turns a message id into display text. When parms is non-null and the id is non-empty:
        /// MSG_COM_Transfer_Result becomes MSG_Transfer_Success, other ids use the map or
        /// themselves, and non-empty parms are formatted in. For example, "ImportSync_id_1" gives
        /// "Preparing Sync, Please wait...", and an unknown "X {0}" with 5 gives "X 5". The id is
        /// also written to the console on each call.
        /// </summary>
        public string GetMessageText(string message, params object[] parms)
        {
            Console.WriteLine(message);
           
            if (msglist == null)
            {
                msglist = new Dictionary<string, string>();
                msglist.Add("ImportSync_id_1", "Preparing Sync, Please wait...");
                msglist.Add("ImportSync_id_20", "Preparing Transfer..");
                msglist.Add("ImportSync_id_2", "Device Preparing Data, Please wait...");
                msglist.Add("MSG_COM_Update_DataBase", "Updating database data, please wait…");
            }

            string msg;
            if (((parms != null) && !string.IsNullOrEmpty(message)))
            {
                if ((message == "MSG_COM_Transfer_Result"))
                {
                    msg = "MSG_Transfer_Success";
                }
                else
                {
                    try
                    {
                        // A missing key throws KeyNotFoundException, and the catch uses the id
                        // itself as the text.
                        msg = msglist[message];
                    } catch {
                        msg = message;
                    }
                }

                if (string.IsNullOrEmpty(msg))
                {
                    msg = message;
                }

                if (parms.Length > 0)
                {
                    // string.Format throws FormatException when the text refers to more arguments
                    // than parms holds, such as "{1}" with one value.
                    msg = string.Format(msg, parms);
                }
            }
            else
            {
                // Without parms, a null or empty id is returned as it is, and any other id goes
                // through the map lookup with the same fallback.
                msg = message;
                if (!string.IsNullOrEmpty(msg))
                {
                    try
                    {
                        msg = msglist[message];
                    } catch {
                        msg = message;
                    }
                }
            }
            return msg;
        }

        /// <summary>
        /// Replaces the Trackslist entry of resultList with one dictionary per track. FileIsExist is
        /// always true, and the local source path is added as LocalPath. Any exception is
        /// swallowed, leaving the list filled up to the failing track.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> resultList, List<Track> sourceTracks)
        {
            try
            {
                resultList["Trackslist"] = new List<object>();

                for (int i = 0; i < sourceTracks.Count; i++)
                {
                    Dictionary<object, object> objValue = new Dictionary<object, object>();

                    objValue.Add("FileIsExist", true);

                    if (!string.IsNullOrEmpty(sourceTracks[i].FilePath))
                    {
                        objValue.Add("FilePath", sourceTracks[i].FilePath);
                    }

                    if (sourceTracks[i].FileSize != null)
                    {
                        objValue.Add("IPodTrackSize", ToIPodTrackSize(sourceTracks[i].FileSize));
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].Album))
                    {
                        objValue.Add("Album", sourceTracks[i].Album);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].AlbumArtist))
                    {
                        objValue.Add("AlbumArtist", sourceTracks[i].AlbumArtist);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].Artist))
                    {
                        objValue.Add("Artist", sourceTracks[i].Artist);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].SrcFilePath))
                    {
                        objValue.Add("LocalPath", sourceTracks[i].SrcFilePath);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].ArtworkPath))
                    {
                        objValue.Add("ArtworkPath", sourceTracks[i].ArtworkPath);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].Comment))
                    {
                        objValue.Add("Comment", sourceTracks[i].Comment);
                    }

                    objValue.Add("AudioChannels", sourceTracks[i].AudioChannels);
                    objValue.Add("Bitrate", sourceTracks[i].Bitrate);
                    objValue.Add("BookmarkTime", sourceTracks[i].BookmarkTime);
                    objValue.Add("BookSize", sourceTracks[i].BookSize);

                    if (!string.IsNullOrEmpty(sourceTracks[i].Composer))
                    {
                        objValue.Add("Composer", sourceTracks[i].Composer);
                    }

                    objValue.Add("DateAdded", sourceTracks[i].DateAdded.DateTime);
                    objValue.Add("DateLastModified", sourceTracks[i].DateLastModified.DateTime);
                    objValue.Add("DateLastPlayed", sourceTracks[i].DateLastPlayed.DateTime);
                    objValue.Add("DBId", sourceTracks[i].DBId);

                    if (!string.IsNullOrEmpty(sourceTracks[i].DescriptionText))
                    {
                        objValue.Add("DescriptionText", sourceTracks[i].DescriptionText);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].DeviceArtworkPath))
                    {
                        objValue.Add("DeviceArtworkPath", sourceTracks[i].DeviceArtworkPath);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].FileType))
                    {
                        objValue.Add("FileType", sourceTracks[i].FileType);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].Genre))
                    {
                        objValue.Add("Genre", sourceTracks[i].Genre);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].GUID))
                    {
                        objValue.Add("GUID", sourceTracks[i].GUID);
                    }

                    objValue.Add("IsDirty", sourceTracks[i].IsDirty);
                    objValue.Add("MediaTypeName", sourceTracks[i].MediaType.ToString());
                    objValue.Add("SampleRate", sourceTracks[i].SampleRate.ToString());
                    objValue.Add("PlayCount", sourceTracks[i].PlayCount.ToString());

                    if (!string.IsNullOrEmpty(sourceTracks[i].Title))
                    {
                        objValue.Add("Title", sourceTracks[i].Title);
                    }

                    if (sourceTracks[i].Length != null)
                    {
                        objValue.Add("Length", sourceTracks[i].Length.ToString());
                    }

                    objValue.Add("TotalDiscCount", sourceTracks[i].TotalDiscCount.ToString());
                    objValue.Add("TrackNumber", sourceTracks[i].TrackNumber);
                    objValue.Add("Year", sourceTracks[i].Year);

                    (resultList["Trackslist"] as List<object>).Add(objValue);
                }
            }
            catch { }
        }

        /// <summary>
        /// Both paths are resolved to full paths and compared case-insensitively. A trailing
        /// separator is added to the root so that C:\out does not accept C:\outside\x. An empty
        /// folder means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            string full = Path.GetFullPath(path);

            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the ids with commas. For example, [5, 9] gives "5,9", and an empty list gives "".
        /// </summary>
        private string GetPlaylistId(List<long> list)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < list.Count; i++)
            {
                if (i == 0)
                {
                    sb.Append(list[i].ToString());
                }
                else
                {
                    sb.Append("," + list[i].ToString());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps a category name to its Nodes value by exact string match. Any name not listed
        /// returns Category_Calendar.
        /// </summary>
        private Nodes ToNodes(string s)
        {
            if(s == "Category_Playlist"){
                return Nodes.Category_Playlist;
            }else if(s == "Category_AllMedia"){
                return Nodes.Category_AllMedia;
            }else if(s == "Category_iBooks")
            {
                return Nodes.Category_iBooks;
            }
            else if (s == "Category_Movies")
            {
               return Nodes.Category_Movies;
            }
            else if (s == "Category_Music")
            {
                return Nodes.Category_Music;
            }
            else if (s == "Category_MusicVideo")
            {
                return Nodes.Category_MusicVideo;
            }
            else if (s == "Category_HomeVideo")
            {
                return Nodes.Category_HomeVideo;
            }
            else if (s == "Category_PodCasts")
            {
                return Nodes.Category_PodCasts;
            }
            else if (s == "Category_Ringtone")
            {
                return Nodes.Category_Ringtone;
            }
            else if (s == "Category_TVShow")
            {
                return Nodes.Category_TVShow;
            }
            else if (s == "Category_VoiceMemos")
            {
                return Nodes.Category_VoiceMemos;
            }
            else if (s == "Category_Audiobook")
            {
                return Nodes.Category_Audiobook;
            }
            else if(s == "Category_FileSystem"){
                return Nodes.Category_FileSystem;
            }
            else if (s == "Category_Applications")
            {
                return Nodes.Category_Applications;
            }
            else if (s == "Category_iTunesLib")
            {
                return Nodes.Category_iTunesLib;
            }
            else if (s == "Category_iTunesU")
            {
                return Nodes.Category_iTunesU;
            }
            else if (s == "Category_Storage")
            {
                return Nodes.Category_Storage;
            }
            else if (s == "Category_Photos")
            {
                return Nodes.Category_Photos;
            }
            else if (s == "Category_Bookmark")
            {
                return Nodes.Category_Bookmark;
            }
            else if (s == "Category_Note")
            {
                return Nodes.Category_Note;
            }
            else if (s == "Category_Contact")
            {
                return Nodes.Category_Contact;
            }
            else if (s == "Category_Calendar")
            {
                return Nodes.Category_Calendar;
            }
            else { return Nodes.Category_Calendar; }
           
        }

        /// <summary>
        /// Returns the four size values as a dictionary the reply can carry, or null for a null
        /// size.
        /// </summary>
        private object ToIPodTrackSize(VelraLixClass.DataTypes.IPodTrackSize size)
        { 
            if(size != null){
                return new Dictionary<object,object>(){
                                 {"ByteCount" ,size.ByteCount},
                                 {"NewByteCount" ,size.NewByteCount},
                                 {"ReviseSize" ,size.ReviseSize},
                                 {"TrackSizeMB" ,size.TrackSizeMB}
                             };
            }
            return null;
        }

        /// <summary>
        /// Returns the category number for export encryption. Categories not listed here give 0.
        /// </summary>
        private int GetModelType(Nodes node)
        {
            int modeltype = 0;

            if (node == Nodes.Category_Movies)
            {
                modeltype = 2;
            }
            else if (node == Nodes.Category_Music)
            {
                modeltype = 1;
            }
            else if (node == Nodes.Category_PodCasts)
            {
                modeltype = 5;
            }
            else if (node == Nodes.Category_iTunesU)
            {
                modeltype = 6;
            }
            else if (node == Nodes.Category_Ringtone)
            {
                modeltype = 9;
            }
            else if (node == Nodes.Category_Audiobook)
            {
                modeltype = 8;
            }

            return modeltype;
        }
        #endregion
    }


}
