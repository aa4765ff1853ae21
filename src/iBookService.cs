/*
 * Handles command messages from the companion app for books and audio items on a connected device.
 * Each call to ReadMessage receives one dictionary, branches on its "Command" string, runs that
 * operation against the device, and sends reply dictionaries that repeat the command and carry the
 * device's hashing serial under "Udid" and a "state" value. Listing reads items through a shared
 * IBookManager and writes artwork files. Edits, imports and deletes run a sync or delete procedure
 * and turn its events into progress replies, while the request thread waits on a ManualResetEvent
 * until a finishing handler releases it. Imports with tracks that need converting continue in
 * ConvertMediaFiles, which reports through TransferComplete; exports copy device files, zipping
 * .epub items through copyEpub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Windows.Forms;

using VelraLix;
using VelraLixTools;
using VelraLixTools.Tool;
using VelraLixTools.SysLog;
using VelraLixClass;
using VelraLixClass.CommonEnum;
using VelraLixClass.DataTypes;
using VelraLixClass.Parsers;
using VelraLixClass.Parsers.iTunesDB;
using VelraLixClass.Parsers.Recordings;
using VelraLixClass.Transfer.MediaTrans;

using VelraLix.Transfer;
using VelraLix.Transfer.PrepareData;
using VelraLixClass.Transfer.ResultData;
using VelraLixClass.Converter.ConvertTools;
using VelraLixClass.IPodDevice.FileSystems;
using VelraLixClass.Transfer.MediaOperate;

namespace MacIosService
{
    /// <summary>
    /// Request handler for one command stream. ReadMessage locks the instance while it works, so a
    /// second call on the same object waits until the first has sent its last reply. The device,
    /// Receive, HasCommand, SendData, SendErr and Close members used throughout are inherited from
    /// ServiceBase.
    /// </summary>
    public class iBookService : ServiceBase
    {
        /// <summary>
        /// Every instance takes its manager from the static accessor, so all instances work with
        /// the one manager object it returns, and book data loaded by one request is what the next
        /// request starts from.
        /// </summary>
        private IBookManager _iBookManager = GetBookManager();
        /// <summary>
        /// Backing field for GetBookManager. It is null until the first call and afterwards holds
        /// the manager that later calls return. Because it is public, outside code can also replace
        /// it.
        /// </summary>
        public static IBookManager _IBookManager;
        /// <summary>
        /// Creates the manager on the first call and returns that same object on every later call.
        /// </summary>
        public static IBookManager GetBookManager()
        {
            if (_IBookManager == null)
            {
                _IBookManager = new IBookManager();
            }
            return _IBookManager;
        }
        public iBookService()
        {

        }
        /// <summary>
        /// Filled from the manager's BookTracks during GetTracks. GetPhotoThumbnail reads it by
        /// index, so it must be assigned before any thumbnail of the same pass is written.
        /// </summary>
        List<Track> _sourceTracks = new List<Track>();
       
        
       
        /// <summary>
        /// Handles one request per call. A message that is not a dictionary, or one HasCommand
        /// rejects, is ignored with no reply. Any SystemException thrown while handling is logged,
        /// sent through SendErr, and followed by Close. This includes parse, cast, index and
        /// key-lookup failures from a malformed request.
        /// </summary>
        public override void ReadMessage()
        {
            lock (this)
            {
                try
                {
                    
                    Dictionary<object, object> _value = Receive() as Dictionary<object, object>;
                    // Only a dictionary that passes HasCommand is handled; everything else falls
                    // through silently.
                    if (_value != null && HasCommand(_value))
                    {
                        // The command text is matched below with exact, case-sensitive
                        // comparisons, and a value that matches none of them gets no reply.
                        // Replies repeat the same spellings, including UpdteTracks, so the client
                        // must send and expect these strings exactly as written.
                        string command = _value["Command"].ToString();

                        if (command == "GetTracks")
                        {
                            // Directory where one PNG per listed item is written. The reply's
                            // ArtworkPath carries only the file name, so the client has to join it
                            // with this same directory.
                            string artworkFolder = _value["ArtworkPath"].ToString();
                            // Listing reply; its Trackslist entry is the list filled in the loop
                            // below.
                            Dictionary<object, object> reply = new Dictionary<object, object>();
                            reply.Add("Command", "GetTracks");
                            reply.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            // The shared manager is bound to the current device and reloaded on
                            // every listing, so the reply reflects the device at the time of this
                            // request rather than an earlier load.
                            _iBookManager.initIBookManager(device);
                            _iBookManager.RefreshBooksData();
                            List<object> trackList = new List<object>();
                            reply["Trackslist"] = trackList;
                            _sourceTracks = _iBookManager.BookTracks;
                            for (int k = 0; k < _sourceTracks.Count; k++)
                            {
                                // Items whose media type, read as an int, equals this value are
                                // left out of both the reply list and the artwork export.
                                if ((int)_sourceTracks[k].MediaType != 1048577)
                                {
                                    Dictionary<object, object> _objValue = new Dictionary<object, object>();
                                    // FileIsExist is true only when the new byte count is above
                                    // zero, so an entry with size zero is reported to the client
                                    // as missing.
                                    _objValue.Add("FileIsExist", _sourceTracks[k]._NewfileSize != null && _sourceTracks[k]._NewfileSize.NewByteCount > 0);
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].FilePath))
                                    {
                                        _objValue.Add("FilePath", _sourceTracks[k].FilePath);
                                    }
                                    // The size goes out as a nested dictionary built by
                                    // ToIPodTrackSize.
                                    if (_sourceTracks[k]._NewfileSize != null)
                                    {
                                        _objValue.Add("IPodTrackSize", ToIPodTrackSize(_sourceTracks[k]._NewfileSize));
                                    }
                                    _objValue.Add("IsShow", _sourceTracks[k].IsShow);
                                    _objValue.Add("PlayCount", _sourceTracks[k].PlayCount.ToString());
                                    _objValue.Add("IsPurchaseFile", _sourceTracks[k].IsPurchaseFile);
                                    _objValue.Add("PersistentID", _sourceTracks[k].PersistentID.ToString());
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].PackageHash))
                                    {
                                        _objValue.Add("PackageHash", _sourceTracks[k].PackageHash);
                                    }
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].Album))
                                    {
                                        _objValue.Add("Album", _sourceTracks[k].Album);
                                    }
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].AlbumArtist))
                                    {
                                        _objValue.Add("AlbumArtist", _sourceTracks[k].AlbumArtist);
                                    }
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].Artist))
                                    {
                                        _objValue.Add("Artist", _sourceTracks[k].Artist);
                                    }
                                    // ArtworkPath is the file name GetPhotoThumbnail writes,
                                    // PersistentID plus .png. It is added whether or not artwork
                                    // bytes exist for the item, so the named file may not be
                                    // present.
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].PersistentID.ToString()))
                                    {
                                        _objValue.Add("ArtworkPath", _sourceTracks[k].PersistentID.ToString() + ".png");
                                    }
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].Comment))
                                    {
                                        _objValue.Add("Comment", _sourceTracks[k].Comment);
                                    }
                                    // Numeric fields are added unconditionally, while text fields
                                    // are only added when non-empty. The client must therefore
                                    // treat a missing text key as empty.
                                    _objValue.Add("AudioChannels", _sourceTracks[k].AudioChannels);
                                    _objValue.Add("Bitrate", _sourceTracks[k].Bitrate);
                                    _objValue.Add("BookmarkTime", _sourceTracks[k].BookmarkTime);
                                    _objValue.Add("BookSize", _sourceTracks[k].BookSize);

                                    if (!string.IsNullOrEmpty(_sourceTracks[k].Composer))
                                    {
                                        _objValue.Add("Composer", _sourceTracks[k].Composer);
                                    }
                                    // Only the DateTime member of each date value is placed in the
                                    // reply.
                                    _objValue.Add("DateAdded", _sourceTracks[k].DateAdded.DateTime);
                                    _objValue.Add("DateLastModified", _sourceTracks[k].DateLastModified.DateTime);
                                    _objValue.Add("DateLastPlayed", _sourceTracks[k].DateLastPlayed.DateTime);
                                    _objValue.Add("DBId", _sourceTracks[k].DBId);
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].DescriptionText))
                                    {
                                        _objValue.Add("DescriptionText", _sourceTracks[k].DescriptionText);
                                    }
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].DeviceArtworkPath))
                                    {
                                        _objValue.Add("DeviceArtworkPath", _sourceTracks[k].DeviceArtworkPath);
                                    }

                                    if (!string.IsNullOrEmpty(_sourceTracks[k].FileType))
                                    {
                                        _objValue.Add("FileType", _sourceTracks[k].FileType);
                                    }

                                    if (!string.IsNullOrEmpty(_sourceTracks[k].Genre))
                                    {
                                        _objValue.Add("Genre", _sourceTracks[k].Genre);
                                    }
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].GUID))
                                    {
                                        _objValue.Add("GUID", _sourceTracks[k].GUID);
                                    }

                                    _objValue.Add("IsDirty", _sourceTracks[k].IsDirty);
                                    _objValue.Add("MediaTypeName", _sourceTracks[k].MediaType.ToString());
                                    _objValue.Add("SampleRate", _sourceTracks[k].SampleRate.ToString());
                                    // Playlist ids travel as one comma-separated string; for
                                    // example, ids 5 and 9 become "5,9".
                                    _objValue.Add("PlaylistPids", GetPlaylistId(_sourceTracks[k].PlaylistPids));
                                    if (!string.IsNullOrEmpty(_sourceTracks[k].Title))
                                    {
                                        _objValue.Add("Title", _sourceTracks[k].Title);
                                    }
                                    if (_sourceTracks[k].Length != null)
                                    {
                                        _objValue.Add("Length", _sourceTracks[k].Length.ToString());
                                    }
                                    _objValue.Add("TotalDiscCount", _sourceTracks[k].TotalDiscCount.ToString());
                                    _objValue.Add("TrackNumber", _sourceTracks[k].TrackNumber);
                                    _objValue.Add("Year", _sourceTracks[k].Year);
                                    trackList.Add(_objValue);
                                    // The index k is passed rather than the track, so the
                                    // thumbnail is read from _sourceTracks at the same position as
                                    // the entry just added.
                                    this.GetPhotoThumbnail(artworkFolder, k);
                                }
                            }
                            // The reply is sent once, after every item has been processed. Close
                            // is called only when SendData returns true; otherwise this branch
                            // ends without closing.
                            bool sent = SendData(reply);
                            if (sent)
                            {
                                Close();
                            }
                        }
                        else if (command == "UpdteTracks")
                        {
                            // Brief pause before the device work starts; the add and delete
                            // branches begin with the same 300 ms delay.
                            Thread.Sleep(300);
                            // Keeps this thread, and with it the instance lock, blocked after the
                            // sync starts until one of the finishing handlers below calls Set.
                            ManualResetEvent finished = new ManualResetEvent(false);
                            // dbidlist is an array of dictionaries. Each entry must carry DBId and
                            // may carry any of the editable fields handled below; only fields
                            // present in an entry are changed.
                            object[] _temobj = _value["dbidlist"] as object[];
                            // nodes is a category name converted through ToNodes; unrecognised
                            // names become Category_Calendar.
                            Nodes _nodes = ToNodes(_value["nodes"].ToString());
                            List<Track> _updatelist = new List<Track>();
                            for (int i = 0; i < _temobj.Length; i++)
                            {
                                // Each requested DBId is searched for in the device's track list.
                                // The break after a match ends the search for that request entry,
                                // and an id with no match is skipped.
                                for (int j = 0; j < device.Tracks.Count; j++)
                                {
                                    Dictionary<object, object> _tempdic = (_temobj[i] as Dictionary<object, object>);
                                    // DBId must be numeric text; anything else makes long.Parse
                                    // throw, which ends the request in the outer catch.
                                    long dbid = long.Parse(_tempdic["DBId"].ToString());
                                    if (dbid == device.Tracks[j].DBId)
                                    {
                                        device.Tracks[j].IsUpdate = true;
                                        _updatelist.Add(device.Tracks[j]);

                                        if (_tempdic.ContainsKey("Year"))
                                        {
                                            // Year must be a plain unsigned number. Text such as
                                            // "abc" or "-1" makes uint.Parse throw, which ends the
                                            // whole request through the outer catch.
                                            device.Tracks[j].Year = uint.Parse(_tempdic["Year"].ToString());
                                        }
                                        if (_tempdic.ContainsKey("Title"))
                                        {
                                            device.Tracks[j].Title = _tempdic["Title"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("Album"))
                                        {
                                            device.Tracks[j].Album = _tempdic["Album"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("Artist"))
                                        {
                                            device.Tracks[j].Artist = _tempdic["Artist"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("AlbumArtist"))
                                        {
                                            device.Tracks[j].AlbumArtist = _tempdic["AlbumArtist"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("Comment"))
                                        {
                                            device.Tracks[j].Comment = _tempdic["Comment"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("Genre"))
                                        {
                                            device.Tracks[j].Genre = _tempdic["Genre"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("Composer"))
                                        {
                                            device.Tracks[j].Composer = _tempdic["Composer"].ToString();
                                        }
                                        if (_tempdic.ContainsKey("ArtworkPath"))
                                        {
                                            // ArtworkPath here is a path supplied by the client
                                            // for new artwork; it is set on the track and passed
                                            // to the update sync with the other fields.
                                            device.Tracks[j].ArtworkPath = _tempdic["ArtworkPath"].ToString();
                                        }
                                        break;
                                    }
                                }
                            }
                            // When no requested id matched a device track, the branch ends without
                            // sending any reply or starting a sync.
                            if (_updatelist.Count > 0)
                            {
                                // Update sync over the matched tracks, with the category passed as
                                // its enum name. The handlers below forward each sync event to the
                                // client under the UpdteTracks command.
                                AirSync _airsync = new AirSync(device, _updatelist, SyncCtrType.AIRSYNC_UPDATEFILEINFO, _nodes.ToString(), true);
                                // A sync configuration error ends the wait. Codes -2 and -1 get
                                // fixed texts; any other code is sent with state SyncCigError and
                                // no msg key.
                                _airsync.SyncCigErrorMsgEvent += delegate(int errorCode)
                                {
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "SyncCigError");
                                    if (errorCode == -2)
                                    {
                                        ReturnValue.Add("msg", "Import failed, please make sure your network connection is working.");
                                    }
                                    else if (errorCode == -1)
                                    {
                                        ReturnValue.Add("msg", "Import failed, please contact us for a solution.");
                                    }
                                    SendData(ReturnValue);
                                    finished.Set();
                                };
                                // Import-preparation state is read here only to add its queued
                                // conversion and app counts to the file total.
                                PrepareImport _pri = PrepareImport.getInstence();

                                int _totalCount = 0;
                                // The total is the transferred-file count plus queued conversions
                                // plus queued apps; for example, 3 files, 1 conversion and 0 apps
                                // give 4. A total of 0 releases the wait immediately instead of
                                // waiting for a completion event.
                                _airsync.TransferFileCountEvent += delegate(double transCount)
                                {
                                    _totalCount = (int)transCount + _pri.ConvertTracks.Count + _pri.TransApps.Count;
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "TransferFileCount");
                                    ReturnValue.Add("TransCount", _totalCount);
                                    SendData(ReturnValue);
                                    if (_totalCount == 0)
                                    {
                                        finished.Set();
                                    }
                                };

                                // Forwards the name of the current transfer phase under the Type
                                // key.
                                _airsync.CurrentTransferTypeEvent += delegate(string typeName)
                                {
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "CurrentTransferType");
                                    ReturnValue.Add("Type", typeName.ToString());
                                    SendData(ReturnValue);
                                };
                                // Uses the same state as the phase event but puts fixed text under
                                // msg instead of Type, so the client has to check which key is
                                // present.
                                _airsync.StartProgressEvent += delegate()
                                {
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "CurrentTransferType");
                                    ReturnValue.Add("msg", "Transferring Media");
                                    SendData(ReturnValue);
                                };
                                // Per-file progress text is resolved through GetMessageText. A
                                // listed id such as ImportSync_id_20 is sent as its English text;
                                // any other id is sent as itself, formatted with parms when there
                                // are any.
                                _airsync.FileProgressMessageEvent += delegate(string messID, object[] parms)
                                {
                                    string messageInfo = GetMessageText(messID, parms);
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "FileProgress");
                                    ReturnValue.Add("msg", messageInfo);
                                    SendData(ReturnValue);
                                };
                                // A file error ends the operation from this thread's point of
                                // view. State off is sent with the resolved text and the wait is
                                // released, so later sync events are no longer awaited.
                                _airsync.FileErrorMessageEvent += delegate(string messID, object[] parms)
                                {


                                    string messageInfo = GetMessageText(messID, parms);
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("msg", messageInfo);
                                    ReturnValue.Add("state", "off");
                                    SendData(ReturnValue);
                                    finished.Set();
                                };
                                // Counter captured by the total-progress handler; it starts at
                                // zero for each request.
                                int _currCount = 0;
                                _airsync.FileTotalProgressMessageEvent += delegate(string messID, object[] parms)
                                {
                                    _currCount++;

                                    // The percentage is count / total * 100, rounded to four
                                    // decimals. For example, the 3rd event of 4 gives 75, and the
                                    // 1st of 3 gives 33.3333. _totalCount is whatever the last
                                    // TransferFileCount event set.
                                    double percent = Math.Round((double)_currCount / _totalCount * 100, 4);
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "FileTotalProgress");
                                    ReturnValue.Add("num", percent);
                                    SendData(ReturnValue);
                                };
                                _airsync.ProgressFileNameEvent += delegate(string fileName)
                                {
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "ProgressFileName");
                                    ReturnValue.Add("fileName", fileName);
                                    SendData(ReturnValue);
                                };
                                // The client receives the state spelled FrackCreateCompleted. The
                                // title comes from casting the event argument to Track.
                                _airsync.TrackCreateCompletedEvent += delegate(object track)
                                {
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "FrackCreateCompleted");
                                    ReturnValue.Add("Title", (track as Track).Title);
                                    SendData(ReturnValue);

                                };
                                // On success, the sync's updated tracks are serialized into
                                // Trackslist through GetTracksObj before the state ok reply, and
                                // then the wait is released.
                                _airsync.FileProgressCompleteEvent += delegate(string messID, object[] parms)
                                {
                                    Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                    GetTracksObj(ReturnValue, _airsync.UpdsteTracks);
                                    ReturnValue.Add("Command", "UpdteTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "ok");
                                    SendData(ReturnValue);
                                    finished.Set();
                                };
                                // StartTransfer runs only when PrepareData returns true. The
                                // thread then waits for a handler to call Set, and Close follows
                                // once it is released.
                                if (_airsync.PrepareData())
                                {
                                    _airsync.StartTransfer();
                                }
                                finished.WaitOne();
                                Close();
                            }
                        }
                        else if (command == "AddTracks")
                        {
                            Thread.Sleep(300);
                            // As in the update branch, this event keeps the request thread, and
                            // the instance lock, blocked until a finishing handler sets it.
                            ManualResetEvent finished = new ManualResetEvent(false);

                            Nodes _nodes = ToNodes(_value["nodes"].ToString());
                            long _playListid = 0;
                            if (_value.ContainsKey("Playid"))
                            {
                                // Playid must arrive as a boxed long. The unboxing cast throws
                                // InvalidCastException for a boxed int or a string, and the outer
                                // catch reports it. A missing key or 0 means a plain import with
                                // no playlist.
                                _playListid = (long)_value["Playid"];
                            }
                            PrepareImport _pri = PrepareImport.getInstence();
                            // Import state is initialised for this device and category before any
                            // paths are queued. The Prepare calls below fill PrepareTracks, which
                            // the sync then takes.
                            _pri.InitPrepareData(device, _nodes);

                            // path is an array of local file paths; each element is turned into
                            // text with ToString.
                            object[] _temobj = _value["path"] as object[];
                            string[] _drpathlist = new string[_temobj.Length];
                            for (int i = 0; i < _temobj.Length; i++)
                            {
                                _drpathlist[i] = _temobj[i].ToString();
                            }
                            // With a playlist id, every path is queued under that single id,
                            // passed as text. Artwork paths are not used on this route.
                            if (_playListid != 0)
                            {
                                Dictionary<string, List<string>> playlistTrackDic = new Dictionary<string, List<string>>();
                                List<string> pathList = _drpathlist.ToList();
                                playlistTrackDic.Add(_playListid.ToString(), pathList);
                                _pri.PrepareImportPlaylist(playlistTrackDic);//在这里准备播放列表数据
                            }
                            else
                            {
                                // The key is spelled ArtWorkpath in this request, unlike
                                // ArtworkPath elsewhere.
                                if (!_value.ContainsKey("ArtWorkpath"))
                                {
                                    _pri.PrepareImportTracks(_drpathlist);
                                }
                                else
                                {
                                    // The artwork paths form a second array passed next to the
                                    // file paths; how the two are paired is left to
                                    // PrepareImportTracks.
                                    object[] _art = _value["ArtWorkpath"] as object[];
                                    string[] _artdrpathlist = new string[_art.Length];
                                    for (int i = 0; i < _art.Length; i++)
                                    {
                                        _artdrpathlist[i] = _art[i].ToString();
                                    }
                                    _pri.PrepareImportTracks(_drpathlist, _artdrpathlist);//在准备歌曲数据
                                }
                            }

                            // Import sync over the queued tracks. The playlist id is passed
                            // through, and is 0 when none was given.
                            AirSync iProgress = new AirSync(device, SyncCtrType.AIRSYNC_IMPORTFILE, _nodes, _pri.PrepareTracks, _playListid);
                            iProgress.SyncCigErrorMsgEvent += delegate(int errorCode)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "SyncCigError");
                                if (errorCode == -2)
                                {
                                    ReturnValue.Add("msg", "Import failed, please make sure your network connection is working.");
                                }
                                else if (errorCode == -1)
                                {
                                    ReturnValue.Add("msg", "Import failed, please contact us for a solution.");
                                }
                                SendData(ReturnValue);
                                finished.Set();
                            };


                            // Fetched again through getInstence. The closures below read its
                            // conversion, app and prepared-track collections when the events fire,
                            // not when they are attached.
                            PrepareImport _pri1 = PrepareImport.getInstence();
                            int _totalCount = 0;
                            // Same total as in the update branch, using this request's preparation
                            // state: transferred files plus queued conversions plus queued apps.
                            iProgress.TransferFileCountEvent += delegate(double transCount)
                            {
                                _totalCount = (int)transCount + _pri1.ConvertTracks.Count + _pri1.TransApps.Count;
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "TransferFileCount");
                                ReturnValue.Add("TransCount", _totalCount);
                                SendData(ReturnValue);
                                if (_totalCount == 0)
                                {
                                    finished.Set();
                                }
                            };

                            iProgress.CurrentTransferTypeEvent += delegate(string typeName)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "CurrentTransferType");
                                ReturnValue.Add("Type", typeName.ToString());
                                SendData(ReturnValue);
                            };
                            iProgress.StartProgressEvent += delegate
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "CurrentTransferType");
                                ReturnValue.Add("msg", "Transferring Media");
                                SendData(ReturnValue);
                            };
                            iProgress.FileProgressMessageEvent += delegate(string messID, object[] parms)
                            {
                                string messageInfo = GetMessageText(messID, parms);
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "FileProgress");
                                ReturnValue.Add("msg", messageInfo);
                                SendData(ReturnValue);
                            };
                            iProgress.FileErrorMessageEvent += delegate(string messID, object[] parms)
                            {
                                string messageInfo = GetMessageText(messID, parms);
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("msg", messageInfo);
                                ReturnValue.Add("state", "off");
                                SendData(ReturnValue);
                                finished.Set();
                            };
                            int _currCount = 0;
                            // Same four-decimal percentage as the update branch, counted from this
                            // request's own counter.
                            iProgress.FileTotalProgressMessageEvent += delegate(string messID, object[] parms)
                            {
                                _currCount++;

                                double percent = Math.Round((double)_currCount / _totalCount * 100, 4);
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "FileTotalProgress");
                                ReturnValue.Add("num", percent);
                                SendData(ReturnValue);
                            };
                            iProgress.ProgressFileNameEvent += delegate(string fileName)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "ProgressFileName");
                                ReturnValue.Add("fileName", fileName);
                                SendData(ReturnValue);
                            };
                            iProgress.TrackCreateCompletedEvent += delegate(object track)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "AddTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "FrackCreateCompleted");
                                ReturnValue.Add("Title", (track as Track).Title);
                                SendData(ReturnValue);
                            };
                            // The imported tracks are serialized first. The prepared tracks and
                            // playlists are then cleared so that a later import starts empty.
                            iProgress.FileProgressCompleteEvent += delegate(string messID, object[] parms)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                this.GetTracksObj(ReturnValue, iProgress.AddTracks);
                                _pri1.PrepareTracks.Clear();
                                _pri1.PreparePlaylists.Clear();
                                if (_pri1.TransApps.Count > 0)
                                {
                                    finished.Set();
                                }
                                else if (_pri1.ConvertTracks.Count > 0)
                                {
                                    // Queued conversions hand over to ConvertMediaFiles, whose
                                    // replies carry the AddTracks command.
                                    this.ConvertMediaFiles(false, "AddTracks");
                                    finished.Set();
                                }
                                else
                                {
                                    // With no queued apps or conversions, the branch sends ok with
                                    // the imported track list and releases the wait.
                                    ReturnValue.Add("Command", "AddTracks");
                                    ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ReturnValue.Add("state", "ok");
                                    SendData(ReturnValue);
                                    finished.Set();
                                }
                            };
                            // This sync starts through startProgress, unlike the update branch,
                            // which calls PrepareData and StartTransfer itself.
                            iProgress.startProgress();
                            finished.WaitOne();
                            Close();
                        }
                        else if (command == "DeleteTracks")
                        {
                            Thread.Sleep(300);
                            ManualResetEvent finished = new ManualResetEvent(false);

                            // dbidlist is one comma-separated string here; for example, "12,40"
                            // gives two ids. Pathlist, when present, is split the same way.
                            string[] _temobj = _value["dbidlist"].ToString().Split(',');
                            string[] _pathlist = null;

                            if (_value.ContainsKey("Pathlist"))
                            {
                                _pathlist = _value["Pathlist"].ToString().Split(',');
                            }
                            Nodes _nodes = ToNodes(_value["nodes"].ToString());
                            List<Track> _deletelist = new List<Track>();
                            // Voice memos are deleted by id and path. Each id must parse as an int
                            // and needs a Pathlist entry at the same position. A repeated id makes
                            // Dictionary.Add throw ArgumentException, and a shorter or missing
                            // Pathlist raises an index or null error; both end in the outer catch.
                            if (_nodes == Nodes.Category_VoiceMemos)
                            {
                                /*删除录音*/
                                Dictionary<int, string> dic = new Dictionary<int, string>();
                                for (int i = 0; i < _temobj.Length; i++)
                                {
                                    // Stub tracks carry only the id and the voice-memo type, which
                                    // is all the DeleteTrack procedure receives for recordings.
                                    _deletelist.Add(new Track() { DBId = long.Parse(_temobj[i]), MediaType = MediaType.VoiceMemo });
                                    dic.Add(int.Parse(_temobj[i]), _pathlist[i]);
                                }
                                // The recordings are removed here first. The stub tracks built
                                // above then go through the DeleteTrack procedure for the same
                                // ids.
                                RecordingFile.GetRecordingFile(device).DeleteRecording(device.iPhoneObject, dic);
                            }
                            else
                            {
                                // Other categories add every device track that matches each id.
                                // There is no break, so an id listed twice adds the same track
                                // twice.
                                for (int i = 0; i < _temobj.Length; i++)
                                {
                                    for (int j = 0; j < device.Tracks.Count; j++)
                                    {
                                        if (long.Parse(_temobj[i]) == device.Tracks[j].DBId)
                                        {
                                            _deletelist.Add(device.Tracks[j]);
                                        }
                                    }
                                }
                            }
                            // With nothing to delete, the branch replies off and returns at once,
                            // without creating a procedure.
                            if (_deletelist.Count <= 0)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "DeleteTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "off");
                                SendData(ReturnValue);
                                return;
                            }
                            AbstractProcedure _deltrack = new DeleteTrack(device, _deletelist, _nodes.ToString());
                            // A procedure error sends state off with the resolved text and
                            // releases the wait.
                            _deltrack.ProcedureErrorEvent += delegate(string messID, object[] parms)
                            {
                                string messageInfo = GetMessageText(messID, parms);
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "DeleteTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "off");
                                ReturnValue.Add("msg", messageInfo);
                                SendData(ReturnValue);
                                finished.Set();
                            };

                            // Intermediate messages are forwarded without ending the wait.
                            _deltrack.ProcedureMessageEvent += delegate(string messID, object[] parms)
                            {
                                string messageInfo = GetMessageText(messID, parms);
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "DeleteTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "ProcedureMessage");
                                ReturnValue.Add("msg", messageInfo);
                                SendData(ReturnValue);
                            };
                            // The event's arguments are not read; the client gets the same fixed
                            // error text, and the wait ends.
                            _deltrack.ProductLimitShowEvent += (IPod pod, string shareDialogName) =>
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "DeleteTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "off");
                                ReturnValue.Add("msg", "Delete Track Error.");
                                SendData(ReturnValue);
                                finished.Set();
                            };
                            
                            // Completion sends state ok and releases the wait; Close follows after
                            // WaitOne returns.
                            _deltrack.ProcedureCompeleteEvent += delegate(string messID, object[] parms)
                            {
                                Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                                ReturnValue.Add("Command", "DeleteTracks");
                                ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ReturnValue.Add("state", "ok");
                                SendData(ReturnValue);
                                finished.Set();
                            };
                            _deltrack.StartProcedure();
                            finished.WaitOne();
                            Close();
                        }
                        else if (command == "ExportTracks")
                        {
                            // The export reply gathers two parallel lists. pathList holds each
                            // written local path, and DBId holds the key of that item's first
                            // entry, in the same order.
                            Dictionary<object, object> value = new Dictionary<object, object>();
                            value.Add("Command", "ExportTracks");
                            value["pathList"] = new List<object>();
                            value["DBId"] = new List<object>();
                            // source maps an output base name to a dictionary whose first and last
                            // entries matter. One holds the device path and the other the file
                            // length, and their order is detected per item below.
                            Dictionary<object, object> sources = _value["source"] as Dictionary<object, object>;
                            string desPath = _value["destination"].ToString();
                            // Progress handler for plain file copies. It is attached to the device
                            // file system only around each copy and removed afterwards, so it does
                            // not fire for other copies or stack up across items.
                            FileCopyProgressHandler copyProgress = delegate(long fileLength, long bytesTransferred, int byteCopy)
                            {
                                Dictionary<object, object> filevalue = new Dictionary<object, object>();

                                filevalue.Add("Command", "ExportTracks");
                                filevalue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                filevalue.Add("byteCopy", byteCopy.ToString());
                                filevalue.Add("fileLength", fileLength.ToString());
                                filevalue.Add("state", "FileCopy");
                                SendData(filevalue);
                            };
                            foreach (KeyValuePair<object, object> item in sources)
                            {
                                Dictionary<object, object> itemInfo = item.Value as Dictionary<object, object>;
                                // The first candidate target is the destination folder, the key,
                                // and the extension of the device path: the first entry's value,
                                // or the last one's when the last is not a positive length.
                                long lastLength;
                                string devicePath = (long.TryParse(itemInfo.Last().Value.ToString(), out lastLength) && lastLength > 0 ? itemInfo.First() : itemInfo.Last()).Value.ToString();
                                string targetPath = Path.Combine(desPath, item.Key + Path.GetExtension(devicePath));

                                if (!File.Exists(targetPath))
                                {
                                    //要复制本地的路径
                                    string localPath = string.Empty;
                                    device.FileSystem.FileCopyProgress += copyProgress;
                                    try
                                    {
                                        long epubFileLength = 0;
                                        // If the last value parses to a positive length, the first
                                        // value is the device path and the last is the length;
                                        // otherwise the roles are swapped. For example, first
                                        // "/Books/a.epub" with last "2048", and first "2048" with last
                                        // "/Books/a.epub", both copy /Books/a.epub with length 2048.
                                        long.TryParse(itemInfo.Last().Value.ToString(), out epubFileLength);
                                        if (epubFileLength > 0)
                                        {
                                            localPath = Path.Combine(desPath, item.Key + Path.GetExtension(itemInfo.First().Value.ToString()));
                                            copyEpub(itemInfo.First().Value.ToString(), localPath, long.Parse(itemInfo.Last().Value.ToString()));
                                        }
                                        else
                                        {
                                            localPath = Path.Combine(desPath, item.Key + Path.GetExtension(itemInfo.Last().Value.ToString()));
                                            copyEpub(itemInfo.Last().Value.ToString(), localPath, long.Parse(itemInfo.First().Value.ToString()));
                                        }
                                    }
                                    finally
                                    {
                                        device.FileSystem.FileCopyProgress -= copyProgress;
                                    }
                                    (value["pathList"] as List<object>).Add(localPath);
                                    (value["DBId"] as List<object>).Add(itemInfo.First().Key);
                                }
                                else
                                {
                                    // When the target already exists, numbered names are tried
                                    // from (0) upwards until a free one is found. With Book.epub
                                    // and Book(0).epub both taken, the file is written as
                                    // Book(1).epub, and existing files are never overwritten.
                                    int count = 0;
                                    while (true)
                                    {
                                        string localPath = string.Empty;
                                        long epubFileLength = 0;
                                        long.TryParse(itemInfo.Last().Value.ToString(), out epubFileLength);
                                        if (epubFileLength > 0)
                                        {
                                            localPath = Path.Combine(desPath, item.Key + "(" + count + ")" + Path.GetExtension(itemInfo.First().Value.ToString()));
                                        }
                                        else
                                        {
                                            localPath = Path.Combine(desPath, item.Key + "(" + count + ")" + Path.GetExtension(itemInfo.Last().Value.ToString()));
                                        }
                                        if (!File.Exists(localPath))
                                        {
                                            // Here the path and id are recorded before the copy. A
                                            // SystemException from the copy sends state off with
                                            // its message, together with the lists collected so
                                            // far, then closes and skips any remaining items.
                                            try
                                            {
                                                (value["pathList"] as List<object>).Add(localPath);
                                                (value["DBId"] as List<object>).Add(itemInfo.First().Key);
                                                device.FileSystem.FileCopyProgress += copyProgress;
                                                try
                                                {
                                                    if (epubFileLength > 0)
                                                    {
                                                        copyEpub(itemInfo.First().Value.ToString(), localPath, long.Parse(itemInfo.Last().Value.ToString()));
                                                    }
                                                    else
                                                    {
                                                        copyEpub(itemInfo.Last().Value.ToString(), localPath, long.Parse(itemInfo.First().Value.ToString()));
                                                    }
                                                }
                                                finally
                                                {
                                                    device.FileSystem.FileCopyProgress -= copyProgress;
                                                }
                                            }
                                            catch (SystemException ex)
                                            {
                                                value.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                value.Add("state", "off");
                                                value.Add("msg", ex.Message);
                                                SendData(value);
                                                Close();
                                                return;
                                            }
                                            break;
                                        }
                                        count++;
                                    }
                                }
                            }
                            // Reached after every item has been copied; both lists go out with
                            // state ok in a single reply.
                            value.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            value.Add("state", "ok");
                            SendData(value);

                            Close();
                        }
                    }
                }
                catch (SystemException ex)
                {
                    // Exceptions that do not derive from SystemException are not caught here and
                    // leave this method.
                    LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    SendErr(ex.Message);
                    Close();
                }
            }
        }

        /// <summary>
        /// Returns the Windows Forms startup folder, or the app domain's base directory when that
        /// lookup throws or gives an empty string. Failures are only logged, so the result can be
        /// empty.
        /// </summary>
        public string GetStartupPath()
        {
            string path = string.Empty;
            try
            {
                path = Application.StartupPath;
            }
            catch (Exception)
            {
                LogMessager.WriteInfo("Application.StartupPath Error!");
            }
            if (string.IsNullOrEmpty(path))
            {
                try
                {
                    path = AppDomain.CurrentDomain.BaseDirectory;
                }
                catch (Exception)
                {
                    LogMessager.WriteInfo("AppDomain.CurrentDomain.BaseDirectory Error!");
                }
            }
            return path;
        }
        /// <summary>
        /// Returns true when a file named exactly ffmpeg, with no extension added, exists in the
        /// startup folder. ConvertMediaFiles converts only when this holds.
        /// </summary>
        private bool CheckNeedConvert()
        {
            string binpath = GetStartupPath();
            binpath = Path.Combine(binpath, "ffmpeg");
            if (File.Exists(binpath))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Continues an import whose preparation state still holds tracks to convert. The
        /// converter's events are forwarded to the client under cmdname, and conversion writes into
        /// a per-device temp folder. When nothing ends up queued, or there were no conversion
        /// tracks at all, a TransferComplete reply is sent at once.
        /// </summary>
        private void ConvertMediaFiles(bool isRingtone, string cmdname)
        {
            PrepareImport _prinfo = PrepareImport.getInstence();
            if (_prinfo.ConvertTracks != null && _prinfo.ConvertTracks.Count > 0)
            {
                // Without the ffmpeg file, each conversion track's file name is recorded as a
                // failure in ResultDataManager, and the method returns with no reply to the
                // client.
                if (!CheckNeedConvert())
                {
                    foreach (NewTrack track in _prinfo.ConvertTracks)
                    {
                        string fname = Path.GetFileName(track.FilePath);
                        ResultDataManager _resultdm = ResultDataManager.getInstence();
                        _resultdm.AddFailedToCollection(fname);
                    }
                    return;
                }
                MediaConverter mediaCv = MediaConverter.getInstence();
                for (int i = 0; i < _prinfo.ConvertTracks.Count; i++)
                {
                    NewTrack track = _prinfo.ConvertTracks[i];
                    if (!mediaCv.CreateConvertInfo(track.FilePath, _prinfo.SupportVideoConvert,
                        _prinfo.SupportAudioConvert, _prinfo.SupportVideo, _prinfo.SupportAudio))
                    {
                    }
                   
                }
                 // Whether anything was queued is decided from the length of ConvertDescrQueue
                 // after all tracks have been offered.
                 if (mediaCv.ConvertDescrQueue.Length > 0)
                    {
                        // The progress text is "Converting " plus the file name and the
                        // single-file percentage. For example, file a.flac at 42.5 gives
                        // "Converting a.flac 42.5%". The total-progress values are not sent.
                        mediaCv.EncodeProgressEvent += delegate(string FileName, long CurrItemDateTime,
               long CurrItemTotalDateTime, long CurrDateTime, long TotalDateTime,
               double SingleProgressValue, double TotalProgressValue)
                        {
                            string messageInfo = FileName + " " + SingleProgressValue + "%";
                            string info = "Converting {0}";

                            Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                            ReturnValue.Add("Command", cmdname);
                            ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            ReturnValue.Add("state", "EncodeProgress");
                            ReturnValue.Add("msg", string.Format(info, messageInfo));
                            SendData(ReturnValue);
                        };
                        mediaCv.EncodeProgressMessageEvent += delegate(string fileName)
                        {
                            Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                            ReturnValue.Add("Command", cmdname);
                            ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            ReturnValue.Add("state", "EncodeProgressMessage");
                            ReturnValue.Add("msg", fileName);
                            SendData(ReturnValue);
                        };
                        // Converter pop-up messages are resolved like sync messages and sent with
                        // state EncodePopupEvent.
                        mediaCv.EncodePopupEvent += delegate(string messID, ErrorLevelEnum errLevel, object[] parms)
                        {
                            string messageInfo = GetMessageText(messID, parms);
                            Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
                            ReturnValue.Add("Command", cmdname);
                            ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            ReturnValue.Add("state", "EncodePopupEvent");
                            ReturnValue.Add("msg", messageInfo);
                            SendData(ReturnValue);
                        };
                        // When all encoding ends, the import state is disposed and the converter
                        // re-initialised in both cases. With output files, ConvertArtwork is
                        // copied from the PrepareImport captured at the start of this method onto
                        // the one fetched after disposal, and no reply is sent. With no output, a
                        // TransferComplete reply tagged AddTracks is sent, whatever cmdname was.
                        mediaCv.AllEncodeFinishedEvent += delegate(string messID, object[] parms)
                        {
                            MediaConverter _mediaCv = MediaConverter.getInstence();
                            if (_mediaCv.OutputPathList != null && _mediaCv.OutputPathList.Count > 0)
                            {
                                PrepareImport _prinfo1 = PrepareImport.getInstence();
                                _prinfo1.OnDispose();
                                _mediaCv.ReInit();
                                _prinfo1.ConvertArtwork = _prinfo.ConvertArtwork;
                            }
                            else
                            {
                                PrepareImport _prinfo1 = PrepareImport.getInstence();
                                _prinfo1.OnDispose();
                                _mediaCv.ReInit();
                                this.TransferComplete(messID, parms, "AddTracks");
                            }

                        };
                        // The temp folder is keyed by the device's SerialNumber, not the hashing
                        // serial used in replies, and is created when missing.
                        string serialNumber = device.DeviceInfo.SerialNumber;
                        string pathtemp = CommonTools.GetProgramTempPath(serialNumber);
                        pathtemp = Path.Combine(pathtemp, "Convert");
                        if (!Directory.Exists(pathtemp))
                        {
                            Directory.CreateDirectory(pathtemp);
                        }
                        // Old conversion thumbnails are cleared before converting. Exceptions from
                        // either call are only logged, so the client gets no error reply for them.
                        try
                        {
                            mediaCv.CleanConvertThumbnail();
                            mediaCv.ConvertMedia(pathtemp, isRingtone);
                        }
                        catch (Exception ex)
                        {
                            LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Info);
                        }

                    }
                    else
                    {
                        // Reached when no conversion entry was queued; the client is told the
                        // transfer is complete.
                        this.TransferComplete("MSG_COM_Transfer_Completed", null, "AddTracks");
                    }
            }
            else
            {
                this.TransferComplete("MSG_COM_Transfer_Completed", null, "AddTracks");
            }
        }
        /// <summary>
        /// Sends the final state TransferComplete under cmdname, with the message text resolved
        /// through GetMessageText. Callers in this class pass null parms, so the id is looked up
        /// but not formatted.
        /// </summary>
        private void TransferComplete(string messID, object[] parms, string cmdname)
        {
            string messageInfo = GetMessageText(messID, parms);
            Dictionary<object, object> ReturnValue = new Dictionary<object, object>();
            ReturnValue.Add("Command", cmdname);
            ReturnValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
            ReturnValue.Add("state", "TransferComplete");
            ReturnValue.Add("msg", messageInfo);
            SendData(ReturnValue);
        }

        /// <summary>
        /// Serializes tracks returned by a finished sync into reply["Trackslist"], replacing
        /// any list already there. Unlike the listing in ReadMessage, it always sets FileIsExist to
        /// true, takes the size from FileSize, adds LocalPath and the track's own ArtworkPath, and
        /// leaves out playlist ids and the persistent, purchase, visibility and package fields. Any
        /// exception stops the loop silently and keeps the entries built so far.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> reply, List<Track> sourceTracks)
        {
            try
            {
                reply["Trackslist"] = new List<object>();
                for (int i = 0; i < sourceTracks.Count; i++)
                {
                    Dictionary<object, object> _objValue = new Dictionary<object, object>();//歌曲信息
                    _objValue.Add("FileIsExist", true);
                    if (!string.IsNullOrEmpty(sourceTracks[i].FilePath))
                    {
                        _objValue.Add("FilePath", sourceTracks[i].FilePath);
                    }
                    if (sourceTracks[i].FileSize != null)
                    {
                        _objValue.Add("IPodTrackSize", ToIPodTrackSize(sourceTracks[i].FileSize));
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Album))
                    {
                        _objValue.Add("Album", sourceTracks[i].Album);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].AlbumArtist))
                    {
                        _objValue.Add("AlbumArtist", sourceTracks[i].AlbumArtist);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Artist))
                    {
                        _objValue.Add("Artist", sourceTracks[i].Artist);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].SrcFilePath))
                    {
                        _objValue.Add("LocalPath", sourceTracks[i].SrcFilePath);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].ArtworkPath))
                    {
                        _objValue.Add("ArtworkPath", sourceTracks[i].ArtworkPath);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Comment))
                    {
                        _objValue.Add("Comment", sourceTracks[i].Comment);
                    }
                    _objValue.Add("AudioChannels", sourceTracks[i].AudioChannels);
                    _objValue.Add("Bitrate", sourceTracks[i].Bitrate);
                    _objValue.Add("BookmarkTime", sourceTracks[i].BookmarkTime);
                    _objValue.Add("BookSize", sourceTracks[i].BookSize);
                    if (!string.IsNullOrEmpty(sourceTracks[i].Composer))
                    {
                        _objValue.Add("Composer", sourceTracks[i].Composer);
                    }
                    _objValue.Add("DateAdded", sourceTracks[i].DateAdded.DateTime);
                    _objValue.Add("DateLastModified", sourceTracks[i].DateLastModified.DateTime);
                    _objValue.Add("DateLastPlayed", sourceTracks[i].DateLastPlayed.DateTime);
                    _objValue.Add("DBId", sourceTracks[i].DBId);
                    if (!string.IsNullOrEmpty(sourceTracks[i].DescriptionText))
                    {
                        _objValue.Add("DescriptionText", sourceTracks[i].DescriptionText);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].DeviceArtworkPath))
                    {
                        _objValue.Add("DeviceArtworkPath", sourceTracks[i].DeviceArtworkPath);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].FileType))
                    {
                        _objValue.Add("FileType", sourceTracks[i].FileType);
                    }

                    if (!string.IsNullOrEmpty(sourceTracks[i].Genre))
                    {
                        _objValue.Add("Genre", sourceTracks[i].Genre);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].GUID))
                    {
                        _objValue.Add("GUID", sourceTracks[i].GUID);
                    }

                    _objValue.Add("IsDirty", sourceTracks[i].IsDirty);
                    _objValue.Add("MediaTypeName", sourceTracks[i].MediaType.ToString());
                    _objValue.Add("SampleRate", sourceTracks[i].SampleRate.ToString());
                    _objValue.Add("PlayCount", sourceTracks[i].PlayCount.ToString());
                    if (!string.IsNullOrEmpty(sourceTracks[i].Title))
                    {
                        _objValue.Add("Title", sourceTracks[i].Title);
                    }
                    if (sourceTracks[i].Length != null)
                    {
                        _objValue.Add("Length", sourceTracks[i].Length.ToString());
                    }
                    _objValue.Add("TotalDiscCount", sourceTracks[i].TotalDiscCount.ToString());
                    _objValue.Add("TrackNumber", sourceTracks[i].TrackNumber);
                    _objValue.Add("Year", sourceTracks[i].Year);
                    (reply["Trackslist"] as List<object>).Add(_objValue);
                }
            }
            catch
            {

            }

        }
        /// <summary>
        /// Id-to-text table, built on the first call and reused after that.
        /// </summary>
        Dictionary<string, string> msglist;
        /// <summary>
        /// Resolves a message id to display text. With non-null parms and a non-empty id,
        /// MSG_COM_Transfer_Result becomes MSG_Transfer_Success, a listed id becomes its text, and
        /// any other id stays as is. The result is then used as a format string when parms has
        /// elements, so "Copying {0}" with ["a.mp3"] gives "Copying a.mp3".
        /// </summary>
        public string GetMessageText(string message, params object[] parms)
        {
            // Every requested id is also written to the console.
            Console.WriteLine(message);
            if (msglist == null)
            {
                msglist = new Dictionary<string, string>();
                msglist.Add("ImportSync_id_1", "Preparing Sync, Please wait...");
                msglist.Add("ImportSync_id_20", "Preparing Transfer..");
                msglist.Add("ImportSync_id_2", "Device Preparing Data, Please wait...");
                msglist.Add("MSG_COM_Update_DataBase", "Updating database data, please wait…");
            }
            string messageInfo;
            if (parms != null && !string.IsNullOrEmpty(message))
            {
                if (message == "MSG_COM_Transfer_Result")
                {
                    messageInfo = "MSG_Transfer_Success";
                }
                else
                {
                    try
                    {
                        // A missing key throws KeyNotFoundException, which is caught so that the
                        // id itself is used.
                        messageInfo = msglist[message];
                    }
                    catch
                    {
                        messageInfo = message;
                    }
                }

                if (string.IsNullOrEmpty(messageInfo))
                {
                    messageInfo = message;
                }
                if (parms.Length > 0)
                {
                    // A result with unmatched braces makes string.Format throw FormatException,
                    // which is not caught in this method.
                    messageInfo = string.Format(messageInfo, parms);
                }
            }
            else
            {
                // Without parms, only the table lookup happens, with no formatting. A null or
                // empty id is returned unchanged.
                messageInfo = message;
                if (!string.IsNullOrEmpty(messageInfo))
                {
                    try
                    {
                        messageInfo = msglist[message];
                    }
                    catch
                    {
                        messageInfo = message;
                    }
                }
            }
            return messageInfo;
        }
        /// <summary>
        /// Maps a category name to its Nodes value by exact, case-sensitive comparison. Any text
        /// that matches no branch, including null, falls through to Category_Calendar.
        /// </summary>
        private Nodes ToNodes(string s)
        {
            if (s == "Category_Playlist")
            {
                return Nodes.Category_Playlist;
            }
            else if (s == "Category_AllMedia")
            {
                return Nodes.Category_AllMedia;
            }
            else if (s == "Category_iBooks")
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
            else if (s == "Category_FileSystem")
            {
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
            return Nodes.Category_Calendar;
        }
        /// <summary>
        ///  获取播放列表Pid
        /// </summary>
        private string GetPlaylistId(List<long> list)
        {
            // Joins the ids with commas and no spaces; for example, [5, 9] gives "5,9", and an
            // empty list gives an empty string.
            StringBuilder _sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i == 0)
                {
                    _sb.Append(list[i].ToString());
                }
                else
                {
                    _sb.Append("," + list[i].ToString());
                }
            }
            return _sb.ToString();
        }
        /// <summary>
        /// Turns a size object into a dictionary of its four fields for the reply; a null input
        /// gives null.
        /// </summary>
        private object ToIPodTrackSize(IPodTrackSize size)
        {
            if (size != null)
            {
                return new Dictionary<object, object>()
                    {
                        {"ByteCount",size.ByteCount},
                        {"NewByteCount",size.NewByteCount},
                        {"ReviseSize",size.ReviseSize},
                        {"TrackSizeMB",size.TrackSizeMB}
                    };
            }
            return null;
        }
        /// <summary>
        /// Writes the artwork bytes of _sourceTracks[i] to drpath\&lt;PersistentID&gt;.png and
        /// returns that path. Any existing file with that name is deleted first, so an item without
        /// artwork ends with no file rather than old artwork. Returns an empty string when there
        /// are no bytes or when any exception occurs; the exception is swallowed.
        /// </summary>
        internal string GetPhotoThumbnail(string drpath, int i)
        {
            try
            {
                // GetFileName keeps only the last path segment of the id text before it is joined
                // with the folder.
                string thumbnailPath = Path.Combine(drpath, Path.GetFileName(_sourceTracks[i].PersistentID.ToString() + ".png"));
                if (File.Exists(thumbnailPath))
                {
                    File.Delete(thumbnailPath);
                }
                byte[] data = _sourceTracks[i].ArtworkByteData;
                if (data == null)
                {
                    return string.Empty;
                }
                if (File.Exists(thumbnailPath))
                {
                    File.Delete(thumbnailPath);
                }
                // The file is created fresh, and the whole byte array is written in one call
                // before the stream is closed.
                using (FileStream fs = File.Create(thumbnailPath))
                {
                    fs.Write(data, 0, data.Length);
                }
                return thumbnailPath;
            }
            catch
            {

            }
            return string.Empty;
        }
        /// <summary>
        /// Copies one device item to localPath. A path ending in .epub, in any letter case, goes
        /// through DeviceZipClass.CompressDeviceFolderFiles, which writes its result to localPath.
        /// Any other path is copied with CopyFileFromDevice, and its progress reaches the client
        /// through the FileCopyProgress handler the caller attaches.
        /// </summary>
        public void copyEpub(string epubPath, string localPath, long fileLength)
        {
            string suffix = System.IO.Path.GetExtension(epubPath).ToLower();
            if (suffix == ".epub")
            {
                DeviceZipClass deviceZip = new DeviceZipClass(device);
                // Each epub progress event reports one equal share, fileLength / EpubFileCount,
                // and ignores its own byteCopy argument. With a length of 3000 and a count of 10,
                // every event sends "300".
                deviceZip.FileProcessValueEvent += delegate(double byteCopy)
                {
                    long epubFileCount = deviceZip.EpubFileCount;
                    Dictionary<object, object> filevalue = new Dictionary<object, object>();
                    filevalue.Add("Command", "ExportTracks");
                    filevalue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                    filevalue.Add("byteCopy", ((1.0 / epubFileCount) * fileLength).ToString());
                    filevalue.Add("fileLength", fileLength.ToString());
                    filevalue.Add("state", "FileCopy");
                    SendData(filevalue);
                };
                deviceZip.CompressDeviceFolderFiles(epubPath, localPath);
            }
            else
            {
                device.FileSystem.CopyFileFromDevice(epubPath, localPath);
            }
        }
    }
}
