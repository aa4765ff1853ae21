/*
 * Handles one request from the desktop client per ReadMessage call, chosen by the request's
 * "Command" value: list the recordings on the connected device, copy chosen recordings into a
 * local folder, or delete chosen recordings. Each handler builds a reply dictionary holding
 * "Command", "Udid" and usually "state", sends it with SendData and then calls Close. Listing
 * passes each recording entry through GetTracksObj and ToIPodTrackSize to turn it into a plain
 * dictionary. Copying builds every local path through CombineInFolder and sends progress messages
 * while a copy runs. The msglist field is state that GetMessageText fills on its first call and
 * reuses afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using VelraLixClass;
using VelraLixClass.DataTypes;
using VelraLixClass.IPodDevice.FileSystems;
using VelraLixClass.Parsers;
using VelraLixClass.Parsers.iTunesDB;
using VelraLixClass.Parsers.Recordings;
using VelraLixClass.Utils;
using VelraLixTools.SysLog;
using WinModelHelper;
namespace MacIosService
{
    public class VoiceMemosService : ServiceBase
    {
        public VoiceMemosService() { }
        /// <summary>
        /// Maps message keys to English display text. It stays null until GetMessageText first runs
        /// and is then reused for every later call on this instance.
        /// </summary>
        Dictionary<String, String> msglist;
        public override void ReadMessage()
        {
            // Locking on the instance lets only one ReadMessage call at a time read a request and
            // work on the device through this object. A second caller waits until the first has
            // finished.
            lock (this)
            {
                try
                {
                    Dictionary<object, object> receivedValue = Receive() as Dictionary<object, object>;
                    // A received value that is not a dictionary, or that fails HasCommand, is
                    // dropped: the method returns without sending a reply or calling Close.
                    if (receivedValue != null && HasCommand(receivedValue))
                    {
                        String objCommand = receivedValue["Command"].ToString();
                        if (objCommand == "GetVoiceMemos")
                        {
                            Dictionary<Object, Object> objValue3 = new Dictionary<object, object>();
                            objValue3.Add("Command", "GetVoiceMemos");
                            objValue3.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            RecordingFile recordFileHandle1 = RecordingFile.GetRecordingFile(device);
                            recordFileHandle1.initDevice(device);
                           
                            // When CheckRecordingDB reports false, the client gets state "off" and
                            // no "Trackslist" key. On this path and on the success path below,
                            // Close runs only if SendData returned true.
                            if (!recordFileHandle1.CheckRecordingDB())
                            {
                                objValue3.Add("state", "off");
                                if (SendData(objValue3))
                                {
                                    Close();                                
                                }
                                return;
                            }
                            List<RecordingEntry> recordFilelist = recordFileHandle1.GetRecordingFile(true);
                            // A null list still produces a reply, but it has neither "Trackslist"
                            // nor "state", so the client sees only Command and Udid.
                            if (recordFilelist != null)
                            {
                                this.GetTracksObj(objValue3, recordFilelist);
                            }
                            if (SendData(objValue3))
                            {
                                Close();                               
                            }
                        }
                        else if (objCommand == "ExportVoiceMemos")
                        {
                            Dictionary<Object, Object> result = new Dictionary<Object, object>();
                            result.Add("Command", "ExportVoiceMemos");
                            // "pathList" and "DBId" grow in step: entry i of each describes the
                            // same copied recording, giving its local file path and the key of its
                            // source entry.
                            result["pathList"] = new List<object>();
                            result["DBId"] = new List<object>();
                            // Each key of "source" becomes the base name of the saved file. Only
                            // the first entry of its inner dictionary is read: that entry's key is
                            // reported back in "DBId", and its value is the recording's path on
                            // the device, whose extension is reused. An empty inner dictionary
                            // makes First throw, and a missing or non-dictionary "source" fails at
                            // the foreach; both land in the outer catch.
                            Dictionary<Object, Object> sources = receivedValue["source"] as Dictionary<object, object>;
                            String destValue = receivedValue["destination"].ToString();
                            // One handler serves every copy in this request. Each callback sends a
                            // separate "FileCopy" message carrying the byte counts as strings, so
                            // the client receives progress messages before the final result.
                            FileCopyProgressHandler progressHandler = new FileCopyProgressHandler((long fileLength, long bytesTransferred, int byteCopy) =>
                            {
                                Dictionary<Object, Object> dicProgress = new Dictionary<object, object>();
                                dicProgress.Add("Command", "ExportVoiceMemos");
                                dicProgress.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                dicProgress.Add("byteCopy", byteCopy.ToString());
                                dicProgress.Add("fileLength", fileLength.ToString());

                                dicProgress.Add("state", "FileCopy");
                                SendData(dicProgress);
                            });
                            foreach (KeyValuePair<Object, Object> item in sources)
                            {
                                Dictionary<Object, Object> tempValue = item.Value as Dictionary<Object, Object>;

                                // Example: key "Memo1", a device path ending in "x.m4a" and
                                // destination "D:\out" give "D:\out\Memo1.m4a". CombineInFolder
                                // throws if the key would place the file outside the destination
                                // folder.
                                String destFileToSave = CombineInFolder(destValue, item.Key + Path.GetExtension(tempValue.First().Value.ToString()));
                                if (!File.Exists(destFileToSave))
                                {
                                    String localFile = CombineInFolder(destValue, item.Key + Path.GetExtension(tempValue.First().Value.ToString()));
                                    // The handler is attached just before the copy and removed
                                    // just after it, so progress events from the device file
                                    // system reach the client only while this command's copy is
                                    // running.
                                    device.FileSystem.FileCopyProgress += progressHandler;
                                    try
                                    {
                                        device.FileSystem.CopyFileFromDevice(tempValue.First().Value.ToString(), localFile);
                                    }
                                    finally
                                    {
                                        device.FileSystem.FileCopyProgress -= progressHandler;
                                    }
                                    (result["pathList"] as List<object>).Add(localFile);
                                    (result["DBId"] as List<object>).Add(tempValue.First().Key);
                                    continue;
                                }
                                else
                                {
                                    // When the plain name is taken, suffixes are tried from (0)
                                    // upward and the first free one is used, e.g. Memo1(0).m4a,
                                    // then Memo1(1).m4a. Existing files are therefore never
                                    // overwritten.
                                    int j = 0;
                                    while (true)
                                    {
                                        String localFile = CombineInFolder(destValue, item.Key + "(" + j + ")" + Path.GetExtension(tempValue.First().Value.ToString()));
                                        if (!File.Exists(localFile))
                                        {
                                            // On this path the path and key are recorded before
                                            // the copy starts, so if the copy throws, the failure
                                            // reply below lists the failed file along with those
                                            // already copied.
                                            try
                                            {
                                                (result["pathList"] as List<object>).Add(localFile);
                                                (result["DBId"] as List<object>).Add(tempValue.First().Key);
                                                device.FileSystem.FileCopyProgress += progressHandler;
                                                try
                                                {
                                                    device.FileSystem.CopyFileFromDevice(tempValue.First().Value.ToString(), localFile);
                                                }
                                                finally
                                                {
                                                    device.FileSystem.FileCopyProgress -= progressHandler;
                                                }
                                            }
                                            catch (SystemException sysErr)
                                            {
                                                // A SystemException during a suffixed copy ends the
                                                // whole request. The partial result goes out with
                                                // state "off" and the exception text in "msg", and
                                                // the remaining items are not processed.
                                                result.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                result.Add("state", "off");
                                                result.Add("msg", sysErr.Message);
                                                SendData(result);
                                                Close();
                                                return;
                                            }
                                            break;
                                        }
                                        j++;
                                    }
                                }
                            }
                            // Reached only after every source item has been handled; the lists
                            // keep the order in which the items were enumerated.
                            result.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            result.Add("state", "ok");
                            SendData(result);
                            Close();
                        }
                        else if (objCommand == "DeleteVoiceMemos")
                        {

                            Thread.Sleep(300);
                            ManualResetEvent mrLoad = new ManualResetEvent(false);
                            CommonEnum.Nodes nodes = ToNodes(receivedValue["nodes"].ToString());
                            List<Track> tracks = new List<Track>();
                            // "dbidlist" and "pathlist" must arrive as object arrays. Anything
                            // else leaves null here, and the Length read throws, which the outer
                            // catch reports.
                            Object[] dbidValues = receivedValue["dbidlist"] as Object[];
                            string[] DBIDList = new string[dbidValues.Length];
                            for (int i = 0; i < dbidValues.Length; i++)
                            {
                                DBIDList[i] = dbidValues[i].ToString();
                            }
                            Object[] pathValues = receivedValue["pathlist"] as Object[];
                            string[] PathList = new string[pathValues.Length];
                            for (int i = 0; i < pathValues.Length; i++)
                            {
                                PathList[i] = pathValues[i].ToString();
                            }
                            Dictionary<Int32, String> recordingPaths = new Dictionary<int, string>();
                            // Identifiers and paths are paired by position, e.g. dbidlist
                            // ["12","15"] and pathlist ["a.m4a","b.m4a"] give {12: "a.m4a", 15:
                            // "b.m4a"}. A non-numeric identifier, a repeated identifier or a
                            // pathlist shorter than dbidlist throws and goes to the outer catch.
                            // Paths beyond dbidlist's length are ignored.
                            for (int i = 0; i < DBIDList.Length; i++)
                            {
                                recordingPaths.Add(int.Parse(DBIDList[i]), PathList[i]);
                            }

                            RecordingFile recordFileHandle1 = RecordingFile.GetRecordingFile(device);
                            recordFileHandle1.initDevice(device);
                            // DeleteRecording receives the device's iPhoneObject together with the
                            // identifier-to-path map built above.
                            bool res = recordFileHandle1.DeleteRecording(device.iPhoneObject, recordingPaths);
                            Dictionary<Object, Object> objValue3 = new Dictionary<object, object>();
                            objValue3.Add("Command", "DeleteVoiceMemos");
                            objValue3.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            // The reply carries state "ok" when a recording was removed, else "off".
                            objValue3.Add("state", res ? "ok" : "off");
                            SendData(objValue3);
                            Close();
                        }
                    }
                }
                catch (SystemException sysErr)
                {
                    // Catches any SystemException from the three handlers, including missing
                    // request keys, parse failures, the path check in CombineInFolder and copy
                    // errors. The message is logged, sent to the client through SendErr, and Close
                    // is called.
                    LogMessager.WriteDebug("ReadMessage" + sysErr.Message);
                    //已发送错误信息返回给CLiet
                    SendErr(sysErr.Message);
                    //退出
                    Close();
                }
            }

        }
        /// <summary>
        /// Joins a file name onto a folder and refuses any result that resolves outside that folder
        /// by throwing UnauthorizedAccessException, which ReadMessage's catch reports to the client.
        /// </summary>
        private static String CombineInFolder(String folder, String fileName)
        {
            String path = Path.Combine(folder, fileName);
            // A null or empty folder is treated as the current directory, so bare file names
            // resolve there.
            String root = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops a sibling folder with a longer name from passing the
            // prefix test: with root "C:\out\", the path "C:\out2\a.m4a" fails, while
            // "C:\out\a.m4a" passes.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves "..", so the file name "..\a.m4a" with folder "C:\out" becomes
            // "C:\a.m4a" and is refused. The prefix comparison ignores case.
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Invalid file name: " + fileName);
            }
            return path;
        }
        /// <summary>
        /// Copies a recording entry's fields into a dictionary keyed by field name. Name, Path,
        /// Recordingkey and Time are added only when non-empty, while Pid, Recorded, Timelength and
        /// Z_PK are always added.
        /// </summary>
        private Dictionary<object, object> GetDicRec(RecordingEntry Entry)
        {
            Dictionary<object, object> obj = new Dictionary<object, object>();
            if (!String.IsNullOrEmpty(Entry.Name))
            {
                obj.Add("Name", Entry.Name);
            }
            if (!String.IsNullOrEmpty(Entry.Path))
            {
                obj.Add("Path", Entry.Path);
            }
            obj.Add("Pid", Entry.Pid);
            obj.Add("Recorded", Entry.Recorded);
            if (!String.IsNullOrEmpty(Entry.Recordingkey))
            {
                obj.Add("Recordingkey", Entry.Recordingkey);
            }
            if (!String.IsNullOrEmpty(Entry.Size))
            {
                obj.Add("Size", Entry.Size);
            }
            else
            {
                obj.Add("Size", Entry.Sizelength);
            }
            if (!String.IsNullOrEmpty(Entry.Time))
            {
                obj.Add("Time", Entry.Time);
            }
            obj.Add("Timelength", Entry.Timelength);
            obj.Add("Z_PK", Entry.Z_PK);
            return obj;
        }
        /// <summary>
        /// Appends one dictionary per recording to a new "Trackslist" list in objValue1, using the
        /// field names the client reads (Title, Length, DBId, dates, size). The list is stored
        /// before the loop and the catch swallows every exception, so an entry that throws leaves
        /// the earlier entries in the list and no error is returned.
        /// </summary>
        public void GetTracksObj(Dictionary<Object, Object> objValue1, List<RecordingEntry> sourceTracks)
        {
            try
            {
                objValue1["Trackslist"] = new List<object>();

                for (int i = 0; i < sourceTracks.Count; i++)
                {
                    Dictionary<Object, Object> objValue = new Dictionary<object, object>();
                    // "FileIsExist" is set to true for every entry without checking the device.
                    objValue.Add("FileIsExist", true);
                    if (!String.IsNullOrEmpty(sourceTracks[i].Path))
                    {
                        objValue.Add("FilePath", sourceTracks[i].Path);
                    }

                    // Only a null Size falls back to Sizelength. An empty Size string still goes
                    // to ToIPodTrackSize, which parses it as 0.
                    if (sourceTracks[i].Size != null)
                    {
                        objValue.Add("IPodTrackSize", ToIPodTrackSize(sourceTracks[i].Size));
                    }
                    else
                    {
                        objValue.Add("IPodTrackSize", ToIPodTrackSize(sourceTracks[i].Sizelength.ToString()));
                    }

                    if (!String.IsNullOrEmpty(sourceTracks[i].Recordingkey))
                    {
                        objValue.Add("Recordingkey", sourceTracks[i].Recordingkey);
                    }
                    objValue.Add("Recorded", sourceTracks[i].Recorded.ToString());

                    objValue.Add("Z_PK", sourceTracks[i].Z_PK.ToString());
                    DateTime value_date;
                    // When Time cannot be parsed, TryParse leaves DateTime.MinValue. The single
                    // parsed value fills all three date fields.
                    DateTime.TryParse(sourceTracks[i].Time,out value_date);
                    objValue.Add("DateAdded", value_date);
                    objValue.Add("DateLastModified", value_date);
                    objValue.Add("DateLastPlayed", value_date);

                    objValue.Add("MediaTypeName", "VoiceMemo");
                    // Pid is sent as "DBId", and Z_PK goes out separately as a string.
                    objValue.Add("DBId", sourceTracks[i].Pid);

                    if (!String.IsNullOrEmpty(sourceTracks[i].Name))
                    {
                        objValue.Add("Title", sourceTracks[i].Name);
                    }
                    objValue.Add("Length", sourceTracks[i].Timelength.ToString());
                    (objValue1["Trackslist"] as List<object>).Add(objValue);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Converts a byte count given as text into a dictionary of the IPodTrackSize values
        /// "ByteCount", "ReviseSize" and "TrackSizeMB". Text that does not parse counts as 0, so
        /// "abc" and "" both give the values for size 0, while "2048" uses 2048.
        /// </summary>
        private Object ToIPodTrackSize(String size)
        {
            long byteCount = 0;
            long.TryParse(size, out byteCount);
            IPodTrackSize trackSize = new IPodTrackSize(byteCount);
            // A null size returns null, even though TryParse has already treated it as 0 and an
            // IPodTrackSize was built.
            if (size != null)
            {
                return new Dictionary<object, object>()
                {
                    { "ByteCount",trackSize.NewByteCount},
                    { "ReviseSize",trackSize.ReviseSize},
                    { "TrackSizeMB",trackSize.TrackSizeMB}
                };
            }
            return null;
        }
        /// <summary>
        /// Maps a category name to its CommonEnum.Nodes value by exact, case-sensitive comparison.
        /// Any string that matches none of the tests, null included, returns Calendar, the same
        /// result as "Category_Calendar".
        /// </summary>
        private CommonEnum.Nodes ToNodes(string s)
        {
            if (s == "Category_Playlist")
            {
                return CommonEnum.Nodes.Playlist;
            }
            if (s == "Category_AllMedia")
            {
                return CommonEnum.Nodes.AllMedia;
            }
            if (s == "Category_iBooks")
            {
                return CommonEnum.Nodes.iBooks;
            }
            if (s == "Category_Movies")
            {
                return CommonEnum.Nodes.Movies;
            }
            if (s == "Category_Music")
            {
                return CommonEnum.Nodes.Music;
            }
            if (s == "Category_MusicVideo")
            {
                return CommonEnum.Nodes.MusicVideo;
            }
            if (s == "Category_HomeVideo")
            {
                return CommonEnum.Nodes.HomeVideo;
            }
            if (s == "Category_PodCasts")
            {
                return CommonEnum.Nodes.PodCasts;
            }
            if (s == "Category_Ringtone")
            {
                return CommonEnum.Nodes.Ringtone;
            }
            if (s == "Category_TVShow")
            {
                return CommonEnum.Nodes.TVShow;
            }
            if (s == "Category_VoiceMemos")
            {
                return CommonEnum.Nodes.VoiceMemos;
            }
            if (s == "Category_Audiobook")
            {
                return CommonEnum.Nodes.Audiobook;
            }
            if (s == "Category_FileSystem")
            {
                return CommonEnum.Nodes.FileSystem;
            }
            if (s == "Category_Applications")
            {
                return CommonEnum.Nodes.Applications;
            }
            if (s == "Category_iTunesLib")
            {
                return CommonEnum.Nodes.iTunesLib;
            }
            if (s == "Category_iTunesU")
            {
                return CommonEnum.Nodes.iTunesU;
            }
            if (s == "Category_Storage")
            {
                return CommonEnum.Nodes.Storage;
            }
            if (s == "Category_Photos")
            {
                return CommonEnum.Nodes.Photos;
            }
            if (s == "Category_Bookmark")
            {
                return CommonEnum.Nodes.Bookmark;
            }
            if (s == "Category_Note")
            {
                return CommonEnum.Nodes.Note;
            }
            if (s == "Category_Contact")
            {
                return CommonEnum.Nodes.Contacts;
            }
            if (s == "Category_Calendar")
            {
                return CommonEnum.Nodes.Calendar;
            }
            return CommonEnum.Nodes.Calendar;
        }
        /// <summary>
        /// 获取信息文字
        /// </summary>
        /// <param name="message"></param>
        /// <param name="parms"></param>
        /// <returns></returns>
        public string GetMessageText(string message, params Object[] parms)
        {
            // Every call writes the raw key to the console before any lookup.
            Console.WriteLine(message);
            // The table is built once, on first use, and holds four keys. Any other key falls back
            // to the key itself.
            if (msglist == null)
            {
                msglist = new Dictionary<string, string>();
                msglist.Add("ImportSync_id_1", "Preparing Sync, Please wait...");
                msglist.Add("ImportSync_id_20", "Preparing Transfer..");
                msglist.Add("ImportSync_id_2", "Device Preparing Data, Please wait...");
                msglist.Add("MSG_COM_Update_DataBase", "Updating database data, please wait…");

            }
            string message2 = null;
            // Because parms is a params array, a call with no extra arguments passes an empty
            // array rather than null, so any non-empty message takes this branch. The else branch
            // serves a null or empty message, or an explicit null array.
            if (parms != null && !String.IsNullOrEmpty(message))
            {
                // "MSG_COM_Transfer_Result" is answered with the key text "MSG_Transfer_Success"
                // instead of a table lookup.
                if (message == "MSG_COM_Transfer_Result")
                {
                    message2 = "MSG_Transfer_Success";
                }
                else
                {
                    try
                    {
                        // A key missing from the table makes the indexer throw
                        // KeyNotFoundException, and the catch then uses the key itself as the
                        // text.
                        message2 = msglist[message];
                    }
                    catch
                    {
                        message2 = message;
                    }
                }

                if (String.IsNullOrEmpty(message2))
                {
                    message2 = message;
                }
                // Formatting runs only when arguments were given: "Copied {0}" with 3 returns
                // "Copied 3", while "ImportSync_id_1" with no arguments returns "Preparing Sync,
                // Please wait...". A placeholder index beyond the arguments makes string.Format
                // throw, and this method does not catch it.
                if (parms.Length > 0)
                {
                    message2 = string.Format(message2, parms);
                }
            }
            else
            {
                // A null message returns null and an empty one returns "" without a lookup. A
                // non-empty key passed with an explicit null array is still looked up.
                message2 = message;
                if (!String.IsNullOrEmpty(message2))
                {
                    try
                    {
                        message2 = msglist[message];
                    }
                    catch
                    {
                        message2 = message;
                    }
                }
            }
            return message2;

        }
    }
}
