/*
 * Handles one client request at a time by reading its "Command" value and running the matching app
 * operation on the connected device: listing apps, installing packages, exporting app archives
 * into a local folder, removing apps, or writing app icon files. Every branch gets the device's
 * AppManager through getSharedAppManager and calls initDevice on it before use. Each branch then
 * replies with dictionaries that carry "Command", usually "Udid", and a "state" such as
 * "ProgressFileName", "FileCopy" or "FileTotalProgress". All branches except the list request
 * finish with a reply whose state is "ok". Any SystemException inside the handler is logged,
 * reported through SendErr and followed by Close. CombineInFolder keeps generated file paths
 * inside the requested folder, and the remaining helpers turn app entries into reply dictionaries,
 * map category names to Nodes values and look up message texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MacIosService
{
    /// <summary>
    /// Request handler built on ServiceBase. It relies on the inherited Receive, SendData, SendErr,
    /// Close, HasCommand and device members for transport and for the connected device.
    /// </summary>
    public class AppService : ServiceBase
    {
        /// <summary>
        /// Filled lazily with four fixed entries on the first GetMessageText call and reused by
        /// later calls on the same instance.
        /// </summary>
        Dictionary<string, string> msglist = null;
        private static VelraLixClass.Applications.AppManager.TransAppValueHanlder ca = null;

        public AppService()
        {          
        }
        
        /// <summary>
        /// Reads one message and dispatches it. Locking on the instance makes concurrent calls on
        /// the same service run one after another. A message that is not a Dictionary&lt;object,
        /// object&gt;, that fails HasCommand, or whose command matches no branch gets no reply and
        /// leaves the connection open.
        /// </summary>
        public override void ReadMessage()
        {
            lock (this)
            {
                try
                {
                    // The "as" cast yields null for any other payload type, so such a message is
                    // ignored rather than raising an exception.
                    var value = Receive() as Dictionary<object, object>;
                    if (value != null && HasCommand(value))
                    {
                        // Commands are matched by exact, case-sensitive string comparison.
                        var command = value["Command"].ToString();
                        if (command == "GetApp")//get applist by device
                        {
                            var objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "GetApp");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            VelraLixClass.Applications.AppManager appManager = VelraLixClass.Applications.AppManager.getSharedAppManager(device);
                            appManager.initDevice(device);
                            // If LoadDeviceApps returns null, the reply is still sent, but it has
                            // no "Trackslist" key at all instead of an empty list.
                            List<VelraLixClass.Applications.ApplicationEntry> sourceTracks = appManager.LoadDeviceApps(true);
                            if (sourceTracks != null)
                            {
                                GetTracksObj(objValue1, sourceTracks);
                            }
                            // Close runs only when SendData reports success, so a failed send
                            // leaves the connection open.
                            if (SendData(objValue1))
                            {
                                Close();
                            }
                        }
                        else if (command == "AddApps")//import IPAs
                        {
                            // If "path" is missing or is not an array, a KeyNotFoundException or
                            // NullReferenceException follows. Both derive from SystemException, so
                            // the outer catch reports the error.
                            object[] pathlist = value["path"] as object[];
                            string[] packagePaths = new string[pathlist.Length];
                            Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                            objValue1["Trackslist"] = new List<object>();
                            VelraLixClass.Applications.AppManager appManager = VelraLixClass.Applications.AppManager.getSharedAppManager(device);
                            appManager.initDevice(device);
                            for (int ii = 0; ii < pathlist.Length; ii++)
                            {
                                packagePaths[ii] = pathlist[ii].ToString();
                            }
                            for (int i = 0; i < packagePaths.Length; i++)
                            {
                                var s = packagePaths[i];
                                // The package's file name without its extension becomes the app
                                // name; for example, a path ending in Game.ipa gives "Game".
                                string appName = Path.GetFileNameWithoutExtension(s);
                                VelraLixClass.Parsers.Application.AppModel model = new VelraLixClass.Parsers.Application.AppModel() { AppName = appName, LocationPath = s };
                                // Packages are installed one after another in request order, and
                                // each install finishes before its progress message is sent.
                                appManager.InstallApplication(IPhoneConnector.ArchiveTypeEnum.TypeZip, model, true);

                                Dictionary<object, object> objValuen = new Dictionary<object, object>();
                                objValuen.Add("Command", "AddApps");
                                objValuen.Add("fileName", appName);
                                objValuen.Add("state", "ProgressFileName");
                                // Sends one "ProgressFileName" message per package, after that
                                // package's install call has returned.
                                SendData(objValuen);
                                ((List<object>)objValue1["Trackslist"]).Add(s);
                            }

                            // Command, Udid and state are added only now, after the loop has
                            // filled Trackslist with the source paths. This branch does not call
                            // Close after its final reply.
                            objValue1.Add("Command", "AddApps");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                        }
                        else if (command == "ExportApp")//export data
                        {
                            var objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "ExportApp");
                            objValue1["pathList"] = new List<object>();
                            objValue1["DBId"] = new List<object>();
                            VelraLixClass.Applications.AppManager appManager = VelraLixClass.Applications.AppManager.getSharedAppManager(device);
                            appManager.initDevice(device);
                            // Local folder that receives the exported archives. Each archive path
                            // is checked against it through CombineInFolder.
                            string destinationPath = value["destination"].ToString();
                            // Forwards copy progress as strings. The handler is attached only
                            // around each CopyFileFromDevice call, so it reports only the file
                            // currently being exported.
                            VelraLixClass.IPodDevice.FileSystems.FileCopyProgressHandler fHandler = (long fileLength, long bytesTransferred, int byteCopy) =>
                            {
                                var objValue2 = new Dictionary<object, object>();
                                objValue2.Add("Command", "ExportApp");
                                objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                objValue2.Add("byteCopy", byteCopy.ToString());
                                objValue2.Add("fileLength", fileLength.ToString());
                                objValue2.Add("state", "FileCopy");
                                SendData(objValue2);
                            };
                            object[] sourceTracks = value["source"] as object[];
                            string[] source = new string[sourceTracks.Length];
                            for (int ii = 0; ii < sourceTracks.Length; ii++)
                            {
                                source[ii] = sourceTracks[ii].ToString();
                            }
                            for (int i = 0; i < source.Length; i++)
                            {
                                // Each requested key is compared with every AppKey in
                                // DeviceApplist. A key with no match produces no archive and no
                                // entry, and a key listed twice is exported twice.
                                for (int ii = 0; ii < appManager.DeviceApplist.Count; ii++)
                                {
                                    if (appManager.DeviceApplist[ii].AppKey == source[i])
                                    {
                                        VelraLixClass.Applications.AppManager.TransAppValueHanlder c = (long transValue) =>
                                        {
                                        };
                                        appManager.TransAppValueEvent += c;
                                        // After compression, the code looks for the archive on the
                                        // device at /ApplicationArchives/<AppKey>.zip; for
                                        // example, key com.example.app gives
                                        // /ApplicationArchives/com.example.app.zip.
                                        appManager.CompressSingleApp(appManager.DeviceApplist[ii], IPhoneConnector.ArchiveTypeEnum.TypeZip);
                                        appManager.TransAppValueEvent -= c;
                                        string realpath = "/ApplicationArchives/" + source[i] + ".zip";
                                        // Returns null when the key would place the file outside
                                        // the destination; for example, a key starting with "..\"
                                        // is skipped.
                                        string local = CombineInFolder(destinationPath, source[i] + ".zip");
                                        // If the path was rejected or the archive is missing on
                                        // the device, the app is left out of the reply without any
                                        // error message.
                                        if (local != null && device.FileSystem.FileExists(realpath))
                                        {
                                            device.FileSystem.FileCopyProgress += fHandler;
                                            try
                                            {
                                                device.FileSystem.CopyFileFromDevice(realpath, local);
                                            }
                                            finally
                                            {
                                                device.FileSystem.FileCopyProgress -= fHandler;
                                            }
                                            ((List<object>)objValue1["pathList"]).Add(local);
                                            ((List<object>)objValue1["DBId"]).Add(source[i]);
                                        }
                                    }
                                }
                            }
                            // pathList and DBId grow together, so index k of one list matches
                            // index k of the other; for example, pathList[0] is the local file for
                            // DBId[0].
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "DeleteApp")
                        {
                            Thread.Sleep(300);
                            ManualResetEvent m = new ManualResetEvent(false);
                            // The "nodes" value must be present. A missing key throws, and the
                            // outer catch reports it before any app is removed.
                            VelraLixClass.CommonEnum.Nodes nodes = ToNodes(value["nodes"].ToString());
                            object[] deleteApps = value["DeleteApps"] as object[];
                            VelraLixClass.Applications.AppManager appManager = VelraLixClass.Applications.AppManager.getSharedAppManager(device);
                            appManager.initDevice(device);
                            // Only items that have both "AppKey" and "Title" are removed; other
                            // dictionaries are skipped. An item that is not a dictionary causes a
                            // NullReferenceException, which the outer catch handles.
                            foreach (var item in deleteApps)
                            {
                                var aitem = item as Dictionary<object, object>;
                                if (aitem.ContainsKey("AppKey") && aitem.ContainsKey("Title"))
                                {
                                    string AppKey = aitem["AppKey"].ToString();
                                    string Title = aitem["Title"].ToString();
                                    appManager.RemoveApplication(AppKey, Title, true);
                                }
                            }
                            var objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "DeleteApp");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "AllMedia")
                        {
                            VelraLixClass.Applications.AppManager appManager = VelraLixClass.Applications.AppManager.getSharedAppManager(device);
                            appManager.initDevice(device);
                            // "AddTracks" and "DeleteTracks" are both optional. When both are
                            // present, all installs finish before any removal starts.
                            if (value.ContainsKey("AddTracks"))
                            {
                                object[] addTracks = value["AddTracks"] as object[];
                                // Forwards each TransSingleValueEvent value as "num" with state
                                // "FileTotalProgress". It is attached only for the length of each
                                // InstallApplication call.
                                VelraLixClass.Applications.AppManager.TransSingleValueHanlder cb = (long transValue) =>
                                {
                                    Dictionary<object, object> objValues = new Dictionary<object, object>();
                                    objValues.Add("Command", "AllMedia");
                                    objValues.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    objValues.Add("state", "FileTotalProgress");
                                    objValues.Add("num", transValue);
                                    SendData(objValues);
                                };
                                foreach (var item in addTracks)
                                {
                                    var citem = item as Dictionary<object, object>;
                                    if (citem.ContainsKey("LocalPath") && citem.ContainsKey("Title"))
                                    {
                                        string localPath = citem["LocalPath"].ToString();
                                        string Title = citem["Title"].ToString();
                                        VelraLixClass.Parsers.Application.AppModel model = new VelraLixClass.Parsers.Application.AppModel() { AppName = Title, LocationPath = localPath };

                                        Dictionary<object, object> objValuen = new Dictionary<object, object>();
                                        objValuen.Add("Command", "AllMedia");
                                        objValuen.Add("fileName", Title);
                                        objValuen.Add("state", "ProgressFileName");
                                        // Here the file-name message is sent before installing,
                                        // whereas AddApps sends it after each install.
                                        SendData(objValuen);

                                        appManager.TransSingleValueEvent += cb;
                                        try
                                        {
                                            appManager.InstallApplication(IPhoneConnector.ArchiveTypeEnum.TypeZip, model, true);
                                        }
                                        finally
                                        {
                                            appManager.TransSingleValueEvent -= cb;
                                        }
                                    }
                                }
                            }
                            if (value.ContainsKey("DeleteTracks"))
                            {                                
                                object[] deleteTracks = value["DeleteTracks"] as object[];
                                foreach (var item in deleteTracks)
                                {
                                    var titem = item as Dictionary<object, object>;
                                    if (titem.ContainsKey("AppKey") && titem.ContainsKey("Title"))
                                    {
                                        string AppKey = titem["AppKey"].ToString();
                                        string Title = titem["Title"].ToString();
                                        appManager.RemoveApplication(AppKey, Title, true);
                                    }
                                }
                            }
                            // The final "ok" is sent even when neither list was present or every
                            // item was skipped.
                            var objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "AllMedia");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "GetTracksArtwork")
                        {
                            var objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "GetTracksArtwork");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            // Maps each requested AppKey to the path of its icon file. It is sent
                            // inside the final reply.
                            Dictionary<object, object> ArtworkList = new Dictionary<object, object>();

                            VelraLixClass.Applications.AppManager appManager = VelraLixClass.Applications.AppManager.getSharedAppManager(device);
                            appManager.initDevice(device);

                            objValue1["ArtworkList"] = ArtworkList;

                            object[] DBId = value["dbid"] as object[];
                            string[] appKeys = new string[DBId.Length];
                            for (int ii = 0; ii < DBId.Length; ii++)
                            {
                                appKeys[ii] = DBId[ii].ToString();
                            }

                            // Folder that receives the icon files. Each file is named after the
                            // bare AppKey, with no extension.
                            string pathFolder = value["ArtworkPath"].ToString();

                            for (int i = 0; i < appKeys.Length; i++)
                            {
                                for (int ii = 0; ii < appManager.DeviceApplist.Count; ii++)
                                {
                                    if (appManager.DeviceApplist[ii].AppKey == appKeys[i])
                                    {
                                        try
                                        {
                                            string name = appManager.DeviceApplist[ii].AppKey;
                                            string fileName = CombineInFolder(pathFolder, name);
                                            // A key that would leave the folder stops the search
                                            // for that key, so the key never appears in
                                            // ArtworkList.
                                            if (fileName == null)
                                            {
                                                break;
                                            }
                                            // An existing file is deleted first, so an earlier
                                            // icon is not left in place when no new data arrives.
                                            if (File.Exists(fileName))
                                            {
                                                File.Delete(fileName);
                                            }
                                            // When no icon data comes back, no file is written.
                                            // The key is still added to ArtworkList with the
                                            // computed path.
                                            byte[] iconData = appManager.GetAppIconData(appKeys[i]);
                                            if (iconData != null)
                                            {
                                                using (FileStream fp = File.Create(fileName))
                                                {
                                                    fp.Write(iconData, 0, iconData.Length);
                                                }

                                                Dictionary<object, object> objValue2 = new Dictionary<object, object>();
                                                objValue2.Add("Command", "GetTracksArtwork");
                                                objValue2.Add("fileName", fileName);
                                                objValue2.Add("state", "ProgressFileName");
                                                SendData(objValue2);
                                            }
                                            // A key requested twice makes Add throw a
                                            // duplicate-key exception here. The empty catch
                                            // swallows it, so the key is listed only once.
                                            ArtworkList.Add(appKeys[i], fileName);
                                        }
                                        catch
                                        {
                                        }
                                        // Stops at the first matching app entry, whether or not
                                        // the icon was written.
                                        break;
                                    }
                                }
                            }
                            objValue1.Add("state", "ok");
                            if (SendData(objValue1))
                            {
                                Close();
                            }
                        }
                    }
                }
                catch (System.SystemException ex)
                {
                    // Any SystemException from any branch ends here: it is logged, sent to the
                    // client as an error and followed by Close.
                    VelraLixTools.SysLog.LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    SendErr(ex.Message);
                    Close();
                }
            }
        }
        /// <summary>
        /// Returns Path.Combine(folder, name) only if its full path lies inside the folder;
        /// otherwise it returns null. With folder C:\out, the name a.zip gives C:\out\a.zip, while
        /// ..\b.zip resolves to C:\b.zip and gives null. A rooted name such as D:\x also gives
        /// null, because Path.Combine returns it unchanged. An empty folder is checked against the
        /// current directory. The comparison ignores case, and the result is the combined path, not
        /// the full path. GetFullPath can throw on invalid characters.
        /// </summary>
        private static string CombineInFolder(string folder, string name)
        {
            string combined = Path.Combine(folder, name);
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string full = Path.GetFullPath(combined);
            // The trailing separator prevents a sibling such as C:\out2\x from passing as inside
            // C:\out.
            string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? combined : null;
        }
        /// <summary>
        /// Copies a recording entry into a reply dictionary. String fields are added only when
        /// non-empty, while Pid, Recorded, Sizelength, Timelength and Z_PK are always added.
        /// </summary>
        private Dictionary<object, object> GetDicRec(VelraLixClass.Parsers.Recordings.RecordingEntry Entry)
        {
            Dictionary<object, object> d = new Dictionary<object, object>();
            if (!string.IsNullOrEmpty(Entry.Name))
            {
                d.Add("Name", Entry.Name);
            }
            if (!string.IsNullOrEmpty(Entry.Path))
            {
                d.Add("Path", Entry.Path);
            }
            d.Add("Pid", Entry.Pid);
            d.Add("Recorded", Entry.Recorded);
            if (!string.IsNullOrEmpty(Entry.Recordingkey))
            {
                d.Add("Recordingkey", Entry.Recordingkey);
            }
            if (!string.IsNullOrEmpty(Entry.Size))
            {
                d.Add("Size", Entry.Size);
            }
            d.Add("Sizelength", Entry.Sizelength);
            if (!string.IsNullOrEmpty(Entry.Time))
            {
                d.Add("Time", Entry.Time);
            }
            d.Add("Timelength", Entry.Timelength);
            d.Add("Z_PK", Entry.Z_PK);
            return d;
        }
        /// <summary>
        /// Replaces objValue1["Trackslist"] with one dictionary per app. Optional text fields
        /// appear only when non-empty, and sizes appear only when greater than zero. Any exception,
        /// such as UIDeviceFamily not being a List&lt;object&gt;, ends the loop silently and keeps
        /// the entries built so far.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> objValue1, List<VelraLixClass.Applications.ApplicationEntry> sourceTracks)
        {
            try
            {
                objValue1["Trackslist"] = new List<object>();
                for (int i = 0; i < sourceTracks.Count; i++)
                {
                    Dictionary<object, object> d = new Dictionary<object, object>();
                    d.Add("FileIsExist", true);
                    d.Add("UIFileSharingEnabled", sourceTracks[i].UIFileSharingEnabled);
                    d.Add("LSSupportsOpeningDocumentsInPlace", sourceTracks[i].LSSupportsOpeningDocumentsInPlace);
                    d.Add("UISupportsDocumentBrowser", sourceTracks[i].UISupportsDocumentBrowser);
                    if (sourceTracks[i].AppSize > 0)
                        d.Add("IPodTrackSize", ToIPodTrackSize(sourceTracks[i].AppSize.ToString()));
                    if (!string.IsNullOrEmpty(sourceTracks[i].AppKey))
                    {
                        d.Add("AppKey", sourceTracks[i].AppKey);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Version))
                    {
                        d.Add("AppVersion", sourceTracks[i].Version);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].AppStoreID))
                    {
                        d.Add("AppStoreID", sourceTracks[i].AppStoreID);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].Copyright))
                    {
                        d.Add("Copyright", sourceTracks[i].Copyright);
                    }
                    if (sourceTracks[i].DocumentSize > 0)
                    {
                        d.Add("DocumentSize", sourceTracks[i].DocumentSize.ToString());
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].DTPlatformName))
                    {
                        d.Add("DTPlatformName", sourceTracks[i].DTPlatformName);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].MinimumOSVersion))
                    {
                        d.Add("MinimumOSVersion", sourceTracks[i].MinimumOSVersion);
                    }
                    if (!string.IsNullOrEmpty(sourceTracks[i].PurchaseDate))
                    {
                        d.Add("PurchaseDate", sourceTracks[i].PurchaseDate);
                    }
                    // DBId is always "0" for apps. The other commands identify apps by AppKey
                    // instead.
                    d.Add("DBId", "0");
                    if (!string.IsNullOrEmpty(sourceTracks[i].AppName))
                    {
                        d.Add("Title", sourceTracks[i].AppName);
                    }
                    d["UIDeviceFamily"] = new List<object>();
                    // Each device-family value is copied as its string form.
                    for (int ii = 0; ii < ((List<object>)sourceTracks[i].UIDeviceFamily).Count; ii++)
                    {
                        ((List<object>)d["UIDeviceFamily"]).Add(((List<object>)sourceTracks[i].UIDeviceFamily)[ii].ToString());
                    }

                    d.Add("MediaTypeName", "Applications");
                    ((List<object>)objValue1["Trackslist"]).Add(d);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Parses the size text into a long, or 0 if parsing fails, and returns the byte count,
        /// revised size and megabyte size computed by IPodTrackSize. For example, "1048576" is
        /// passed on as 1048576. The only caller passes AppSize.ToString(), which is never null.
        /// </summary>
        private object ToIPodTrackSize(string size)
        {
            long byteCount = 0;
            long.TryParse(size, out byteCount);
            VelraLixClass.DataTypes.IPodTrackSize trackSize = new VelraLixClass.DataTypes.IPodTrackSize(byteCount);
            if (size != null)
            {
                return new Dictionary<object, object> { 
                                { "ByteCount",trackSize.NewByteCount},
                                { "ReviseSize", trackSize.ReviseSize },
                                { "TrackSizeMB",trackSize.TrackSizeMB }
                            };
            }
            return null;
        }
        /// <summary>
        /// Maps a category name by exact, case-sensitive comparison. Any string that matches no
        /// branch, including null, falls back to Category_Calendar.
        /// </summary>
        private VelraLixClass.CommonEnum.Nodes ToNodes(string s)
        {
            if (s == "Category_Playlist")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Playlist;
            }
            else if (s == "Category_AllMedia")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_AllMedia;
            }
            else if (s == "Category_iBooks")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_iBooks;
            }
            else if (s == "Category_Movies")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Movies;
            }
            else if (s == "Category_Music")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Music;
            }
            else if (s == "Category_MusicVideo")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_MusicVideo;
            }
            else if (s == "Category_HomeVideo")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_HomeVideo;
            }
            else if (s == "Category_PodCasts")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_PodCasts;
            }
            else if (s == "Category_Ringtone")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Ringtone;
            }
            else if (s == "Category_TVShow")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_TVShow;
            }
            else if (s == "Category_VoiceMemos")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_VoiceMemos;
            }
            else if (s == "Category_Audiobook")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Audiobook;
            }
            else if (s == "Category_FileSystem")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_FileSystem;
            }
            else if (s == "Category_Applications")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Applications;
            }
            else if (s == "Category_iTunesLib")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_iTunesLib;
            }
            else if (s == "Category_iTunesU")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_iTunesU;
            }
            else if (s == "Category_Storage")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Storage;
            }
            else if (s == "Category_Photos")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Photos;
            }
            else if (s == "Category_Bookmark")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Bookmark;
            }
            else if (s == "Category_Note")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Note;
            }
            else if (s == "Category_Contact")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Contact;
            }
            else if (s == "Category_Calendar")
            {
                return VelraLixClass.CommonEnum.Nodes.Category_Calendar;
            }
            return VelraLixClass.CommonEnum.Nodes.Category_Calendar;
        }

        /// <summary>
        /// Writes the key to the console, then translates it. Known keys map to fixed English
        /// texts, and unknown keys come back unchanged. With at least one parameter, the text is
        /// formatted; for example, ("Copied {0}", 3) gives "Copied 3". A params call with no extra
        /// arguments passes an empty array, not null, so the first branch is taken. A null message
        /// is returned as null.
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
            string dd;
            if (parms != null && !string.IsNullOrEmpty(message))
            {
                // This key maps to "MSG_Transfer_Success" only when parms is not null; the else
                // branch looks it up in the table instead.
                if (message == "MSG_COM_Transfer_Result")
                {
                    dd = "MSG_Transfer_Success";
                }
                else
                {
                    try
                    {
                        // A missing key makes the indexer throw KeyNotFoundException, which the
                        // catch turns into the key itself.
                        dd = msglist[message];
                    }
                    catch
                    {
                        dd = message;
                    }
                }
                if (string.IsNullOrEmpty(dd))
                {
                    dd = message;
                }
                if (parms.Length > 0)
                {
                    // Braces in an untranslated message are read as format items, so text that is
                    // not a valid format string throws FormatException here.
                    dd = string.Format(dd, parms);
                }
            }
            else
            {
                dd = message;
                if (!string.IsNullOrEmpty(dd))
                {
                    try
                    {
                        // This branch handles a null parms array. It looks the key up the same way
                        // but never formats the text.
                        dd = msglist[message];
                    }
                    catch
                    {
                        dd = message;
                    }
                }
            }
            return dd;
        }
    }
}
