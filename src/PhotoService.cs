/*
 * Answers photo commands from a desktop client about one connected device, each handled inside
 * ReadMessage under a lock on the service instance. A command arrives as a dictionary whose
 * "Command" entry picks a branch. GetPhoto and GetPanoramas load album and photo data through a
 * shared PhotoManager and send it back as nested dictionaries. GetThumbnail writes thumbnail files
 * and returns their paths. AddPhoto and DeletePhotosAlbum start a transfer or delete job, forward
 * its events as progress replies, and block until a completion or error handler releases a
 * ManualResetEvent. ExportPhoto and ExportPhoto1 copy device files into a local folder, choosing
 * numbered names when a file already exists.
 */
using VelraLix.Transfer.PrepareData;
using VelraLixClass;
using VelraLixClass.IPodDevice;
using VelraLixClass.IPodDevice.FileSystems;
using VelraLixClass.IPodIO.Query;
using VelraLixClass.NPlistUtil;
using VelraLixClass.Parsers.iTunesCDB.Sync;
using VelraLixClass.Parsers.Media;
using VelraLixClass.Parsers.Photo;
using VelraLixClass.Transfer.MediaOperate;
using VelraLixClass.Transfer.MediaTrans;
using VelraLixEncryptor;
using VelraLixTools;
using VelraLixTools.ProJectDecode;
using VelraLixTools.SysLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MacIosService
{
    /// <summary>
    /// 照片信息列表
    /// </summary>
    public class PhotoService : ServiceBase
    {
        /// <summary>
        /// Holds the one lazily created PhotoManager; GetPhotoManager fills it on first use, so
        /// every PhotoService instance works on the same manager and its loaded data.
        /// </summary>
        public static PhotoManager _PhotoManager = null;
        /// <summary>
        /// Set from the shared static manager when the instance is built, so album lists loaded by
        /// one instance are visible to every other instance.
        /// </summary>
        private PhotoManager _photoManager = GetPhotoManager();

        /// <summary>
        /// Static list shared by all instances; each GetPhoto run empties and refills it with the
        /// albums found for the requested types, before the synthetic special albums are added.
        /// </summary>
        public static List<NewPhotoAlbum> _albumList;
        /// <summary>
        /// Lookup from message ids to English text, built lazily on the first GetMessageText call
        /// and kept for the life of the instance.
        /// </summary>
        Dictionary<string, string> msglist;

        /// <summary>
        /// 执行命令
        /// </summary>
        public override void ReadMessage()
        {
            // Serializes commands on the shared manager: AddPhoto and DeletePhotosAlbum wait on their
            // events while inside this lock, so a second command on any instance waits until
            // they finish.
            lock (_photoManager)
            {
                try
                {
                    // Receive yields the decoded request; anything that is not an object-keyed
                    // dictionary is ignored and no reply is sent.
                    var dict = Receive() as Dictionary<object, object>;

                    if (dict != null)
                    {
                        // Only requests that pass HasCommand reach the switch; "Command" is then
                        // read as a string and compared case-sensitively against the branch names
                        // below.
                        var hastCommand = HasCommand(dict);
                        if (hastCommand)
                        {
                            // Command names not listed in the switch fall through without any
                            // reply.
                            string command = dict["Command"].ToString();
                            switch (command)
                            {
                                //获取照片专辑信息
                                case "GetPhoto":
                                    // Reset of the static album list happens before loading, so a
                                    // failure later in this branch leaves it empty instead of
                                    // holding the previous device's albums.
                                    if (_albumList == null)
                                        _albumList = new List<NewPhotoAlbum>();
                                    else
                                        _albumList.Clear();
                                    // The manager is released and reloaded from the device on
                                    // every GetPhoto, so the listing always reflects the device
                                    // state at request time rather than a cached earlier load.
                                    _photoManager.OnDisposable();
                                    _photoManager.LoadDevicePhotoData(device);
                                    Dictionary<object, object> dict2 = new Dictionary<object, object>();
                                    dict2.Add("Command", "GetPhoto");
                                    dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    // AlbumType is a comma-separated list, e.g.
                                    // "CameraRoll,PhotoBursts" gives two passes; each raw string
                                    // becomes a key of "Albumlist", so repeating a type makes
                                    // Dictionary.Add throw and the outer catch sends an error
                                    // instead.
                                    var albumtypes = dict["AlbumType"].ToString().Split(',');
                                    dict2["Albumlist"] = new Dictionary<object, object>();
                                    // Marks whether the special collections (bursts, screenshots,
                                    // slow motion, time-lapse, live) have been added; they are
                                    // appended only to the album list of the first requested type.
                                    bool first = false;
                                    for (int u = 0; u < albumtypes.Length; u++)
                                    {
                                        List<NewPhotoAlbum> albumList = null;
                                        AlbumTypeEnum _AlbumType = ToAlbumType(albumtypes[u]);
                                        // Burst albums come from their own manager call; every
                                        // other type is filtered from the loaded PhotoAlbumList,
                                        // and an unknown string has already been mapped to Other
                                        // by ToAlbumType.
                                        if (_AlbumType == AlbumTypeEnum.PhotoBursts)
                                        {
                                            albumList = _photoManager.GetPhotoBurstsAlbums();
                                        }
                                        else
                                        {
                                            // FindAll returns a new list, so appending special
                                            // albums to it later does not change PhotoAlbumList.
                                            albumList = _photoManager.PhotoAlbumList.FindAll(p => p.AlbumType == _AlbumType);
                                        }
                                        // Added before the synthetic special albums are appended,
                                        // so _albumList holds only albums that came from the
                                        // device data.
                                        _albumList.AddRange(albumList);
                                        List<object> alist = new List<object>();
                                        // Runs once per request, on the first type; each special
                                        // collection becomes an album only when it has at least
                                        // one photo, and its photos get the matching PhotoType so
                                        // the client can tell them apart.
                                        if (!first)
                                        {
                                            
                                            first = true;
                                            List<NewPhoto> burstsPhotolist = _photoManager.GetPhotoInfoByAlbumType(AlbumTypeEnum.Bursts);
                                            if (burstsPhotolist.Count > 0)
                                            {
                                                burstsPhotolist.ForEach(c => c.PhotoType = PhotoTypeEnum.PhotoBursts);
                                                // Key and AlbumKind of -999 mark an album built here
                                                // rather than read from the device; isRead = true
                                                // makes the loop below use the attached PhotoList
                                                // instead of querying the manager again.
                                                NewPhotoAlbum burstsAlbum = new NewPhotoAlbum()
                                                {
                                                    Key = -999,
                                                    AlbumKind = -999,
                                                    AlbumType = AlbumTypeEnum.Bursts,
                                                    IsDeviceAlbum = true,
                                                    isRead = true
                                                };
                                                burstsAlbum.PhotoList = burstsPhotolist;
                                                albumList.Add(burstsAlbum);
                                            }
                                            List<NewPhoto> screenShotPhotolist = _photoManager.GetPhotoInfoByAlbumType(AlbumTypeEnum.ScreenShots);
                                            if (screenShotPhotolist.Count > 0)
                                            {
                                                screenShotPhotolist.ForEach(c => c.PhotoType = PhotoTypeEnum.ScreenShots);
                                                NewPhotoAlbum screenShotAlbum = new NewPhotoAlbum()
                                                {
                                                    Key = -999,
                                                    AlbumKind = -999,
                                                    AlbumType = AlbumTypeEnum.ScreenShots,
                                                    IsDeviceAlbum = true,
                                                    isRead = true
                                                };
                                                screenShotAlbum.PhotoList = screenShotPhotolist;
                                                albumList.Add(screenShotAlbum);
                                            }
                                            List<NewPhoto> slo_mo_Photolist = _photoManager.GetPhotoInfoByAlbumType(AlbumTypeEnum.Slo_mo);
                                            if (slo_mo_Photolist.Count > 0)
                                            {
                                                slo_mo_Photolist.ForEach(c => c.PhotoType = PhotoTypeEnum.slo_mo);
                                                NewPhotoAlbum sloMoAlbum = new NewPhotoAlbum()
                                                {
                                                    Key = -999,
                                                    AlbumKind = -999,
                                                    AlbumType = AlbumTypeEnum.Slo_mo,
                                                    IsDeviceAlbum = true,
                                                    isRead = true
                                                };
                                                sloMoAlbum.PhotoList = slo_mo_Photolist;
                                                albumList.Add(sloMoAlbum);
                                            }
                                            List<NewPhoto> Time_lapsePhotolist = _photoManager.GetPhotoInfoByAlbumType(AlbumTypeEnum.Time_lapse);
                                            if (Time_lapsePhotolist.Count > 0)
                                            {
                                                Time_lapsePhotolist.ForEach(c => c.PhotoType = PhotoTypeEnum.Time_lapse);
                                                NewPhotoAlbum timeLapseAlbum = new NewPhotoAlbum()
                                                {
                                                    Key = -999,
                                                    AlbumKind = -999,
                                                    AlbumType = AlbumTypeEnum.Time_lapse,
                                                    IsDeviceAlbum = true,
                                                    isRead = true
                                                };
                                                timeLapseAlbum.PhotoList = Time_lapsePhotolist;
                                                albumList.Add(timeLapseAlbum);
                                            }
                                            List<NewPhoto> LivePhotolist = _photoManager.GetPhotoInfoByAlbumType(AlbumTypeEnum.Live);
                                            if (LivePhotolist.Count > 0)
                                            {
                                                LivePhotolist.ForEach(c => c.PhotoType = PhotoTypeEnum.Live);
                                                NewPhotoAlbum liveAlbum = new NewPhotoAlbum()
                                                {
                                                    Key = -999,
                                                    AlbumKind = -999,
                                                    AlbumType = AlbumTypeEnum.Live,
                                                    IsDeviceAlbum = true,
                                                    isRead = true
                                                };
                                                liveAlbum.PhotoList = LivePhotolist;
                                                albumList.Add(liveAlbum);
                                            }
                                        }
                                        // Turns each album into a reply dictionary; all the album
                                        // dictionaries of one type go into a list that is stored
                                        // under that type's raw string in "Albumlist".
                                        for (int i = 0; i < albumList.Count; i++)
                                        {
                                            List<object> photolist = new List<object>();
                                            List<NewPhoto> newphotoinfolist;
                                            // Albums not yet read have their photos fetched now,
                                            // stored on the album and also appended to AllPhotos,
                                            // so a second request reuses the list through the
                                            // isRead path once the album is marked read.
                                            if (!albumList[i].isRead)
                                            {
                                                newphotoinfolist = _photoManager.GetPhotoInfoByAlbum(albumList[i]);
                                                _photoManager.AllPhotos.AddRange(newphotoinfolist);
                                                albumList[i].PhotoList = newphotoinfolist;
                                            }
                                            else
                                                newphotoinfolist = albumList[i].PhotoList;
                                            Dictionary<object, object> dict3 = new Dictionary<object, object>();
                                            if (!string.IsNullOrEmpty(albumList[i].Title))
                                                dict3.Add("Title", albumList[i].Title);
                                            dict3.Add("IsDeviceAlbum", albumList[i].IsDeviceAlbum);
                                            dict3.Add("AlbumType", albumList[i].AlbumType.ToString());
                                            dict3.Add("Key", albumList[i].Key.ToString());
                                            dict3.Add("Uuid", albumList[i].Uuid.ToString());
                                            // Each photo becomes a dictionary; optional text
                                            // fields are left out when null or empty, while keys
                                            // and dates are sent as strings and flags as booleans.
                                            for (int j = 0; j < newphotoinfolist.Count; j++)
                                            {
                                                Dictionary<object, object> dict4 = new Dictionary<object, object>();
                                                if (!string.IsNullOrEmpty(newphotoinfolist[j].AlbumTitle))
                                                    dict4.Add("AlbumTitle", newphotoinfolist[j].AlbumTitle);
                                                dict4.Add("AlbumKey", newphotoinfolist[j].AlbumKey.ToString());
                                                dict4.Add("CreateDate", newphotoinfolist[j].CreateDate.ToString());
                                                dict4.Add("CreateTime", newphotoinfolist[j].CreateTime);
                                                if (!string.IsNullOrEmpty(newphotoinfolist[j].Directory))
                                                    dict4.Add("Directory", newphotoinfolist[j].Directory);
                                                if (!string.IsNullOrEmpty(newphotoinfolist[j].FileName))
                                                    dict4.Add("FileName", newphotoinfolist[j].FileName);
                                                if (!string.IsNullOrEmpty(newphotoinfolist[j].ThumbnailImageDirectory))
                                                    dict4.Add("ThumbnailImageDirectory", newphotoinfolist[j].ThumbnailImageDirectory);
                                                if (!string.IsNullOrEmpty(newphotoinfolist[j].FilePath))
                                                    dict4.Add("FilePath", newphotoinfolist[j].FilePath);
                                                if (!string.IsNullOrEmpty(newphotoinfolist[j].zoriginalfilename))
                                                    dict4.Add("originalfilename", newphotoinfolist[j].zoriginalfilename);

                                                dict4.Add("ZDURATION", newphotoinfolist[j].ZDURATION.ToString());
                                                // For a video that exists on the device, FileSize is
                                                // replaced by the real file length before it is
                                                // sent, so the client sees the stored size rather
                                                // than a value from the photo database.
                                                if (newphotoinfolist[j].IsVideo && device.FileSystem.FileExists(newphotoinfolist[j].FilePath))
                                                    newphotoinfolist[j].FileSize = device.FileSystem.GetFileLength(newphotoinfolist[j].FilePath);
                                                dict4.Add("IsEdit", newphotoinfolist[j].IsEdit);
                                                dict4.Add("FileSize", newphotoinfolist[j].FileSize);
                                                dict4.Add("IsVideo", newphotoinfolist[j].IsVideo);
                                                dict4.Add("IsICloudPhoto", newphotoinfolist[j].IsICloudPhoto);
                                                dict4.Add("Key", newphotoinfolist[j].Key.ToString());
                                                // PhotoType goes out as the numeric enum value in
                                                // string form, e.g. a live photo is sent as the
                                                // integer of PhotoTypeEnum.Live.
                                                dict4.Add("PhotoType", ((int)newphotoinfolist[j].PhotoType).ToString());
                                                photolist.Add(dict4);
                                            }
                                            // TotalCount adds the album's VideoCount to the number
                                            // of listed photos, e.g. 10 listed items and
                                            // VideoCount 2 give 12, while PhotoCount stays 10.
                                            dict3.Add("TotalCount", newphotoinfolist.Count + albumList[i].VideoCount);
                                            dict3.Add("PhotoCount", newphotoinfolist.Count);
                                            dict3.Add("VideoCount", albumList[i].VideoCount);
                                            dict3.Add("Photolist", photolist);
                                            alist.Add(dict3);
                                        }
                                        ((Dictionary<object, object>)dict2["Albumlist"]).Add(albumtypes[u], alist);
                                    }
                                    // The whole listing goes out as one message; the connection is
                                    // closed only when SendData reports success.
                                    dict2.Add("state", "OK");
                                    if (SendData(dict2))
                                    {
                                        Close();
                                    }
                                    break;
                                case "GetPanoramas":
                                    Dictionary<object, object> dict5 = new Dictionary<object, object>();
                                    dict5.Add("Command", "GetPanoramas");
                                    dict5.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    // The device version string is cut to its major part before
                                    // the call, e.g. "12.4.1" becomes "12".
                                    var newPhotoInfoList = _photoManager.GetPhotoPanoramasInfo(null, device.DeviceInfo.Version.Split('.')[0].ToString());
                                    List<object> _alist = new List<object>();
                                    dict5.Add("Photolist", _alist);
                                    // Unlike GetPhoto, AlbumKey, CreateDate and Key are put in as
                                    // their own values, not converted to strings.
                                    for (int j = 0; j < newPhotoInfoList.Count; j++)
                                    {
                                        Dictionary<object, object> dict6 = new Dictionary<object, object>();
                                        if (!string.IsNullOrEmpty(newPhotoInfoList[j].AlbumTitle))
                                            dict6.Add("AlbumTitle", newPhotoInfoList[j].AlbumTitle);
                                        dict6.Add("AlbumKey", newPhotoInfoList[j].AlbumKey);
                                        dict6.Add("CreateDate", newPhotoInfoList[j].CreateDate);
                                        dict6.Add("CreateTime", newPhotoInfoList[j].CreateTime);
                                        if (!string.IsNullOrEmpty(newPhotoInfoList[j].Directory))
                                            dict6.Add("Directory", newPhotoInfoList[j].Directory);
                                        if (!string.IsNullOrEmpty(newPhotoInfoList[j].FileName))
                                            dict6.Add("FileName", newPhotoInfoList[j].FileName);
                                        if (!string.IsNullOrEmpty(newPhotoInfoList[j].ThumbnailImageDirectory))
                                            dict6.Add("ThumbnailImageDirectory", newPhotoInfoList[j].ThumbnailImageDirectory);
                                        if (!string.IsNullOrEmpty(newPhotoInfoList[j].FilePath))
                                            dict6.Add("FilePath", newPhotoInfoList[j].FilePath);
                                        if (!string.IsNullOrEmpty(newPhotoInfoList[j].zoriginalfilename))
                                            dict6.Add("originalfilename", newPhotoInfoList[j].zoriginalfilename);
                                        dict6.Add("FileSize", newPhotoInfoList[j].FileSize);
                                        dict6.Add("IsVideo", newPhotoInfoList[j].IsVideo);
                                        dict6.Add("Key", newPhotoInfoList[j].Key);
                                        _alist.Add(dict6);
                                    }
                                    dict5.Add("state", "OK");
                                    if (SendData(dict5))
                                    {
                                        Close();
                                    }
                                    break;
                                case "GetThumbnail":
                                    // PhotoPath is the local folder that receives the thumbnail
                                    // files; ThumbnailList is an array of dictionaries with
                                    // FilePath, Thumbnail and PhotoKey entries.
                                    var rootpath = dict["PhotoPath"].ToString(); 
                                    var list = dict["ThumbnailList"] as object[];
                                    Dictionary<object, object> dict7 = new Dictionary<object, object>();
                                    // The reply carries the command name "GetAlbum", not
                                    // "GetThumbnail", which the client must match on.
                                    dict7.Add("Command", "GetAlbum");
                                    dict7.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    Dictionary<object, object> dict8 = new Dictionary<object, object>();
                                    dict7.Add("ThumbnailList", dict8);
                                    foreach (object item in list)
                                    {
                                        Dictionary<object, object> _dict = item as Dictionary<object, object>;
                                        var sourceFilePath = _dict["FilePath"].ToString();
                                        var ThumbnailImageDirectory = _dict["Thumbnail"].ToString();
                                        var key = _dict["PhotoKey"].ToString();

                                        // Results are keyed by the device file path, so two items
                                        // with the same FilePath make Add throw and the outer
                                        // catch replies with an error; a failed thumbnail maps to
                                        // an empty string.
                                        dict8.Add(sourceFilePath, GetPhotoThumbnail(sourceFilePath,ThumbnailImageDirectory,rootpath,key));
                                    }
                                    dict7.Add("state", "OK");
                                    if (SendData(dict7))
                                    {
                                        Close();
                                    }
                                    break;
                                case "AddPhoto":
                                    // Released by the transfer event handlers; the command thread
                                    // blocks on it after starting the transfer so the reply order
                                    // and the lock stay with this request.
                                    ManualResetEvent addHandle = new ManualResetEvent(false);
                                    var array = dict["path"] as object[];
                                    // The import preparer is a shared singleton, so its track list
                                    // is cleared and reinitialized for the photo library node
                                    // before new tracks are added.
                                    var prepare = PrepareImport.getInstence();

                                    prepare.PrepareTracks.Clear();
                                    prepare.InitPrepareData(device, CommonEnum.Nodes.LibraryPhoto);
                                    foreach (object item in array)
                                    {
                                        Dictionary<object, object> _dict = item as Dictionary<object, object>;
                                        var path = _dict["path"].ToString();
                                        var albumName = _dict["albumName"].ToString();
                                        // albumsKey must be an integer string; anything else
                                        // throws FormatException, which the outer catch turns into
                                        // an error reply and a closed connection.
                                        int albumsKey = int.Parse(_dict["albumsKey"].ToString());
                                        NewTrack track = prepare.CreatePhotoTrack(path, albumName, albumsKey);
                                        prepare.PrepareTracks.Add(track);
                                    }
                                    //创建传输对象
                                    AbstractProgress currProgress = null;
                                    // Devices that CheckIsSyncDevice accepts use the AirSync
                                    // transfer, others the FileImporter; either way the prepared
                                    // playlists are sent when PreparePlaylist is set, otherwise
                                    // the single tracks.
                                    if (CheckIsSyncDevice())
                                    {
                                        if (prepare.PreparePlaylist)
                                            currProgress = new AirSync(device, SyncCtrType.ContrType_exchange, CommonEnum.Nodes.LibraryPhoto, prepare.PreparePlaylists);
                                        else
                                            currProgress = new AirSync(device, SyncCtrType.ContrType_exchange, CommonEnum.Nodes.LibraryPhoto, prepare.PrepareTracks);
                                    }
                                    else
                                    {
                                        if (prepare.PreparePlaylist)
                                            currProgress = new FileImporter(device, SyncCtrType.ContrType_exchange, CommonEnum.Nodes.LibraryPhoto, prepare.PreparePlaylists);
                                        else
                                            currProgress = new FileImporter(device, SyncCtrType.ContrType_exchange, CommonEnum.Nodes.LibraryPhoto, prepare.PrepareTracks);
                                    }
                                    // A sync error ends the wait; error code -2 and -1 get a fixed
                                    // message, while any other code is reported without a "msg"
                                    // entry.
                                    currProgress.SyncCigErrorMsgEvent += (errorCode) => {
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "SyncCigError");
                                        if (errorCode == -2)
                                            _dict2.Add("msg", "Import failed, please make sure your network connection is working.");
                                        else if (errorCode == -1)
                                            _dict2.Add("msg", "Import failed, please contact us for a solution.");
                                        SendData(_dict2);
                                        addHandle.Set();
                                    };
                                    int _totalCount = 0;
                                    // Reports the expected number of items and stores it for the
                                    // percentage handler; a total of zero means nothing will be
                                    // transferred, so the wait is released at once.
                                    currProgress.TransferFileCountEvent += (double transCount) =>
                                    {
                                        // The total adds the transfer count to the pending
                                        // conversions and apps, e.g. 5 files with none pending
                                        // give 5.
                                        _totalCount = (int)transCount + prepare.ConvertTracks.Count + prepare.TransApps.Count;
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "TransferFileCount");
                                        _dict2.Add("TransCount", _totalCount);
                                        SendData(_dict2);
                                        if (_totalCount == 0)
                                            addHandle.Set();
                                    };
                                    currProgress.CurrentTransferTypeEvent += (string typeName) =>
                                    {
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "CurrentTransferType");
                                        _dict2.Add("Type", typeName.ToString());
                                        SendData(_dict2);
                                    };
                                    currProgress.StartProgressEvent += delegate
                                    {
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "CurrentTransferType");
                                        _dict2.Add("msg", "Transferring Media");
                                        SendData(_dict2);
                                    };
                                    currProgress.FileProgressMessageEvent += delegate(string messID, object[] parms)
                                    {
                                        var message = GetMessageText(messID, parms);
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "FileProgress");
                                        _dict2.Add("msg", message);
                                        SendData(_dict2);
                                    };
                                    currProgress.FileErrorMessageEvent += delegate(string messID, object[] parms)
                                    {
                                        var message = GetMessageText(messID, parms);
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "FileError");
                                        _dict2.Add("msg", message);
                                        SendData(_dict2);
                                        addHandle.Set();
                                    };
                                    int _currCount = 0;
                                    // Counts finished items in _currCount, which starts at zero
                                    // for each request, and turns them into a percentage of the
                                    // total reported earlier.
                                    currProgress.FileTotalProgressMessageEvent += delegate(string messID, object[] parms)
                                    {
                                        _currCount++;
                                        // Rounded to four decimals, e.g. 3 of 8 items gives 37.5
                                        // and 1 of 3 gives 33.3333.
                                        double per =Math.Round((double)_currCount / _totalCount * 100,4);
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "FileTotalProgress");
                                        _dict2.Add("num", per);
                                        SendData(_dict2);
                                        
                                    };
                                    currProgress.ProgressFileNameEvent += delegate(string fileName)
                                    {
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "ProgressFileName");
                                        _dict2.Add("fileName", fileName);
                                        SendData(_dict2);
                                    };
                                    // The completed track is read as a PhotoModel and its
                                    // PhotoPath is sent as the title.
                                    currProgress.TrackCreateCompletedEvent += delegate(object track)
                                    {
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "FrackCreateCompleted");
                                        _dict2.Add("Title", (track as PhotoModel).PhotoPath);
                                        SendData(_dict2);
                                    };
                                    // On completion the preparer's lists are cleared; if
                                    // conversions or app transfers are still pending the handler
                                    // releases the wait without replying.
                                    currProgress.FileProgressCompleteEvent += delegate(string messID, object[] parms)
                                    {
                                        prepare.PrepareTracks.Clear();
                                        prepare.PreparePlaylists.Clear();
                                        if (prepare.TransApps.Count > 0)
                                        {
                                            addHandle.Set();
                                            return;
                                        }
                                        if (prepare.ConvertTracks.Count > 0)
                                        {
                                            addHandle.Set();
                                            return;
                                        }
                                        
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "AddPhoto");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "ok");
                                        SendData(_dict2);
                                        addHandle.Set();
                                    };
                                    // Event handlers are all attached before the transfer starts,
                                    // so no early event goes unreported.
                                    currProgress.startProgress();
                                    // Blocks this thread, still inside the lock, until a handler
                                    // calls Set: sync error, zero total, file error, or completion.
                                    addHandle.WaitOne();
                                    break;
                                case "DeletePhotosAlbum":
                                    // Released by the delete job's error or completion handler;
                                    // the command thread waits on it after starting the job.
                                    ManualResetEvent deleteHandle = new ManualResetEvent(false);
                                    
                                    var deleteType = dict["DelteType"].ToString();
                                    Dictionary<int, List<int>> albumDictInfo = new Dictionary<int, List<int>>();
                                    // dbidlist maps an album key string to an array of photo ids;
                                    // albums with an empty array are skipped, and a non-numeric
                                    // key or id throws FormatException into the outer catch.
                                    Dictionary<object, object> dbidlist = dict["dbidlist"] as Dictionary<object, object>;
                                    foreach (KeyValuePair<object, object> item in dbidlist)
                                    {
                                        int albumKey = int.Parse(item.Key.ToString());
                                        var idArray = item.Value as object[];
                                        if (idArray.Length == 0)
                                            continue;
                                        List<int> idList = new List<int>();
                                        for (int i = 0; i < idArray.Length; i++)
                                        {
                                            idList.Add(int.Parse(idArray[i].ToString()));
                                        }
                                        albumDictInfo.Add(albumKey, idList);
                                        
                                    }
                                    // The delete job receives the device, the shared manager and
                                    // the album-to-ids map built above.
                                    DeletePhotos _deletePhotos = new DeletePhotos(device, _photoManager, albumDictInfo);
                                    if(_deletePhotos==null)
                                    {
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "DeletePhotos");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "not");
                                        SendData(_dict2);
                                        break;
                                    }
                                    _deletePhotos.ProcedureErrorEvent += delegate(string messID, object[] parms)
                                    {
                                        var message = GetMessageText(messID, parms);
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "DeletePhotos");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "Error");
                                        _dict2.Add("msg", message);
                                        SendData(_dict2);
                                        deleteHandle.Set();
                                    };
                                    _deletePhotos.ProcedureMessageEvent += delegate(string messID, object[] parms)
                                    {
                                        var message = GetMessageText(messID, parms);
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "DeletePhotos");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "Message");
                                        _dict2.Add("msg", message);
                                        SendData(_dict2);
                                    };
                                    // The in-memory data of the shared manager is updated only
                                    // after the device job reports completion, by removing each
                                    // deleted id; on error it is left as it was.
                                    _deletePhotos.ProcedureCompeleteEvent += delegate(string messID, object[] parms)
                                    {
                                        foreach (KeyValuePair<int, List<int>> item in albumDictInfo)
                                        {
                                            int albumKey = item.Key;
                                            List<int> dbidList = item.Value;
                                            foreach (int dbid in dbidList)
                                            {
                                                // Every id is removed once per album entry that
                                                // lists it.
                                                _photoManager.DeletePhotos(dbid);
                                            }
                                        }
                                        var message = GetMessageText(messID, parms);
                                        Dictionary<object, object> _dict2 = new Dictionary<object, object>();
                                        _dict2.Add("Command", "DeletePhotos");
                                        _dict2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        _dict2.Add("state", "OK");
                                        _dict2.Add("msg", message);
                                        SendData(_dict2);
                                        deleteHandle.Set();
                                    };
                                    // Replies for this command carry the name "DeletePhotos"; the
                                    // thread then waits until error or completion releases the
                                    // handle.
                                    _deletePhotos.StartProcedure();
                                    deleteHandle.WaitOne();
                                    break;
                                case "AllPhoto":
                                    break;
                                case "ExportPhoto":
                                    // Both flags are optional in the request and default to false;
                                    // when present they must be booleans or the cast throws into
                                    // the outer catch.
                                    bool isTempEncrypt = false;
                                    bool isHeicConvert = false;
                                    if (dict.ContainsKey("isTempEncrypt"))
                                        isTempEncrypt = (bool)dict["isTempEncrypt"];
                                    if (dict.ContainsKey("isHeicConvert"))
                                        isHeicConvert = (bool)dict["isHeicConvert"];
                                    // _isTempEncrypt is true only when the encryption singleton is
                                    // enabled, its model 0 state is on and the request asked for
                                    // it; it controls which local name is tested for an existing
                                    // export.
                                    DMEncryDataInitializer _Encrypt = DMEncryDataInitializer.getInstence();
                                    bool _isTempEncrypt = false;
                                    // The copy calls below test the request flag isTempEncrypt
                                    // directly, while the existence checks use _isTempEncrypt with
                                    // the ".velralix" suffix.
                                    if (_Encrypt.isEncrypt && _Encrypt.GetStateWithModel(0) && isTempEncrypt)
                                    {
                                        _isTempEncrypt = true;
                                    }
                                    Dictionary<object, object> dict9 = new Dictionary<object, object>();
                                    dict9.Add("Command", "ExportPhoto");
                                    var sourceItems = dict["source"] as object[];
                                    var exportpath = dict["destination"].ToString();
                                    // Each source entry carries Key, Path and IsEdit; IsEdit must
                                    // be a boolean, and a missing entry throws into the outer
                                    // catch.
                                    foreach (object item in sourceItems)
                                    {
                                        Dictionary<object, object> dict10 = item as Dictionary<object, object>;
                                        // Created per item and attached to the device file system
                                        // only around the main copies, so byte progress is
                                        // reported with the current command name.
                                        FileCopyProgressHandler fileCopyProgressAction = delegate(long fileLength, long bytesTransferred, int byteCopy)
                                        {
                                            Dictionary<object, object> dict11 = new Dictionary<object, object>();
                                            dict11.Add("Command", "ExportPhoto");
                                            dict11.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                            dict11.Add("byteCopy", byteCopy.ToString());
                                            dict11.Add("fileLength", fileLength.ToString());
                                            dict11.Add("state", "FileCopy");
                                            SendData(dict11);
                                        };
                                        // The local name is "IMG_" plus the key plus the device
                                        // extension, e.g. Key 42 and Path
                                        // /DCIM/100APPLE/IMG_0001.HEIC give IMG_42.HEIC in the
                                        // destination folder.
                                        string _savepath = CombineFileName(exportpath, "IMG_" + dict10["Key"] + Path.GetExtension(dict10["Path"].ToString()));//存储的路径
                                        string _savemovpath = CombineFileName(exportpath, "IMG_" + dict10["Key"] + ".MOV");//存储的路径
                                        // A companion video is looked up beside the device file
                                        // with the same base name and .MOV, e.g.
                                        // /DCIM/100APPLE/IMG_0001.MOV, and saved as IMG_42.MOV.
                                        string _getmovpath = Path.Combine(Path.GetDirectoryName(dict10["Path"].ToString()), Path.GetFileNameWithoutExtension(dict10["Path"].ToString()) + ".MOV");//要取出的路径
                                        string _originalFileName = _savepath;
                                        bool _isConvertHeicToJpg = false;
                                        string renderFilePath = string.Empty;
                                        string _savejpgpath = string.Empty;
                                        string _savevideopath = string.Empty;
                                        string renderVideoPath = string.Empty;
                                        // For edited items the rendered image and video are taken
                                        // from the Adjustments folder under \PhotoData\Mutations
                                        // plus the device directory and base name, e.g.
                                        // \PhotoData\Mutations\DCIM\100APPLE\IMG_0001\Adjustments\FullSizeRender.jpg,
                                        // and saved as IMG_42E.JPG and IMG_42E.MOV.
                                        if ((bool)dict10["IsEdit"])
                                        {
                                            //编辑获取图片路径
                                            string adjustmentsPath = string.Format(@"\PhotoData\Mutations{0}\{1}\Adjustments", Path.GetDirectoryName(dict10["Path"].ToString()), Path.GetFileNameWithoutExtension(dict10["Path"].ToString()));
                                            renderFilePath = Path.Combine(adjustmentsPath, "FullSizeRender.jpg");
                                            renderVideoPath = Path.Combine(adjustmentsPath, "FullSizeRender.mov");
                                            //保存编辑图片路径
                                            _savejpgpath = CombineFileName(exportpath, "IMG_" + dict10["Key"] + "E.JPG");
                                            _savevideopath = CombineFileName(exportpath, "IMG_" + dict10["Key"] + "E.MOV");
                                        }
                                        
                                        // The HEIC check is case-insensitive on the extension;
                                        // when it applies, the main file is copied with the plain
                                        // copy rather than the encrypted one.
                                        if (isHeicConvert && Path.GetExtension(_savepath).ToLower() == ".heic")
                                        {
                                            _isConvertHeicToJpg = true;
                                        }
                                        // With temporary encryption the existence test uses the
                                        // saved name plus ".velralix", e.g. IMG_42.HEIC.velralix.
                                        if (_isTempEncrypt)
                                        {
                                            _originalFileName = _savepath + ".velralix";
                                        }
                                        // Edited renders are copied before the original and
                                        // outside the name-conflict logic, each only if it exists
                                        // on the device.
                                        if ((bool)dict10["IsEdit"])
                                        {
                                            if (device.FileSystem.FileExists(renderFilePath))
                                            {
                                                if (isTempEncrypt)
                                                    device.FileSystem.CopyFileFromDeviceWithEncrypt(renderFilePath, _savejpgpath, 0);
                                                else
                                                    device.FileSystem.CopyFileFromDevice(renderFilePath, _savejpgpath);
                                            }
                                            if (device.FileSystem.FileExists(renderVideoPath))
                                            {
                                                if (isTempEncrypt)
                                                    device.FileSystem.CopyFileFromDeviceWithEncrypt(renderVideoPath, _savevideopath, 0);
                                                else
                                                    device.FileSystem.CopyFileFromDevice(renderVideoPath, _savevideopath);
                                            }
                                        }
                                        // The first-choice name is used only when no such local
                                        // file exists; otherwise the loop below looks for a free
                                        // numbered name.
                                        if (!File.Exists(_originalFileName))
                                        {
                                            // Subscribed just for these copies and removed
                                            // afterwards, so progress from later items is not
                                            // reported twice by an earlier handler.
                                            device.FileSystem.FileCopyProgress += fileCopyProgressAction;
                                            try
                                            {
                                                if (isTempEncrypt && !_isConvertHeicToJpg)
                                                    device.FileSystem.CopyFileFromDeviceWithEncrypt(dict10["Path"].ToString(),
                                                        CombineFileName(exportpath, "IMG_" + dict10["Key"] + Path.GetExtension(dict10["Path"].ToString())), 0);
                                                else
                                                    device.FileSystem.CopyFileFromDevice(dict10["Path"].ToString(),
                                                        CombineFileName(exportpath, "IMG_" + dict10["Key"] + Path.GetExtension(dict10["Path"].ToString())));
                                                // The companion video is copied only when it exists on
                                                // the device and no local file with its save name is
                                                // present yet.
                                                if (!File.Exists(_savemovpath) && device.FileSystem.FileExists(_getmovpath))
                                                {
                                                    if (isTempEncrypt)
                                                        device.FileSystem.CopyFileFromDeviceWithEncrypt(_getmovpath, _savemovpath, 0);
                                                    else
                                                        device.FileSystem.CopyFileFromDevice(_getmovpath, _savemovpath);
                                                }
                                            }
                                            finally
                                            {
                                                device.FileSystem.FileCopyProgress -= fileCopyProgressAction;
                                            }
                                        }
                                        else
                                        {
                                            // Tries IMG_42(0).HEIC, IMG_42(1).HEIC and so on until
                                            // a name is free, then copies and leaves the loop; the
                                            // companion video gets the same number, e.g.
                                            // IMG_42(1).MOV.
                                            int j = 0;
                                            for (; ; )
                                            {
                                                _savepath = CombineFileName(exportpath,
                                                   "IMG_" + dict10["Key"] + "(" + j + ")" + Path.GetExtension(dict10["Path"].ToString()));
                                                //导出视频
                                                _savemovpath = CombineFileName(exportpath, "IMG_" + dict10["Key"] + "(" + j + ")" + ".MOV");//存储的路径
                                                //取出视频
                                                _getmovpath = Path.Combine(Path.GetDirectoryName(dict10["Path"].ToString()), Path.GetFileNameWithoutExtension(dict10["Path"].ToString()) + ".MOV");//要取出的路径


                                                _originalFileName = _savepath;
                                                // The suffixed name is what the existence test
                                                // checks when temporary encryption is on, matching
                                                // the first-choice test above.
                                                if (_isTempEncrypt)
                                                {
                                                    _originalFileName = _savepath + ".velralix";
                                                }
                                                if (!File.Exists(_originalFileName))
                                                {
                                                    // A failed copy here sends a "state" of "off" with
                                                    // the exception message and returns from ReadMessage
                                                    // at once, so later items are not exported and no
                                                    // "ok" reply follows.
                                                    try
                                                    {
                                                        device.FileSystem.FileCopyProgress += fileCopyProgressAction;
                                                        try
                                                        {
                                                            if (isTempEncrypt && !_isConvertHeicToJpg)
                                                                device.FileSystem.CopyFileFromDeviceWithEncrypt(dict10["Path"].ToString(), _savepath, 0);
                                                            else
                                                                device.FileSystem.CopyFileFromDevice(dict10["Path"].ToString(), _savepath);
                                                            if (!File.Exists(_savemovpath) && device.FileSystem.FileExists(_getmovpath))
                                                            {
                                                                if (isTempEncrypt)
                                                                    device.FileSystem.CopyFileFromDeviceWithEncrypt(_getmovpath, _savemovpath, 0);
                                                                else
                                                                    device.FileSystem.CopyFileFromDevice(_getmovpath, _savemovpath);
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            device.FileSystem.FileCopyProgress -= fileCopyProgressAction;
                                                        }
                                                    }
                                                    catch (SystemException ex)
                                                    {
                                                        // dict9 is the shared final reply; it is filled and
                                                        // sent here only on the failure path, otherwise
                                                        // after all items.
                                                        dict9.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                        dict9.Add("state", "off");
                                                        dict9.Add("msg", ex.Message);
                                                        SendData(dict9);
                                                        return;
                                                    }
                                                    // Leaves the numbering loop after the first free
                                                    // name has been used.
                                                    break;
                                                }
                                                j++;
                                            }
                                        }
                                    }
                                    dict9.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    dict9.Add("state", "ok");
                                    SendData(dict9);
                                    break;
                                // Takes a dictionary from key to device path instead of an array
                                // of item dictionaries, and has no encryption or edit flags.
                                case "ExportPhoto1":
                                    Dictionary<object, object> dict12 = new Dictionary<object, object>();
                                    dict12.Add("Command", "ExportPhoto1");
                                    // Each entry's key becomes part of the local name, e.g. key 7
                                    // with path /DCIM/100APPLE/IMG_0002.MOV gives IMG_7.MOV.
                                    var sourcePaths = dict["source"] as Dictionary<object, object>;
                                    var _exportpath = dict["destination"].ToString();
                                    foreach (KeyValuePair<object, object> item in sourcePaths)
                                    {
                                        FileCopyProgressHandler fileCopyProgressAction = delegate(long fileLength, long bytesTransferred, int byteCopy)
                                        {
                                            Dictionary<object, object> dict11 = new Dictionary<object, object>();
                                            dict11.Add("Command", "ExportPhoto1");
                                            dict11.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                            dict11.Add("byteCopy", byteCopy.ToString());
                                            dict11.Add("fileLength", fileLength.ToString());
                                            dict11.Add("state", "FileCopy");
                                            SendData(dict11);
                                        };
                                        // Names and the companion-video lookup follow the same
                                        // pattern as ExportPhoto, with the plain dictionary key in
                                        // place of the Key entry.
                                        string _savepath = CombineFileName(_exportpath, "IMG_" + item.Key + Path.GetExtension(item.Value.ToString()));//存储的路径
                                        string _savemovpath = CombineFileName(_exportpath, "IMG_" + item.Key + ".MOV");//存储的路径
                                        string _getmovpath = Path.Combine(Path.GetDirectoryName(item.Value.ToString()), Path.GetFileNameWithoutExtension(item.Value.ToString()) + ".MOV");//要取出的路径
                                        //编辑获取图片路径
                                        string adjustmentsPath = string.Format(@"\PhotoData\Mutations{0}\{1}\Adjustments", Path.GetDirectoryName(item.Value.ToString()), Path.GetFileNameWithoutExtension(item.Value.ToString()));
                                        string renderFilePath = Path.Combine(adjustmentsPath, "FullSizeRender.jpg");

                                        // When an edited render exists on the device it is
                                        // exported as IMG_key.JPG instead of the original, and the
                                        // original and its companion video are not copied.
                                        if (device.FileSystem.FileExists(renderFilePath))
                                        {
                                            string _savejpgpath = CombineFileName(_exportpath, "IMG_" + item.Key + ".JPG");
                                            device.FileSystem.CopyFileFromDevice(renderFilePath, _savejpgpath);
                                        }
                                        else if (!File.Exists(_savepath))
                                        {
                                            device.FileSystem.FileCopyProgress += fileCopyProgressAction;
                                            try
                                            {
                                                device.FileSystem.CopyFileFromDevice(item.Value.ToString(), CombineFileName(_exportpath, "IMG_" + item.Key + Path.GetExtension(item.Value.ToString())));
                                                if (!File.Exists(_savemovpath) && device.FileSystem.FileExists(_getmovpath))
                                                {
                                                    device.FileSystem.CopyFileFromDevice(_getmovpath, _savemovpath);
                                                }
                                            }
                                            finally
                                            {
                                                device.FileSystem.FileCopyProgress -= fileCopyProgressAction;
                                            }
                                        }
                                        else
                                        {
                                            // Numbered names start at (0) and increase until a
                                            // free one is found, as in ExportPhoto, but only the
                                            // plain local name is tested.
                                            int j = 0;
                                            while (true)
                                            {
                                                _savepath = CombineFileName(_exportpath, "IMG_" + item.Key + "(" + j + ")" + Path.GetExtension(item.Value.ToString()));
                                                //导出视频
                                                _savemovpath = CombineFileName(_exportpath, "IMG_" + item.Key + "(" + j + ")" + ".MOV");//存储的路径
                                                //取出视频
                                                _getmovpath = Path.Combine(Path.GetDirectoryName(item.Value.ToString()), Path.GetFileNameWithoutExtension(item.Value.ToString()) + ".MOV");//要取出的路径


                                                // A copy failure inside the loop sends "off" with
                                                // the message and returns, leaving later entries
                                                // unexported.
                                                if (!File.Exists(_savepath))
                                                {
                                                    try
                                                    {
                                                        device.FileSystem.FileCopyProgress += fileCopyProgressAction;
                                                        try
                                                        {
                                                            device.FileSystem.CopyFileFromDevice(item.Value.ToString(), _savepath);
                                                            if (!File.Exists(_savemovpath) && device.FileSystem.FileExists(_getmovpath))
                                                            {
                                                                device.FileSystem.CopyFileFromDevice(_getmovpath, _savemovpath);
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            device.FileSystem.FileCopyProgress -= fileCopyProgressAction;
                                                        }
                                                    }
                                                    catch (SystemException ex)
                                                    {
                                                        // dict12 is the shared final reply, sent here on
                                                        // failure or after the loop on success.
                                                        dict12.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                        dict12.Add("state", "off");
                                                        dict12.Add("msg", ex.Message);
                                                        SendData(dict12);
                                                        return;
                                                    }
                                                    break;
                                                }
                                                j++;
                                            }
                                        }
                                    }
                                    dict12.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    dict12.Add("state", "ok");
                                    SendData(dict12);
                                    break;
                            }
                        }
                    }
                }
                catch (SystemException ex)
                {
                    // Only SystemException and its subclasses are caught here; the error is
                    // logged, sent to the client with its message and the connection closed.
                    LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    SendErr(ex.Message);
                    Close();
                }
            }
        }

        /// <summary>
        /// Holds no setup of its own; the photo manager comes from the field initializer.
        /// </summary>
        public PhotoService()
        {
            
        }

        /// <summary>
        /// Creates the manager on first call and returns the same object on every later call.
        /// </summary>
        public static PhotoManager GetPhotoManager()
        {
            if (_PhotoManager == null)
            {
                _PhotoManager = new PhotoManager();
            }
            return _PhotoManager;
        }

        /// <summary>
        /// Maps a message id to display text, substituting the parameters when any are given;
        /// unknown ids come back unchanged.
        /// </summary>
        public string GetMessageText(string message, params object[] parms)
        {
            // Writes the raw id to the console before any mapping.
            Console.WriteLine(message);
            // The table is created once per instance on first use, with four fixed id-to-text
            // entries.
            if (msglist == null)
            {
                msglist = new Dictionary<string, string>();
                msglist.Add("ImportSync_id_1", "Preparing Sync, Please wait...");
                msglist.Add("ImportSync_id_20", "Preparing Transfer..");
                msglist.Add("ImportSync_id_2", "Device Preparing Data, Please wait...");
                msglist.Add("MSG_COM_Update_DataBase", "Updating database data, please wait…");
            }
            string str;

            // With parameters and a non-empty id, the transfer-result id maps to
            // "MSG_Transfer_Success" and other ids go through the table.
            if (parms != null && !string.IsNullOrEmpty(message))
            {
                if (message == "MSG_COM_Transfer_Result")
                {
                    str = "MSG_Transfer_Success";
                }
                else
                {
                    // A missing id throws KeyNotFoundException, caught so the id itself becomes
                    // the text.
                    try
                    {
                        str = msglist[message];
                    }
                    catch
                    {
                        str = message;
                    }
                }
                if (string.IsNullOrEmpty(str))
                {
                    str = message;
                }
                // Parameters are formatted into the text only when there is at least one, e.g.
                // "Done {0}" with { 3 } gives "Done 3".
                if (parms.Length > 0)
                {
                    str = string.Format(str, parms);
                }
            }
            else
            {
                // Without parameters, or with an empty id, the id is looked up as is; null or
                // empty ids are returned unchanged.
                str = message;
                if (!string.IsNullOrEmpty(str))
                {
                    try
                    {
                        str = msglist[message];
                    }
                    catch { str = message; }
                }
            }
            return str;
            
        }
        /// <summary>
        /// Decides which transfer engine AddPhoto uses: true for an iOS device whose major version
        /// is 5 or more, false for no device or a non-iOS device.
        /// </summary>
        public bool CheckIsSyncDevice()
        {
            if (device == null)
                return false;
            if (device.DeviceInfo.IsIosDevice)
            {
                // 8 is the fallback major version, so a version string that fails to parse still
                // counts as a sync device.
                int iosVersion = 8;
                try
                {
                    string version = device.DeviceInfo.Version;
                    var result = version.Split('.');
                    var versionString = result[0].ToString();
                    iosVersion = Convert.ToInt32(versionString);
                }
                catch (Exception)
                {

                    iosVersion = 8;
                }
                // E.g. "4.3.5" gives 4 and returns false; "10.2" gives 10 and returns true.
                if (iosVersion >= 5)
                {
                    return true;
                }
                return false;
            }
            else return false;
        }

        /// <summary>
        /// 获取缩略图 同时新增缩略图
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="ThumbnailImageDirectory"></param>
        /// <param name="drpath"></param>
        /// <returns></returns>
        internal string GetPhotoThumbnail(string FilePath, string ThumbnailImageDirectory, string drpath, string photoKey)
        {
            // Writes a thumbnail named IMG_ plus the photo key plus the source extension into
            // drpath and returns its full path; any exception gives an empty string.
            try
            {
                //先新增文件路径
                string _thumbnailfilepath = CombineFileName(drpath, "IMG_" + photoKey + System.IO.Path.GetExtension(FilePath));// 存储的路径
                // Any previous file with that name is deleted both before fetching the data and
                // again right before writing, so File.Create starts from no file.
                if (System.IO.File.Exists(_thumbnailfilepath))
                    System.IO.File.Delete(_thumbnailfilepath);
                //获取图片的缩略图
                byte[] content = _photoManager.GetPhotoThumbnailData(FilePath, ThumbnailImageDirectory, false, true);
                if (System.IO.File.Exists(_thumbnailfilepath))
                    System.IO.File.Delete(_thumbnailfilepath);
                //写缩略图
                using (System.IO.FileStream _fsstream = System.IO.File.Create(_thumbnailfilepath))
                {
                    _fsstream.Write(content, 0, content.Length);
                }
                // The returned path is what GetThumbnail sends to the client for this source path.
                return _thumbnailfilepath;
            }
            catch { }
            // Reached only after an exception, including an invalid file name from
            // CombineFileName.
            return string.Empty;
        }
        /// <summary>
        /// 获取缩略图 同时新增缩略图
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="ThumbnailImageDirectory"></param>
        /// <param name="drpath"></param>
        /// <returns></returns>
        internal string GetPhotoThumbnail(string FilePath, string ThumbnailImageDirectory, string drpath)
        {
            // Same as the keyed overload, but the local name is the device file's own name, e.g.
            // /DCIM/100APPLE/IMG_0001.JPG becomes drpath\IMG_0001.JPG.
            try
            {
                //先新增文件路径
                string _thumbnailfilepath = System.IO.Path.Combine(drpath, System.IO.Path.GetFileName(FilePath));//存储的路径
                if (System.IO.File.Exists(_thumbnailfilepath))
                    System.IO.File.Delete(_thumbnailfilepath);
                //获取图片的缩略图
                byte[] content = _photoManager.GetPhotoThumbnailData(FilePath, ThumbnailImageDirectory, false, true);
                if (System.IO.File.Exists(_thumbnailfilepath))
                    System.IO.File.Delete(_thumbnailfilepath);
                //写缩略图
                using (System.IO.FileStream _fsstream = System.IO.File.Create(_thumbnailfilepath))
                {
                    _fsstream.Write(content, 0, content.Length);
                }
                return _thumbnailfilepath;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Takes the photo object directly and names the file after its device file name; it calls
        /// the manager without the fourth argument and deletes an existing file only once, before
        /// fetching.
        /// </summary>
        internal string GetPhotoThumbnail(NewPhoto photo, string drpath)
        {
            try
            {
                //先新增文件路径

                string _thumbnailfilepath = System.IO.Path.Combine(drpath, System.IO.Path.GetFileName(photo.FilePath));//存储的路径
                if (System.IO.File.Exists(_thumbnailfilepath))
                    System.IO.File.Delete(_thumbnailfilepath);
                //获取图片的缩略图
                byte[] content = _photoManager.GetPhotoThumbnailData(photo.FilePath, photo.ThumbnailImageDirectory, false);
                //写缩略图
                using (System.IO.FileStream _fsstream = System.IO.File.Create(_thumbnailfilepath))
                {
                    _fsstream.Write(content, 0, content.Length);
                }
                return _thumbnailfilepath;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Rejects an empty name or one with characters invalid in file names, such as path
        /// separators, by throwing ArgumentException, so the result always lies directly inside
        /// folder.
        /// </summary>
        private static string CombineFileName(string folder, string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid file name: " + fileName);
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Maps a request type string to AlbumTypeEnum by exact, case-sensitive match; anything
        /// else, e.g. "cameraroll" or "Bursts", becomes Other.
        /// </summary>
        AlbumTypeEnum ToAlbumType(string s)
        {
            if (s == "Other")
                return AlbumTypeEnum.Other;
            else if (s == "CameraRoll")
                return AlbumTypeEnum.CameraRoll;
            else if (s == "PhotoLibrary")
                return AlbumTypeEnum.PhotoLibrary;
            else if (s == "PhotoStream")
                return AlbumTypeEnum.PhotoStream;
            else if (s == "PhotoShare")
                return AlbumTypeEnum.PhotoShare;
            else if (s == "Video")
                return AlbumTypeEnum.Video;
            else if (s == "Panoramas")
                return AlbumTypeEnum.Panoramas;
            else if (s == "CustomerAlbum")
                return AlbumTypeEnum.CustomerAlbum;
            else if (s == "PhotoBursts")
                return AlbumTypeEnum.PhotoBursts;
            else//默认
                return AlbumTypeEnum.Other;
        }
    }
}
