// Stand-in for the maker's photo library (VelraLixClass.Parsers.Photo and the photo parts of its transfer and
// procedure libraries): the device's photo library is kept in the device folder. PhotoData/Photos.plist lists the
// photos (Key, FilePath under DCIM/, CreateDate, Kind, IsEdit, Duration, ...), PhotoData/Albums.plist the albums
// (Key, Uuid, Title, AlbumType, Photos = the keys of its photos). PhotoManager reads them, AirSync/FileImporter with
// ContrType_exchange copies image files into DCIM/100APPLE and records them in an album, DeletePhotos takes photos
// out of albums (out of the library and off the device for the device's own albums). Thumbnails are the smallest
// file in the photo's thumbnail folder on the device, else the picture scaled down with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using VelraLixClass.Parsers.Photo;

namespace VelraLixClass.Parsers.Photo
{
    public enum AlbumTypeEnum { Other, CameraRoll, PhotoLibrary, PhotoStream, PhotoShare, Video, Panoramas, CustomerAlbum, PhotoBursts, Bursts, ScreenShots, Slo_mo, Time_lapse, Live }

    public enum PhotoTypeEnum { Normal, PhotoBursts, ScreenShots, slo_mo, Time_lapse, Live, Panoramas }

    /// <summary>An album of PhotoData/Albums.plist.</summary>
    public class NewPhotoAlbum
    {
        public int Key { get; set; }
        public int AlbumKind { get; set; }
        public string Uuid { get; set; } = string.Empty;
        public string Title { get; set; }
        public AlbumTypeEnum AlbumType { get; set; }
        public bool IsDeviceAlbum { get; set; }
        public bool isRead { get; set; }
        public int VideoCount { get; set; }
        public List<NewPhoto> PhotoList { get; set; } = new List<NewPhoto>();
        /// <summary>Keys of the album's photos, in order.</summary>
        internal List<int> PhotoKeys = new List<int>();
    }

    /// <summary>A photo or video of PhotoData/Photos.plist.</summary>
    public class NewPhoto
    {
        public int Key { get; set; }
        public int AlbumKey { get; set; }
        public string AlbumTitle { get; set; }
        public DateTime CreateDate { get; set; }
        public string CreateTime { get; set; }
        public string Directory { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string ThumbnailImageDirectory { get; set; }
        public string zoriginalfilename { get; set; }
        public double ZDURATION { get; set; }
        public long FileSize { get; set; }
        public bool IsVideo { get; set; }
        public bool IsEdit { get; set; }
        public bool IsICloudPhoto { get; set; }
        public PhotoTypeEnum PhotoType { get; set; }
        /// <summary>The record's Kind: Bursts, ScreenShots, Slo_mo, Time_lapse, Live or Panoramas; empty for a plain one.</summary>
        internal string Kind;

        internal NewPhoto Clone() { return (NewPhoto)MemberwiseClone(); }
    }

    /// <summary>A photo the import put on the device (a track of the transfer's TrackCreateCompletedEvent).</summary>
    public class PhotoModel : VelraLixClass.Parsers.iTunesDB.Track
    {
        public string PhotoPath { get; set; }
        public string AlbumTitle { get; set; }
    }

    /// <summary>The loaded photo library of a device.</summary>
    public class PhotoManager
    {
        internal const string PhotosFile = "/PhotoData/Photos.plist", AlbumsFile = "/PhotoData/Albums.plist";
        internal static readonly string[] Videos = { ".mov", ".mp4", ".m4v" };

        private IPod _device;
        private List<NewPhoto> _photos = new List<NewPhoto>();

        public List<NewPhotoAlbum> PhotoAlbumList = new List<NewPhotoAlbum>();
        public List<NewPhoto> AllPhotos = new List<NewPhoto>();

        public void OnDisposable()
        {
            PhotoAlbumList.Clear();
            AllPhotos.Clear();
            _photos.Clear();
        }

        public void LoadDevicePhotoData(IPod device)
        {
            _device = device;
            _photos = LoadPhotos(device);
            PhotoAlbumList = LoadAlbums(device);
            foreach (NewPhotoAlbum a in PhotoAlbumList)
                a.VideoCount = a.PhotoKeys.Count(k => _photos.Any(p => p.Key == k && p.IsVideo));
        }

        public List<NewPhotoAlbum> GetPhotoBurstsAlbums()
        {
            return PhotoAlbumList.FindAll(a => a.AlbumType == AlbumTypeEnum.PhotoBursts);
        }

        /// <summary>The photos of a special collection (their Kind is the type's name).</summary>
        public List<NewPhoto> GetPhotoInfoByAlbumType(AlbumTypeEnum type)
        {
            return _photos.Where(p => p.Kind == type.ToString()).Select(Copy).ToList();
        }

        public List<NewPhoto> GetPhotoInfoByAlbum(NewPhotoAlbum album)
        {
            List<NewPhoto> list = new List<NewPhoto>();
            foreach (int key in album.PhotoKeys)
            {
                NewPhoto p = _photos.FirstOrDefault(x => x.Key == key);
                if (p == null) continue;
                p = Copy(p);
                p.AlbumKey = album.Key;
                p.AlbumTitle = album.Title;
                list.Add(p);
            }
            album.isRead = true;
            return list;
        }

        /// <summary>The panoramas of the loaded device, read again from its folder; none before a device is loaded.</summary>
        public List<NewPhoto> GetPhotoPanoramasInfo(IPod device, string majorVersion)
        {
            IPod d = device ?? _device;
            if (d == null) return new List<NewPhoto>();
            return LoadPhotos(d).Where(p => p.Kind == "Panoramas").ToList();
        }

        public byte[] GetPhotoThumbnailData(string filePath, string thumbnailDirectory, bool original)
        {
            return GetPhotoThumbnailData(filePath, thumbnailDirectory, original, false);
        }

        /// <summary>The smallest file of the thumbnail folder, else the picture scaled to 160 pixels as JPEG.</summary>
        public byte[] GetPhotoThumbnailData(string filePath, string thumbnailDirectory, bool original, bool create)
        {
            if (_device == null) throw new InvalidOperationException("No device loaded.");
            string dir = string.IsNullOrEmpty(thumbnailDirectory) ? null : _device.FileSystem.LocalPath(thumbnailDirectory);
            if (dir != null && System.IO.Directory.Exists(dir))
            {
                FileInfo small = new DirectoryInfo(dir).GetFiles().OrderBy(f => f.Length).FirstOrDefault();
                if (small != null) return File.ReadAllBytes(small.FullName);
            }
            using (Image image = Image.FromFile(_device.FileSystem.LocalPath(filePath)))
            {
                double scale = Math.Min(1.0, 160.0 / Math.Max(image.Width, image.Height));
                using (Bitmap thumb = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (MemoryStream ms = new MemoryStream())
                {
                    thumb.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Drops a deleted photo from the loaded lists.</summary>
        public void DeletePhotos(int key)
        {
            _photos.RemoveAll(p => p.Key == key);
            AllPhotos.RemoveAll(p => p.Key == key);
            foreach (NewPhotoAlbum a in PhotoAlbumList)
            {
                a.PhotoKeys.Remove(key);
                a.PhotoList.RemoveAll(p => p.Key == key);
            }
        }

        private static NewPhoto Copy(NewPhoto p)
        {
            return p.Clone();
        }

        internal static List<NewPhoto> LoadPhotos(IPod device)
        {
            return DeviceStore.Load(device.FileSystem, PhotosFile).Select(r => ToPhoto(device, r)).ToList();
        }

        internal static List<NewPhotoAlbum> LoadAlbums(IPod device)
        {
            return DeviceStore.Load(device.FileSystem, AlbumsFile).Select(ToAlbum).ToList();
        }

        private static NewPhoto ToPhoto(IPod device, Dictionary<object, object> r)
        {
            string path = Str(r, "FilePath");
            DateTime created = r.ContainsKey("CreateDate") && r["CreateDate"] is DateTime ? (DateTime)r["CreateDate"] : DateTime.MinValue;
            double duration = r.ContainsKey("Duration") ? Convert.ToDouble(r["Duration"]) : 0;
            NewPhoto p = new NewPhoto
            {
                Key = Convert.ToInt32(r["Key"]),
                FilePath = path,
                FileName = Path.GetFileName(path),
                Directory = path.Contains("/") ? path.Substring(0, path.LastIndexOf('/')) : string.Empty,
                ThumbnailImageDirectory = r.ContainsKey("Thumbnail") ? Str(r, "Thumbnail") : "/PhotoData/Thumbnails/V2" + path,
                zoriginalfilename = Str(r, "OriginalFileName"),
                CreateDate = created,
                CreateTime = created.ToString("yyyy-MM-dd HH:mm:ss"),
                ZDURATION = duration,
                IsVideo = duration > 0 || Videos.Contains(Path.GetExtension(path).ToLowerInvariant()),
                IsEdit = r.ContainsKey("IsEdit") && r["IsEdit"] is bool && (bool)r["IsEdit"],
                IsICloudPhoto = r.ContainsKey("IsICloudPhoto") && r["IsICloudPhoto"] is bool && (bool)r["IsICloudPhoto"],
                Kind = Str(r, "Kind")
            };
            p.FileSize = r.ContainsKey("FileSize") ? Convert.ToInt64(r["FileSize"]) : device.FileSystem.FileExists(path) ? device.FileSystem.GetFileLength(path) : 0;
            return p;
        }

        private static NewPhotoAlbum ToAlbum(Dictionary<object, object> r)
        {
            AlbumTypeEnum type;
            if (!Enum.TryParse(Str(r, "AlbumType"), out type)) type = AlbumTypeEnum.Other;
            object[] keys = r.ContainsKey("Photos") ? r["Photos"] as object[] : null;
            return new NewPhotoAlbum
            {
                Key = Convert.ToInt32(r["Key"]),
                AlbumKind = r.ContainsKey("AlbumKind") ? Convert.ToInt32(r["AlbumKind"]) : 0,
                Uuid = Str(r, "Uuid"),
                Title = Str(r, "Title"),
                AlbumType = type,
                IsDeviceAlbum = type != AlbumTypeEnum.CustomerAlbum,
                PhotoKeys = keys == null ? new List<int>() : keys.Select(k => Convert.ToInt32(k)).ToList()
            };
        }

        internal static string Str(Dictionary<object, object> r, string key)
        {
            object o;
            return r.TryGetValue(key, out o) && o != null ? o.ToString() : string.Empty;
        }
    }
}

namespace VelraLix.Transfer.PrepareData
{
    /// <summary>A local picture queued for the photo library, with the album it goes to.</summary>
    public class NewPhotoTrack : NewTrack
    {
        public string AlbumName { get; set; }
        public int AlbumKey { get; set; }
    }

    public partial class PrepareImport
    {
        /// <summary>Whether playlists (not single files) are queued; photo imports queue single files.</summary>
        public bool PreparePlaylist { get { return false; } }

        public void InitPrepareData(VelraLixClass.IPod device, VelraLixClass.Transfer.MediaTrans.CommonEnum.Nodes node)
        {
            InitPrepareData(device, VelraLixClass.CommonEnum.Nodes.LibraryPhoto);
        }

        public NewTrack CreatePhotoTrack(string path, string albumName, int albumKey)
        {
            return new NewPhotoTrack { FilePath = path, AlbumName = albumName, AlbumKey = albumKey };
        }
    }
}

namespace VelraLixClass.Transfer.MediaTrans
{
    /// <summary>The import of devices before iOS 5: the same copy as AirSync's.</summary>
    public class FileImporter : AirSync
    {
        public FileImporter(IPod device, SyncCtrType type, CommonEnum.Nodes node, object tracks) : base(device, type, node, tracks) { }
    }

    public partial class AirSync
    {
        private static readonly string[] PhotoTypes = { ".jpg", ".jpeg", ".png", ".heic", ".gif", ".bmp", ".tif", ".tiff", ".mov", ".mp4", ".m4v" };

        /// <summary>
        /// Copies each queued picture to DCIM/100APPLE/IMG_key.EXT and records it in Photos.plist and in its album: the
        /// album with the key, else the user album with the name, else a new user album with that name.
        /// </summary>
        private void TransferPhotos()
        {
            List<VelraLix.Transfer.PrepareData.NewPhotoTrack> items = (_items as List<VelraLix.Transfer.PrepareData.NewTrack> ?? new List<VelraLix.Transfer.PrepareData.NewTrack>())
                .OfType<VelraLix.Transfer.PrepareData.NewPhotoTrack>().ToList();
            OnStart();
            OnCount(items.Count);
            List<Dictionary<object, object>> photos = DeviceStore.Load(_ipod.FileSystem, PhotoManager.PhotosFile);
            List<Dictionary<object, object>> albums = DeviceStore.Load(_ipod.FileSystem, PhotoManager.AlbumsFile);
            int key = photos.Select(p => Convert.ToInt32(p["Key"])).DefaultIfEmpty(0).Max() + 1;
            int albumKey = albums.Select(a => Convert.ToInt32(a["Key"])).DefaultIfEmpty(0).Max() + 1;
            foreach (VelraLix.Transfer.PrepareData.NewPhotoTrack n in items)
            {
                string name = Path.GetFileName(n.FilePath);
                string ext = Path.GetExtension(n.FilePath).ToLowerInvariant();
                OnType("Photo");
                OnFileName(name);
                if (!File.Exists(n.FilePath) || !PhotoTypes.Contains(ext))
                {
                    OnError("The file {0} can't be read.", name);
                    return;
                }
                Dictionary<object, object> album = albums.FirstOrDefault(a => Convert.ToInt32(a["Key"]) == n.AlbumKey)
                    ?? albums.FirstOrDefault(a => PhotoManager.Str(a, "AlbumType") == "CustomerAlbum" && PhotoManager.Str(a, "Title") == n.AlbumName);
                if (album == null)
                {
                    if (string.IsNullOrEmpty(n.AlbumName))
                    {
                        OnError("No album with the key {0}.", n.AlbumKey);
                        return;
                    }
                    album = new Dictionary<object, object>
                    {
                        { "Key", albumKey++ }, { "Uuid", Guid.NewGuid().ToString().ToUpperInvariant() }, { "Title", n.AlbumName },
                        { "AlbumType", "CustomerAlbum" }, { "Photos", new object[0] }
                    };
                    albums.Add(album);
                }
                string devicePath;
                while (_ipod.FileSystem.FileExists(devicePath = "/DCIM/100APPLE/IMG_" + key.ToString("0000") + ext.ToUpperInvariant())) key++;
                OnMessage("Copying {0}", name);
                _ipod.FileSystem.CopyFileToDevice(n.FilePath, devicePath);
                photos.Add(new Dictionary<object, object>
                {
                    { "Key", key }, { "FilePath", devicePath }, { "CreateDate", DateTime.UtcNow }, { "OriginalFileName", name }
                });
                object[] keys = album.ContainsKey("Photos") ? album["Photos"] as object[] : null;
                album["Photos"] = (keys ?? new object[0]).Concat(new object[] { key }).ToArray();
                key++;
                OnCreated(new PhotoModel { PhotoPath = devicePath, AlbumTitle = PhotoManager.Str(album, "Title") });
                OnTotal("{0}", name);
            }
            DeviceStore.Save(_ipod.FileSystem, PhotoManager.PhotosFile, photos);
            DeviceStore.Save(_ipod.FileSystem, PhotoManager.AlbumsFile, albums);
            OnComplete();
        }
    }
}

namespace VelraLixClass.Transfer.MediaOperate
{
    /// <summary>
    /// Takes photos (by key) out of albums (by key). From a user album only the album's list changes; from a device
    /// album (camera roll, library, the special collections with key -999) the photo leaves the library: its record,
    /// every album's list and its file, its thumbnails and edits on the device.
    /// </summary>
    public class DeletePhotos : AbstractProcedure
    {
        private readonly Dictionary<int, List<int>> _albums;

        public DeletePhotos(IPod device, PhotoManager manager, Dictionary<int, List<int>> albums) : base(device) { _albums = albums; }

        protected override string Run(out string error, out object[] parms)
        {
            error = null;
            parms = null;
            List<Dictionary<object, object>> photos = DeviceStore.Load(Device.FileSystem, PhotoManager.PhotosFile);
            List<Dictionary<object, object>> albums = DeviceStore.Load(Device.FileSystem, PhotoManager.AlbumsFile);
            HashSet<int> gone = new HashSet<int>();
            int removed = 0;
            foreach (KeyValuePair<int, List<int>> entry in _albums)
            {
                Dictionary<object, object> album = albums.FirstOrDefault(a => Convert.ToInt32(a["Key"]) == entry.Key);
                if (album == null && entry.Key != -999) { error = "No album with the key {0}."; parms = new object[] { entry.Key }; return null; }
                List<int> inAlbum = album == null ? photos.Select(p => Convert.ToInt32(p["Key"])).ToList() : Keys(album);
                int missing = entry.Value.FirstOrDefault(k => !inAlbum.Contains(k));
                if (entry.Value.Any(k => !inAlbum.Contains(k))) { error = "No photo with the key {0} in the album {1}."; parms = new object[] { missing, entry.Key }; return null; }
                if (album != null && PhotoManager.Str(album, "AlbumType") == "CustomerAlbum")
                {
                    album["Photos"] = inAlbum.Where(k => !entry.Value.Contains(k)).Cast<object>().ToArray();
                    removed += entry.Value.Count;
                }
                else
                    foreach (int k in entry.Value) gone.Add(k);
            }
            foreach (Dictionary<object, object> p in photos.Where(p => gone.Contains(Convert.ToInt32(p["Key"]))))
            {
                string path = PhotoManager.Str(p, "FilePath");
                string dir = path.Contains("/") ? path.Substring(0, path.LastIndexOf('/')) : string.Empty;
                Device.FileSystem.DeleteItem(path);
                Device.FileSystem.DeleteItem(dir + "/" + Path.GetFileNameWithoutExtension(path) + ".MOV");
                Device.FileSystem.DeleteItem(p.ContainsKey("Thumbnail") ? PhotoManager.Str(p, "Thumbnail") : "/PhotoData/Thumbnails/V2" + path);
                Device.FileSystem.DeleteItem("/PhotoData/Mutations" + dir + "/" + Path.GetFileNameWithoutExtension(path));
            }
            removed += photos.RemoveAll(p => gone.Contains(Convert.ToInt32(p["Key"])));
            foreach (Dictionary<object, object> a in albums) a["Photos"] = Keys(a).Where(k => !gone.Contains(k)).Cast<object>().ToArray();
            DeviceStore.Save(Device.FileSystem, PhotoManager.PhotosFile, photos);
            DeviceStore.Save(Device.FileSystem, PhotoManager.AlbumsFile, albums);
            parms = new object[] { removed };
            return "{0} photo(s) deleted.";
        }

        private static List<int> Keys(Dictionary<object, object> album)
        {
            object[] keys = album.ContainsKey("Photos") ? album["Photos"] as object[] : null;
            return keys == null ? new List<int>() : keys.Select(k => Convert.ToInt32(k)).ToList();
        }
    }
}
