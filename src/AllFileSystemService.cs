/*
 * Serves one file-management request per call for a connected device. It reads a command
 * dictionary from the connection and answers with dictionary messages, each carrying the command
 * name, the device's Udid and a state. The commands list a device folder, copy local items onto
 * the device, export device files or folders to a local destination, and delete, create and rename
 * items. Before any branch runs, InitFileSystem rebinds the shared fileSystem and _iphone fields
 * from device. Transfers send a total size first, then one message per item, then a final ok, and
 * the branches close the connection after their last reply.
 */
using System;
using System.IO;
using VelraLixClass.IPodDevice;
using VelraLixClass.IPodDevice.FileSystems;
using System.Collections.Generic;
using IPhoneConnector;
using VelraLixClass.Entity;
using VelraLixTools.SysLog;

namespace MacIosService
{
	//IOS9以下版本用到的类
    public class AllFileSystemService : FileSystemService
    {
        public AllFileSystemService()
        {

        }
        /// <summary>
        /// Rebinds the fields the command branches share: fileSystem and _iphone come from the
        /// current device, and the default browsing path is the root "/". The as-cast leaves
        /// _iphone null when the provider is not an IPhone, and the copy, export and rename
        /// branches pass or call _iphone.
        /// </summary>
        private void InitFileSystem()
        {
            fileSystem = device.FileSystem;
            _userStoragePath = "/";
            _iphone = fileSystem.GetProvider() as IPhone;
        }

        /// <summary>
        /// Handles exactly one received message: it reads it, dispatches on the Command value,
        /// sends the replies and closes the connection. A message that is not a
        /// Dictionary&lt;object, object&gt;, or that HasCommand rejects, gets no reply and no Close
        /// here.
        /// </summary>
        public override void ReadMessage()
        {
            // Locks on the instance, so two ReadMessage calls on the same service object, or any
            // other code locking it, run one at a time.
            lock (this)
            {

                try
                {
                    object value = Receive();
                    Dictionary<object, object> objs = value as Dictionary<object, object>;
                    if (objs != null)
                    {
                        if (HasCommand(objs))
                        {
                            // The command string is compared exactly and case-sensitively. An
                            // unknown command falls through every branch, sending nothing and
                            // leaving the connection open.
                            string command = objs["Command"].ToString();
                            
                            // Runs before dispatch, so each branch works on the file system of the
                            // device bound when this message arrives.
                            InitFileSystem();
                            if (command == "GetUFilelist")
                            {
                                //得到用户下载的所有文件
                                string path = _userStoragePath;
                                // Without CurrentPath the listing is of "/", the value set by
                                // InitFileSystem.
                                if (objs.ContainsKey("CurrentPath"))
                                {
                                    path = objs["CurrentPath"].ToString();
                                }
                                Dictionary<object, object> valueObjs = new Dictionary<object, object>();
                                valueObjs.Add("Command", "GetUFilelist");
                                valueObjs.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                List<object> entries = new List<object>();
                                // The list is attached before it is filled. The entries added
                                // below still land in the reply because the dictionary holds this
                                // same list object.
                                valueObjs["FlieList"] = entries;
                                // Folders are listed before files, so the client receives all
                                // folder entries first, each with IsFolder true.
                                List<FileInfoEntity> FolderList = fileSystem.GetAllFolders(path);
                                if (FolderList != null && FolderList.Count > 0)
                                {
                                    foreach (FileInfoEntity item in FolderList)
                                    {
                                        // Drops the last nine characters of LastEditedTime and
                                        // parses the rest as a long, e.g. "1500000000123456789"
                                        // becomes 1500000000. A value shorter than nine characters
                                        // throws ArgumentOutOfRangeException, and a non-numeric
                                        // one throws FormatException. Both are SystemExceptions,
                                        // so one bad entry aborts the whole listing through the
                                        // outer catch.
                                        long Timestamplong = long.Parse(item.LastEditedTime.Substring(0, item.LastEditedTime.Length - 9));

                                        DateTime dtStart = GetDateTimeFromTimeStamp1970(Timestamplong,(int)device.DeviceInfo.TimeZoneOffsetFromUTC);
                                        Dictionary<object, object> value1 = new Dictionary<object, object>();
                                        value1.Add("Title", item.FileName);
                                        value1.Add("ModifyDate", dtStart.ToString("yyyy-MM-dd HH:mm:ss"));
                                        value1.Add("ItemSize", item.FileSize.ToString());
                                        value1.Add("Parent", path);
                                        value1.Add("FilePath", item.FilePath);
                                        value1.Add("IsFolder", true);
                                        entries.Add(value1);
                                    }
                                }
                                List<FileInfoEntity> fileList = fileSystem.GetAllFiles(path);
                                if (fileList != null && fileList.Count > 0)
                                {
                                    foreach (FileInfoEntity item in fileList)
                                    {
                                        // Same nine-character trimming as for folders, with the
                                        // same failure cases.
                                        long Timestamplong = long.Parse(item.LastEditedTime.Substring(0, item.LastEditedTime.Length - 9));

                                        DateTime dtStart = GetDateTimeFromTimeStamp1970(Timestamplong,(int)device.DeviceInfo.TimeZoneOffsetFromUTC);
                                        Dictionary<object, object> value1 = new Dictionary<object, object>();
                                        value1.Add("Title", item.FileName);
                                        value1.Add("ModifyDate", dtStart.ToString("yyyy-MM-dd HH:mm:ss"));
                                        value1.Add("ItemSize", item.FileSize.ToString());
                                        value1.Add("Parent", path);
                                        value1.Add("FilePath", item.FilePath);
                                        // Only file entries carry bytecount; folder entries have
                                        // ItemSize alone.
                                        value1.Add("bytecount", item.bytecount);
                                        value1.Add("IsFolder", false);
                                        entries.Add(value1);
                                    }
                                }
                                // The connection is closed only when the send reports success;
                                // otherwise it stays open.
                                if (SendData(valueObjs))
                                {
                                    Close();
                                }
                            }
                            else if (command == "CopyFilesToIPhone")
                            {
                                //拷贝文件或文件夹到设备上
                                object[] valueArry = (object[])objs["PathList"];
                                // pathlist gathers the name CopyItemToDevice returns for each
                                // item, and it is reported as OkPath in the final message. A
                                // missing PathList, or one that is not an object[], throws above
                                // and ends in the outer catch.
                                List<object> pathlist = new List<object>();
                                // Without CurrentPath the target folder is the empty string, which
                                // is passed unchanged to CopyItemToDevice.
                                string targetFolderPath = string.Empty;
                                if (objs.ContainsKey("CurrentPath"))
                                {
                                    targetFolderPath = objs["CurrentPath"].ToString();
                                }
                                //计算所有文件的大小
                                long ifileLength = 0;
                                // A first pass sums the local sizes so the client gets the total
                                // before any byte is copied. The same array is walked a second
                                // time for the actual copy.
                                foreach (object item in valueArry)
                                {
                                    ifileLength += CalculateLocalFolderSize(item.ToString());
                                }
                                Dictionary<object, object> value1 =new Dictionary<object, object>();
                                value1.Add("Command", "CopyFilesToIPhone");
                                value1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                // FileSize is sent as a long here, while the two export branches
                                // send it as a string.
                                value1.Add("FileSize", ifileLength);
                                value1.Add("state", "FileSize");
                                // The send result is ignored, so copying goes ahead even if this
                                // size message is not delivered.
                                SendData(value1);

                                // Items are copied in request order, and each finished item is
                                // reported with state FileNum before the next one starts.
                                foreach (object item in valueArry)
                                {
                                    //传输文件到IOS设备
                                    string fileName = CopyItemToDevice(_iphone, item.ToString(), targetFolderPath);
                                    Dictionary<object, object> value2 = new Dictionary<object, object>();
                                    value2.Add("Command", "CopyFilesToIPhone");
                                    value2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    value2.Add("FileName", fileName);
                                    value2.Add("state", "FileNum");
                                    pathlist.Add(fileName);
                                    SendData(value2);
                                }
                                Dictionary<object, object> value3 = new Dictionary<object, object>();
                                value3.Add("Command", "CopyFilesToIPhone");
                                value3.Add("OkPath", pathlist.ToArray());
                                value3.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                value3.Add("state", "ok");
                                SendData(value3);
                                // Closes after the final ok whether or not that send succeeded.
                                Close();
                            }
                            else if (command == "ExportFolder")
                            {
                                //按用户指定的目录导文件
                                Dictionary<object, object> ValueObj = new Dictionary<object, object>();
                                ValueObj.Add("Command", "ExportFolder");

                                // File, Folder and destination are all required. A missing key, or
                                // an array value that is not an object[], throws and ends in the
                                // outer catch with an error reply.
                                object[] Filelist = (object[])objs["File"];
                                object[] Folderlist = (object[])objs["Folder"];
                                string destination = objs["destination"].ToString();
                                //计算所有文件的大小
                                long totalLength = 0;
                                // Folder sizes come from CalculateFolderSize on the device file
                                // system and file sizes from GetFileLength, so the total covers
                                // both lists.
                                foreach (object item in Folderlist)
                                {
                                    totalLength += CalculateFolderSize(fileSystem, item.ToString(), null);
                                }
                                foreach (object item in Filelist)
                                {
                                    totalLength += fileSystem.GetFileLength(item.ToString());
                                }
                                Dictionary<object, object> value1 = new Dictionary<object, object>();
                                value1.Add("Command", "ExportFolder");
                                value1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                value1.Add("FileSize", totalLength.ToString());
                                value1.Add("state", "FileSize");
                                SendData(value1);

                                // Files are exported before folders.
                                foreach (object item in Filelist)
                                {
                                    string filePath = Path.Combine(destination, Path.GetFileName(item.ToString()));
                                    // Only an existing directory with the item's name is removed,
                                    // recursively, before export. An existing plain file of that
                                    // name is not deleted here and is left to ExportFile.
                                    if (Directory.Exists(filePath))
                                    {
                                        Directory.Delete(filePath, true);
                                    }
                                    // The last argument tells ExportFile whether the item is a
                                    // folder: false in this loop, true in the folder loop.
                                    ExportFile(fileSystem, _iphone, item.ToString(), destination, false);
                                }
                                foreach (object item in Folderlist)
                                {
                                    string filePath = Path.Combine(destination, Path.GetFileName(item.ToString()));
                                    if (Directory.Exists(filePath))
                                    {
                                        Directory.Delete(filePath, true);
                                    }
                                    ExportFile(fileSystem, _iphone, item.ToString(), destination, true);
                                }
                                // ValueObj was created at the start holding only Command. Udid and
                                // state are added here, once every item has been exported.
                                ValueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ValueObj.Add("state", "ok");
                                SendData(ValueObj);
                                Close();
                            }
                            else if (command == "ExportFile")
                            {
                                //按用户指定的目录导文件
                                Dictionary<object, object> ValueObj = new Dictionary<object, object>();
                                ValueObj.Add("Command", "ExportFile");
                                object[] pathList = (object[])objs["PathList"];
                                string destination = objs["destination"].ToString();
                                //加入传输进度
                                FileCopyProgressHandler fileProgress = delegate(long fileLength, long bytesTransferred, int byteCopy)
                                {
                                    Dictionary<object, object> ValueObj1 = new Dictionary<object, object>();
                                    ValueObj1.Add("Command", "ExportFile");
                                    ValueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ValueObj1.Add("byteCopy", byteCopy.ToString());
                                    ValueObj1.Add("fileLength", fileLength.ToString());
                                    ValueObj1.Add("state", "FileCopy");
                                    SendData(ValueObj1);
                                };
                                //计算所有文件的大小
                                long totalLength = 0;
                                // Totals the device-side lengths of all requested files and sends
                                // that sum before copying starts.
                                foreach (object item in pathList)
                                {
                                    totalLength += fileSystem.GetFileLength(item.ToString());
                                }
                                Dictionary<object, object> value1 = new Dictionary<object, object>();
                                value1.Add("Command", "ExportFile");
                                value1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                value1.Add("FileSize", totalLength.ToString());
                                value1.Add("state", "FileSize");
                                SendData(value1);

                                foreach (object item in pathList)
                                {  
                                    string localFilePath = Path.Combine(destination, Path.GetFileName(item.ToString()));
                                    // An existing local file at the target path is deleted first,
                                    // so the copy writes a fresh file.
                                    if (File.Exists(localFilePath))
                                    {
                                        File.Delete(localFilePath);
                                    }
                                    // The handler is attached per file and removed in the finally
                                    // block. It therefore never stays subscribed after this copy
                                    // ends or throws, and callbacks do not multiply across items.
                                    device.FileSystem.FileCopyProgress += fileProgress;
                                    try
                                    {
                                        device.FileSystem.CopyFileFromDevice(item.ToString(), localFilePath);
                                    }
                                    finally
                                    {
                                        device.FileSystem.FileCopyProgress -= fileProgress;
                                    }
                                    // A FileNum message is sent only if the local file exists
                                    // after the copy. A file that was not produced is skipped
                                    // silently and the loop goes on.
                                    if (File.Exists(localFilePath))
                                    {
                                        Dictionary<object, object> ValueObj2 = new Dictionary<object, object>();
                                        ValueObj2.Add("Command", "ExportFile");
                                        ValueObj2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        ValueObj2.Add("FileName", item.ToString());
                                        ValueObj2.Add("state", "FileNum");
                                        SendData(ValueObj2);
                                    }

                                }
                                ValueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ValueObj.Add("state", "ok");
                                SendData(ValueObj);
                                Close();
                            }
                            else if (command == "DeleteFile")
                            {
                                //删除IOS设备上的文件
                                Dictionary<object, object> ValueObj = new Dictionary<object, object>();
                                ValueObj.Add("Command", "DeleteFile");
                                object[] pathList = (object[])objs["PathList"];
                                // Each path is deleted and then checked. It counts as deleted only
                                // when it exists neither as a file nor as a directory afterwards.
                                foreach (object item in pathList)
                                {
                                    bool isDelete = false;
                                    fileSystem.DeleteItem(item.ToString());
                                    if (!fileSystem.FileExists(item.ToString()))
                                    {
                                        if (!fileSystem.DirectoryExists(item.ToString()))
                                        {
                                            isDelete = true;
                                        }
                                    }
                                    // Paths that still exist get no FileNum message, and the final
                                    // ok is sent regardless. The client can only tell which
                                    // deletions failed by the FileNum messages it did not receive.
                                    if (isDelete)
                                    {
                                        Dictionary<object, object> ValueObj2 = new Dictionary<object, object>();
                                        ValueObj2.Add("Command", "DeleteFile");
                                        ValueObj2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        ValueObj2.Add("FileName", item.ToString());
                                        ValueObj2.Add("state", "FileNum");
                                        SendData(ValueObj2);
                                    }
                                }
                                ValueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ValueObj.Add("state", "ok");
                                SendData(ValueObj);
                                Close();
                            }
                            else if (command == "CreateFolder")
                            {
                                //新建文件夹
                                Dictionary<object, object> ValueObj = new Dictionary<object, object>();
                                ValueObj.Add("Command", "CreateFolder");
                                // FolderName is passed straight to CreateDirectory, so it must be
                                // the full device path of the new folder. No existence check is
                                // made first.
                                string folderName = objs["FolderName"].ToString();
                                device.FileSystem.CreateDirectory(folderName);
                                ValueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                ValueObj.Add("state", "ok");
                                SendData(ValueObj);
                                Close();
                            }
                            else if (command == "RenameFile")
                            {
                                //重命名
                                string strFile = objs["FilePath"].ToString();
                                string strNewFile = objs["NewPath"].ToString();
                                // When something already exists at the new path, no rename is
                                // attempted and the reply is off.
                                if (!_iphone.ItemExists(strNewFile))
                                {
                                    string state = "ok";
                                    // Any exception from Rename is caught here and reported as
                                    // off, so it never reaches the outer handler.
                                    try
                                    {
                                        fileSystem.Rename(strFile, strNewFile);
                                    }
                                    catch (Exception)
                                    {
                                        state = "off";
                                    }
                                    Dictionary<object, object> ValueObj = new Dictionary<object, object>();
                                    ValueObj.Add("Command", "RenameFile");
                                    ValueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ValueObj.Add("state", state);
                                    SendData(ValueObj);
                                    Close();
                                }
                                else
                                {
                                    Dictionary<object, object> ValueObj = new Dictionary<object, object>();
                                    ValueObj.Add("Command", "RenameFile");
                                    ValueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    ValueObj.Add("state", "off");
                                    SendData(ValueObj);
                                    Close();
                                }

                            }
                        }
                    }
                }
                catch (SystemException sysex)
                {
                    // Only SystemException subclasses are caught here: the error is logged, sent
                    // to the client and the connection closed. Other exception types leave
                    // ReadMessage without any reply.
                    LogMessager.WriteDebug("ReadMessage" + sysex.Message);
                    SendErr(sysex.Message);
                    Close();
                }

            }
        }

    }
}
