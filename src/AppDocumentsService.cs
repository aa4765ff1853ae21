/*
 * Handles one request per ReadMessage call for browsing and changing an app's document area on a
 * connected device. It receives a dictionary, reads its Command and AppKey, refreshes the device
 * file system through InitFileSystem, and then lists, uploads, exports, deletes, creates or
 * renames items depending on the command string. Every branch that touches the device first opens
 * an app connection with the AppKey, closes it afterwards, and replies through SendData before
 * calling Close. Uploads and exports report a total size first, then one message per item, then a
 * final state of ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VelraLixClass;
using System.IO;
using VelraLixTools.SysLog;
using VelraLixClass.Entity;
using System.Windows.Forms;
using VelraLixClass.IPodDevice.FileSystems;
using TestDEMO;

namespace MacIosService
{
    /// <summary>
    /// Request handler for document-area commands. The fields fileSystem, _iphone and
    /// _userStoragePath that ReadMessage relies on hold the current device's values only after
    /// InitFileSystem has run for the request.
    /// </summary>
    public class AppDocumentsService : FileSystemService
    {
        public AppDocumentsService()
            : base()
        {
        }
        
        /// <summary>
        /// Loads the device file system and its provider into the shared fields, and makes sure the
        /// default Documents folder exists on the device.
        /// </summary>
        private void InitFileSystem()
        {
            fileSystem = device.FileSystem;
            // The default root is the drive letter with Documents appended directly, with no
            // separator added here. It is used whenever a request carries no CurrentPath.
            _userStoragePath = device.FileSystem.DriveLetter + "Documents";
            // This is an explicit cast, so a provider of another type throws InvalidCastException,
            // which ReadMessage's SystemException handler catches. A null provider leaves _iphone
            // null and skips the directory check.
            _iphone = (IPhoneConnector.IPhone)fileSystem.GetProvider();
            // Creates the Documents folder on first use, so that later listings and uploads
            // against the default root find it.
            if (_iphone != null && !_iphone.ItemExists(_userStoragePath))
            {
                _iphone.CreateDirectory(_userStoragePath);
            }
        }

        /// <summary>
        /// lock(this) serialises requests on one instance, since all branches share the fields set
        /// by InitFileSystem. Any SystemException ends in the handler at the bottom, which logs,
        /// closes the app connection, sends the message as an error and closes. Examples are a
        /// missing key in the request dictionary or a failed parse.
        /// </summary>
        public override void ReadMessage()
        {
            lock (this)
                try
                {
                    var objValue = Receive() as Dictionary<object, object>;
                    if (objValue != null && HasCommand(objValue))
                    {
                        // Both keys are read with the indexer, so a request without AppKey throws
                        // KeyNotFoundException before any command runs.
                        var command = objValue["Command"].ToString();
                        var appKey = objValue["AppKey"].ToString();
                        // Runs before the command is chosen, so every command sees the current
                        // device's file system and provider.
                        InitFileSystem();
                        if (command == "GetFilelist")
                        {
                            // CurrentPath, when present, overrides the default Documents root.
                            var path = _userStoragePath;
                            if (objValue.ContainsKey("CurrentPath"))
                                path = objValue["CurrentPath"].ToString();
                            Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "GetFilelist");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            List<object> FileListObj = new List<object>();
                            // The list is attached before it is filled. So the reply still carries
                            // an empty FlieList when the app connection is refused.
                            objValue1["FlieList"] = FileListObj;

                            // If the connection is refused, the reply goes out with an empty list
                            // and CloseAppConnection is not called.
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                if (fileSystem.DirectoryExists(path))
                                {
                                    // Folders are added before files, so the reply lists all
                                    // folders of the directory first.
                                    List<FileInfoEntity> pFolders = fileSystem.GetAllFolders(path);
                                    if (pFolders != null && pFolders.Count > 0)
                                    {
                                        foreach (FileInfoEntity fileInfo in pFolders)
                                        {
                                            // Drops the last nine characters of LastEditedTime
                                            // before parsing, which for a digit string is integer
                                            // division by 10^9: '1600000000123456789' becomes
                                            // 1600000000. A value shorter than nine characters
                                            // makes Substring throw, and the outer handler then
                                            // turns the whole listing into an error reply.
                                            long timeStamp = long.Parse(fileInfo.LastEditedTime.Substring(0, fileInfo.LastEditedTime.Length - 9));
                                            // The parsed value and the device's
                                            // TimeZoneOffsetFromUTC, cast to int, give the
                                            // DateTime that is formatted as yyyy-MM-dd HH:mm:ss
                                            // below.
                                            DateTime pDTime = GetDateTimeFromTimeStamp1970(timeStamp, (int)device.DeviceInfo.TimeZoneOffsetFromUTC);
                                            Dictionary<object, object> dirDicc = new Dictionary<object, object>();
                                            dirDicc.Add("Title", fileInfo.FileName);
                                            dirDicc.Add("ModifyDate", pDTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                            dirDicc.Add("ItemSize", fileInfo.FileSize.ToString());
                                            dirDicc.Add("Parent", path);
                                            dirDicc.Add("FilePath", fileInfo.FilePath);
                                            dirDicc.Add("IsFolder", true);
                                            FileListObj.Add(dirDicc);
                                        }
                                    }
                                    // File entries carry the same keys as folder entries plus
                                    // bytecount, with IsFolder false.
                                    List<FileInfoEntity> pFiles = fileSystem.GetAllFiles(path);
                                    if (pFiles != null && pFiles.Count > 0)
                                    {
                                        foreach (FileInfoEntity fileInfo in pFiles)
                                        {
                                            long timeStamp = long.Parse(fileInfo.LastEditedTime.Substring(0, fileInfo.LastEditedTime.Length - 9));
                                            DateTime pDTime = GetDateTimeFromTimeStamp1970(timeStamp, (int)device.DeviceInfo.TimeZoneOffsetFromUTC);
                                            Dictionary<object, object> dirDicc = new Dictionary<object, object>();
                                            dirDicc.Add("Title", fileInfo.FileName);
                                            dirDicc.Add("ModifyDate", pDTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                            dirDicc.Add("ItemSize", fileInfo.FileSize.ToString());
                                            dirDicc.Add("Parent", path);
                                            dirDicc.Add("FilePath", fileInfo.FilePath);
                                            dirDicc.Add("bytecount", fileInfo.bytecount);
                                            dirDicc.Add("IsFolder", false);
                                            FileListObj.Add(dirDicc);
                                        }
                                    }
                                }
                                else
                                {
                                    // When the requested path does not exist on the device, walks
                                    // up one parent at a time using System.IO path rules until an
                                    // existing directory is found. The listing below then uses
                                    // that ancestor and reports it as Parent.
                                    do
                                    {
                                        DirectoryInfo info   = System.IO.Directory.GetParent(path);
                                        path = info.FullName;
                                    } while (!fileSystem.DirectoryExists(path));

                                    // Same entry format as the branch above, but built from the
                                    // nearest existing ancestor rather than the requested path.
                                    List<FileInfoEntity> pFolders = fileSystem.GetAllFolders(path);
                                    if (pFolders != null && pFolders.Count > 0)
                                    {
                                        foreach (FileInfoEntity fileInfo in pFolders)
                                        {
                                            long timeStamp = long.Parse(fileInfo.LastEditedTime.Substring(0, fileInfo.LastEditedTime.Length - 9));
                                            DateTime pDTime = GetDateTimeFromTimeStamp1970(timeStamp, (int)device.DeviceInfo.TimeZoneOffsetFromUTC);
                                            Dictionary<object, object> dirDicc = new Dictionary<object, object>();
                                            dirDicc.Add("Title", fileInfo.FileName);
                                            dirDicc.Add("ModifyDate", pDTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                            dirDicc.Add("ItemSize", fileInfo.FileSize.ToString());
                                            dirDicc.Add("Parent", path);
                                            dirDicc.Add("FilePath", fileInfo.FilePath);
                                            dirDicc.Add("IsFolder", true);
                                            FileListObj.Add(dirDicc);
                                        }
                                    }
                                    List<FileInfoEntity> pFiles = fileSystem.GetAllFiles(path);
                                    if (pFiles != null && pFiles.Count > 0)
                                    {
                                        foreach (FileInfoEntity fileInfo in pFiles)
                                        {
                                            long timeStamp = long.Parse(fileInfo.LastEditedTime.Substring(0, fileInfo.LastEditedTime.Length - 9));
                                            DateTime pDTime = GetDateTimeFromTimeStamp1970(timeStamp, (int)device.DeviceInfo.TimeZoneOffsetFromUTC);
                                            Dictionary<object, object> dirDicc = new Dictionary<object, object>();
                                            dirDicc.Add("Title", fileInfo.FileName);
                                            dirDicc.Add("ModifyDate", pDTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                            dirDicc.Add("ItemSize", fileInfo.FileSize.ToString());
                                            dirDicc.Add("Parent", path);
                                            dirDicc.Add("FilePath", fileInfo.FilePath);
                                            dirDicc.Add("bytecount", fileInfo.bytecount);
                                            dirDicc.Add("IsFolder", false);
                                            FileListObj.Add(dirDicc);
                                        }
                                    }
                                    // Only in this fallback branch, an empty ancestor gets one
                                    // synthetic folder entry. It has a fixed title, size 0 and a
                                    // default DateTime, formatted as 0001-01-01 00:00:00, and its
                                    // Parent and FilePath both hold the resolved ancestor path.
                                    if (FileListObj.Count == 0)
                                    {
                                        DateTime pDTime = new DateTime();
                                        Dictionary<object, object> dirDicc = new Dictionary<object, object>();
                                        dirDicc.Add("Title", "com.temp.specialappxxx");
                                        dirDicc.Add("ModifyDate", pDTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                        dirDicc.Add("ItemSize", "0");
                                        dirDicc.Add("Parent", path);
                                        dirDicc.Add("FilePath", path);
                                        dirDicc.Add("IsFolder", true);
                                        FileListObj.Add(dirDicc);
                                    }
                                }
                                device.iPhoneObject.CloseAppConnection();
                            }
                            // For this command, Close runs only when SendData reports success.
                            if (SendData(objValue1))
                                Close();
                        }
                        else if (command == "CopyFilesToIPhone")
                        {
                            // PathList holds local paths and is only enumerated after a successful
                            // app connection.
                            object[] localPaths = objValue["PathList"] as object[];
                            List<object> returnPathlist = new List<object>();
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                string path = _userStoragePath;
                                if (objValue.ContainsKey("CurrentPath"))
                                    path = objValue["CurrentPath"].ToString();

                                // The total size of all local items is computed before any copy,
                                // so the size message comes before every per-item message.
                                long FileSize = 0;

                                foreach (var localPath in localPaths)
                                {
                                    FileSize += CalculateLocalFolderSize(localPath.ToString());
                                }

                                Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                                objValue1.Add("Command", "CopyFilesToIPhone");
                                objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                objValue1.Add("FileSize", FileSize);
                                objValue1.Add("state", "FileSize");
                                // First progress message, with state FileSize, carrying the total
                                // as a long.
                                SendData(objValue1);

                                foreach (var localPath in localPaths)
                                {
                                    // Each item is copied into the target device folder through
                                    // the provider. The returned device path is reported at once
                                    // with state FileNum and also collected for the final OkPath
                                    // list.
                                    string pPath = CopyItemToDevice(_iphone, localPath.ToString(), path);
                                    Dictionary<object, object> objValue2 = new Dictionary<object, object>();
                                    objValue2.Add("Command", "CopyFilesToIPhone");
                                    objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    objValue2.Add("FileName", pPath);
                                    objValue2.Add("state", "FileNum");
                                    returnPathlist.Add(pPath);
                                    SendData(objValue2);
                                }
                                device.iPhoneObject.CloseAppConnection();
                            }

                            // The final ok reply is sent even when the connection was refused, and
                            // then carries an empty OkPath array.
                            Dictionary<object, object> objValue3 = new Dictionary<object, object>();
                            objValue3.Add("Command", "CopyFilesToIPhone");
                            objValue3.Add("OkPath", returnPathlist.ToArray());
                            objValue3.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue3.Add("state", "ok");
                            SendData(objValue3);
                            Close();
                        }
                        else if (command == "ExportFolder")
                        {
                            Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "ExportFolder");
                            // File and Folder are separate arrays of device paths. Both are
                            // enumerated once the connection succeeds.
                            object[] FilePaths = objValue["File"] as object[];
                            object[] FolderPaths = objValue["Folder"] as object[];
                            string des = objValue["destination"].ToString();
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                // Folder sizes are summed recursively on the device and file
                                // lengths are added. The total is sent as a string under FileSize
                                // before any export starts.
                                long TotalFileSize = 0;
                                foreach (object FolderPath in FolderPaths)
                                {
                                    TotalFileSize += CalculateFolderSize(fileSystem, FolderPath.ToString(), null);
                                }
                                foreach (var FilePath in FilePaths)
                                {
                                    TotalFileSize += fileSystem.GetFileLength(FilePath.ToString());
                                }

                                Dictionary<object, object> objValue2 = new Dictionary<object, object>();
                                objValue2.Add("Command", "ExportFolder");
                                objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                objValue2.Add("FileSize", TotalFileSize.ToString());
                                objValue2.Add("state", "FileSize");
                                SendData(objValue2);

                                // Files are exported before folders, passing false to ExportFile
                                // for files and true for folders.
                                foreach (var FilePath in FilePaths)
                                {
                                    string newpath = System.IO.Path.Combine(des, System.IO.Path.GetFileName(FilePath.ToString()));
                                    if (System.IO.Directory.Exists(newpath))
                                        System.IO.Directory.Delete(newpath, true);

                                    ExportFile(fileSystem, _iphone, FilePath.ToString(), des, false);
                                }
                                foreach (object FolderPath in FolderPaths)
                                {
                                    // An existing local directory with the folder's name under the
                                    // destination is deleted recursively before the folder is
                                    // exported into des.
                                    string newpath = System.IO.Path.Combine(des, System.IO.Path.GetFileName(FolderPath.ToString()));
                                    if (System.IO.Directory.Exists(newpath))
                                        System.IO.Directory.Delete(newpath, true);

                                    ExportFile(fileSystem, _iphone, FolderPath.ToString(), des, true);
                                }
                                device.iPhoneObject.CloseAppConnection();
                            }
                            // Udid and the ok state are added to the reply prepared at the start,
                            // which is sent whether or not the connection succeeded.
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "ExportFile")
                        {
                            Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "ExportFile");
                            object[] FilePaths = objValue["PathList"] as object[];
                            string destinationPath = objValue["destination"].ToString();
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                // One handler instance is reused for every file. Each callback
                                // sends a FileCopy message with byteCopy and fileLength as
                                // strings; bytesTransferred is not forwarded.
                                FileCopyProgressHandler filecopyHandler = new FileCopyProgressHandler((long fileLength, long bytesTransferred, int byteCopy) =>
                                {
                                    Dictionary<object, object> progressValue = new Dictionary<object, object>();
                                    progressValue.Add("Command", "ExportFile");
                                    progressValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    progressValue.Add("byteCopy", byteCopy.ToString());
                                    progressValue.Add("fileLength", fileLength.ToString());
                                    progressValue.Add("state", "FileCopy");
                                    SendData(progressValue);
                                });

                                long TotalFileSize = 0;
                                foreach (object FilePath in FilePaths)
                                {
                                    TotalFileSize += fileSystem.GetFileLength(FilePath.ToString());
                                }

                                Dictionary<object, object> objValue2 = new Dictionary<object, object>();
                                objValue2.Add("Command", "ExportFile");
                                objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                objValue2.Add("FileSize", TotalFileSize.ToString());
                                objValue2.Add("state", "FileSize");
                                SendData(objValue2);

                                foreach (object FilePath in FilePaths)
                                {
                                    // The local target is the destination folder joined with the
                                    // device file name. An existing local file there is deleted
                                    // before copying.
                                    string newpath = System.IO.Path.Combine(destinationPath, System.IO.Path.GetFileName(FilePath.ToString()));
                                    if (System.IO.File.Exists(newpath))
                                        System.IO.File.Delete(newpath);
                                    // The handler is attached only around this copy and detached
                                    // in finally. So it does not stay subscribed after a copy
                                    // throws, and it is not subscribed twice when the next file is
                                    // copied.
                                    device.FileSystem.FileCopyProgress += filecopyHandler;
                                    try
                                    {
                                        device.FileSystem.CopyFileFromDevice(FilePath.ToString(), newpath);
                                    }
                                    finally
                                    {
                                        device.FileSystem.FileCopyProgress -= filecopyHandler;
                                    }
                                    // A file counts as exported only if the local file exists
                                    // afterwards. Only then is a FileNum message sent with the
                                    // device path.
                                    if (System.IO.File.Exists(newpath))
                                    {
                                        Dictionary<object, object> objValue3 = new Dictionary<object, object>();
                                        objValue3.Add("Command", "ExportFile");
                                        objValue3.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        objValue3.Add("FileName", FilePath.ToString());
                                        objValue3.Add("state", "FileNum");
                                        SendData(objValue3);
                                    }
                                }
                                device.iPhoneObject.CloseAppConnection();
                            }
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "DeleteFile")
                        {
                            Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "DeleteFile");
                            object[] FilePaths = objValue["PathList"] as object[];
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                foreach (object FilePath in FilePaths)
                                {
                                    // An item counts as deleted only if, after DeleteItem, neither
                                    // a file nor a directory exists at the path. Items still
                                    // present produce no FileNum message and no error.
                                    bool deleteFlag = false;
                                    fileSystem.DeleteItem(FilePath.ToString());
                                    if (!fileSystem.FileExists(FilePath.ToString()))
                                    {
                                        if (!fileSystem.DirectoryExists(FilePath.ToString()))
                                        {
                                            deleteFlag = true;
                                        }
                                    }
                                    if (deleteFlag)
                                    {
                                        Dictionary<object, object> objValue2 = new Dictionary<object, object>();
                                        objValue2.Add("Command", "DeleteFile");
                                        objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                        objValue2.Add("FileName", FilePath.ToString());
                                        objValue2.Add("state", "FileNum");
                                        SendData(objValue2);
                                    }
                                }
                                device.iPhoneObject.CloseAppConnection();
                            }
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "CreateFolder")
                        {
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                // FolderName is used as the full device path to create, not joined
                                // with CurrentPath or the Documents root.
                                string FolderPath = objValue["FolderName"].ToString();
                                device.FileSystem.CreateDirectory(FolderPath);
                                device.iPhoneObject.CloseAppConnection();
                            }
                            // ok is reported whether or not the connection or the creation
                            // succeeded.
                            Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                            objValue1.Add("Command", "CreateFolder");
                            objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            objValue1.Add("state", "ok");
                            SendData(objValue1);
                            Close();
                        }
                        else if (command == "RenameFile")
                        {
                            string FilePath = objValue["FilePath"].ToString();
                            string newpath = objValue["NewPath"].ToString();
                            if (device.iPhoneObject.AppConnection(appKey))
                            {
                                // If an item already exists at NewPath, the rename is refused with
                                // state off rather than overwriting it.
                                if (!_iphone.ItemExists(newpath))
                                {
                                    string state = "ok";
                                    try
                                    {
                                        // Any exception from Rename is caught here and reported as
                                        // state off, instead of reaching the outer handler.
                                        fileSystem.Rename(FilePath, newpath);
                                    }
                                    catch (Exception)
                                    {
                                        state = "off";
                                    }
                                    Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                                    objValue1.Add("Command", "RenameFile");
                                    objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    objValue1.Add("state", state);
                                    SendData(objValue1);
                                    // In this branch Close runs before CloseAppConnection.
                                    Close();
                                }
                                else
                                {
                                    Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                                    objValue1.Add("Command", "RenameFile");
                                    objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    objValue1.Add("state", "off");
                                    SendData(objValue1);
                                    Close();
                                }
                                device.iPhoneObject.CloseAppConnection();
                            }
                            else
                            {
                                // A refused connection also gives state off.
                                Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                                objValue1.Add("Command", "RenameFile");
                                objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                objValue1.Add("state", "off");
                                SendData(objValue1);
                                Close();
                            }
                        }
                    }
                }
                catch (SystemException ex)
                {
                    // Closes the app connection here even when the failure happened before one was
                    // opened for this request.
                    LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    device.iPhoneObject.CloseAppConnection();
                    SendErr(ex.Message);
                    Close();
                }
        }
    }
}
