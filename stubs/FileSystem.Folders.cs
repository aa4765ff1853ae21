// Stand-in for the maker's device library (VelraLixClass.Entity, VelraLixClass.IPodDevice.FileSystems,
// IPhoneConnector.IPhone): folder listings, delete and rename on the device's file system (the device folder),
// and the device's IPhone handle. The identity file device.plist at the device root is not listed.
using System;
using System.Collections.Generic;
using System.IO;

namespace VelraLixClass.IPodDevice
{
    internal static class FileSystemNamespace { }
}

namespace VelraLixClass.Entity
{
    /// <summary>One entry of a device folder listing.</summary>
    public class FileInfoEntity
    {
        public string FileName { get; set; }
        /// <summary>Device path of the entry.</summary>
        public string FilePath { get; set; }
        /// <summary>Last change, in nanoseconds since 1970-01-01 UTC.</summary>
        public string LastEditedTime { get; set; }
        /// <summary>Size for display (e.g. "1.5 KB"); a folder's is the size of all its files.</summary>
        public string FileSize { get; set; }
        /// <summary>Size in bytes.</summary>
        public long bytecount { get; set; }
    }
}

namespace VelraLixClass.IPodDevice.FileSystems
{
    using VelraLixClass.Entity;

    public partial class IPodFileSystem
    {
        public List<FileInfoEntity> GetAllFolders(string devicePath)
        {
            List<FileInfoEntity> list = new List<FileInfoEntity>();
            string dir = LocalPath(devicePath);
            if (!Directory.Exists(dir)) return list;
            foreach (string d in Sorted(Directory.GetDirectories(dir)))
            {
                long size = 0;
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) size += new FileInfo(f).Length;
                list.Add(Entry(devicePath, d, Directory.GetLastWriteTimeUtc(d), size));
            }
            return list;
        }

        public List<FileInfoEntity> GetAllFiles(string devicePath)
        {
            List<FileInfoEntity> list = new List<FileInfoEntity>();
            string dir = LocalPath(devicePath);
            if (!Directory.Exists(dir)) return list;
            bool atDeviceRoot = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) == Path.GetFullPath(_phone.DeviceRoot).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string f in Sorted(Directory.GetFiles(dir)))
            {
                if (atDeviceRoot && Path.GetFileName(f) == DeviceInfo.IdentityFile) continue;
                list.Add(Entry(devicePath, f, File.GetLastWriteTimeUtc(f), new FileInfo(f).Length));
            }
            return list;
        }

        /// <summary>Deletes a file, or a folder with all it holds.</summary>
        public void DeleteItem(string devicePath)
        {
            string local = LocalPath(devicePath);
            if (Directory.Exists(local)) Directory.Delete(local, true);
            else if (File.Exists(local)) File.Delete(local);
        }

        /// <summary>Renames (moves) a file or folder; throws when the source is missing.</summary>
        public void Rename(string devicePath, string newDevicePath)
        {
            string from = LocalPath(devicePath), to = LocalPath(newDevicePath);
            if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to);
        }

        private static string[] Sorted(string[] paths)
        {
            Array.Sort(paths, StringComparer.Ordinal);
            return paths;
        }

        private static FileInfoEntity Entry(string parent, string local, DateTime utc, long size)
        {
            string name = Path.GetFileName(local);
            long ns = (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;
            return new FileInfoEntity
            {
                FileName = name,
                FilePath = (parent ?? string.Empty).TrimEnd('/') + "/" + name,
                LastEditedTime = ns.ToString(),
                FileSize = FormatSize(size),
                bytecount = size
            };
        }

        private static string FormatSize(long size)
        {
            if (size < 1024) return size + " B";
            if (size < 1024 * 1024) return (size / 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " KB";
            if (size < 1024L * 1024 * 1024) return (size / 1048576.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            return (size / 1073741824.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }
    }
}

namespace IPhoneConnector
{
    public partial class IPhone
    {
        private readonly System.Threading.ThreadLocal<string> _openedRoot = new System.Threading.ThreadLocal<string>();

        /// <summary>The app container opened on this thread, or null.</summary>
        private string OpenedRoot { get { return _openedRoot.Value; } }

        /// <summary>The device folder, also while an app's container is open.</summary>
        internal string DeviceRoot { get { return _rootPath; } }

        /// <summary>Points this thread's paths into the folder until CloseRoot.</summary>
        internal void OpenRoot(string folder) { _openedRoot.Value = folder; }

        internal void CloseRoot() { _openedRoot.Value = null; }

        public string LocalOf(string devicePath)
        {
            string rel = (devicePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return Path.Combine(RootPath, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public bool ItemExists(string devicePath)
        {
            string local = LocalOf(devicePath);
            return File.Exists(local) || Directory.Exists(local);
        }

        public void CreateDirectory(string devicePath)
        {
            Directory.CreateDirectory(LocalOf(devicePath));
        }
    }
}
