// The base of the file services (AllFileSystemService, AppDocumentsService): the device file system fields and
// the size, time, copy-in and export helpers they call. Copies send no messages of their own.
using System;
using System.Collections.Generic;
using System.IO;
using IPhoneConnector;
using TestDEMO;
using VelraLixClass.Entity;
using VelraLixClass.IPodDevice.FileSystems;

namespace MacIosService
{
    public abstract class FileSystemService : ServiceBase
    {
        protected IPodFileSystem fileSystem;
        /// <summary>The folder listed when a request names none.</summary>
        protected string _userStoragePath;
        protected IPhone _iphone;

        /// <summary>Also closes an app connection that a failed command left open.</summary>
        public override void Close()
        {
            if (_iphone != null) _iphone.CloseAppConnection();
            base.Close();
        }

        /// <summary>Seconds since 1970-01-01 UTC, shifted by the device's offset from UTC in seconds.</summary>
        protected DateTime GetDateTimeFromTimeStamp1970(long seconds, int offsetSeconds)
        {
            return new DateTime(1970, 1, 1).AddSeconds(seconds + offsetSeconds);
        }

        /// <summary>Bytes of a local file, or of all files in a local folder; 0 when there is nothing.</summary>
        protected long CalculateLocalFolderSize(string localPath)
        {
            if (File.Exists(localPath)) return new FileInfo(localPath).Length;
            long size = 0;
            if (Directory.Exists(localPath))
                foreach (string f in Directory.GetFiles(localPath, "*", SearchOption.AllDirectories)) size += new FileInfo(f).Length;
            return size;
        }

        /// <summary>Bytes of all files in a device folder; adds their device paths to files when given.</summary>
        protected long CalculateFolderSize(IPodFileSystem fs, string devicePath, List<string> files)
        {
            long size = 0;
            foreach (FileInfoEntity f in fs.GetAllFiles(devicePath))
            {
                size += f.bytecount;
                if (files != null) files.Add(f.FilePath);
            }
            foreach (FileInfoEntity d in fs.GetAllFolders(devicePath)) size += CalculateFolderSize(fs, d.FilePath, files);
            return size;
        }

        /// <summary>Copies a local file or folder into a device folder; returns its device path.</summary>
        protected string CopyItemToDevice(IPhone phone, string localPath, string deviceFolder)
        {
            string target = (deviceFolder ?? string.Empty).TrimEnd('/') + "/" + Path.GetFileName(localPath.TrimEnd('/', '\\'));
            if (Directory.Exists(localPath))
            {
                phone.CreateDirectory(target);
                foreach (string entry in Directory.GetFileSystemEntries(localPath)) CopyItemToDevice(phone, entry, target);
            }
            else
            {
                if (!File.Exists(localPath)) throw new FileNotFoundException("No such file: " + localPath);
                string local = phone.LocalOf(target);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.Copy(localPath, local, true);
            }
            return target;
        }

        /// <summary>Copies a device file, or a device folder with all it holds, into a local folder.</summary>
        protected void ExportFile(IPodFileSystem fs, IPhone phone, string devicePath, string localFolder, bool isFolder)
        {
            string target = Path.Combine(localFolder, Path.GetFileName(devicePath.TrimEnd('/')));
            if (!isFolder)
            {
                fs.CopyFileFromDevice(devicePath, target);
                return;
            }
            if (!fs.DirectoryExists(devicePath)) throw new DirectoryNotFoundException("No such folder: " + devicePath);
            Directory.CreateDirectory(target);
            foreach (FileInfoEntity f in fs.GetAllFiles(devicePath)) ExportFile(fs, phone, f.FilePath, target, false);
            foreach (FileInfoEntity d in fs.GetAllFolders(devicePath)) ExportFile(fs, phone, d.FilePath, target, true);
        }
    }
}
