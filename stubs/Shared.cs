// Stand-in for the maker's device library (VelraLixClass): types that several services share. The members
// that each service calls lie in partial files beside this one (e.g. Track.Media.cs).
// Every collection is a list of records kept as an XML property list (an array of dicts) at a device path
// in the device folder, read and written through DeviceStore.
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;
using VelraLixClass.IPodDevice.FileSystems;

namespace VelraLixClass
{
    /// <summary>Reads and writes a device's record lists (plist arrays of dicts) at device paths.</summary>
    public static class DeviceStore
    {
        private static readonly object _lock = new object();

        public static List<Dictionary<object, object>> Load(IPodFileSystem fs, string devicePath)
        {
            lock (_lock)
            {
                List<Dictionary<object, object>> list = new List<Dictionary<object, object>>();
                string file = fs.LocalPath(devicePath);
                if (!File.Exists(file)) return list;
                object[] items = IPhoneConnector.IPhoneConnectionListener.FromNS(PropertyListParser.Parse(file)) as object[];
                if (items != null)
                    foreach (object o in items)
                        if (o is Dictionary<object, object>) list.Add((Dictionary<object, object>)o);
                return list;
            }
        }

        public static void Save(IPodFileSystem fs, string devicePath, List<Dictionary<object, object>> records)
        {
            lock (_lock)
            {
                string file = fs.LocalPath(devicePath);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, IPhoneConnector.IPhoneConnectionListener.CreatePlistStringdata(records));
            }
        }
    }
}

namespace VelraLixClass.CommonEnum
{
    /// <summary>Categories of the device's content.</summary>
    public enum Nodes { AllMedia, Applications, Audiobook, Bookmark, Calendar, Category_AllMedia, Category_Applications, Category_Audiobook, Category_Bookmark, Category_Calendar, Category_Contact, Category_FileSystem, Category_HomeVideo, Category_Movies, Category_Music, Category_MusicVideo, Category_Note, Category_Photos, Category_Playlist, Category_PodCasts, Category_Ringtone, Category_Storage, Category_TVShow, Category_VoiceMemos, Category_iBooks, Category_iTunesLib, Category_iTunesU, Contacts, FileSystem, HomeVideo, LibraryPhoto, Movies, Music, MusicVideo, Node_Contact, Note, Photos, Playlist, PodCasts, Ringtone, Storage, TVShow, VoiceMemos, device, iBooks, iTunesLib, iTunesU }
}

namespace VelraLixClass.Parsers.iTunesDB
{
    /// <summary>One media record (music, video, ringtone, book, ...); its fields are the record's keys.</summary>
    public partial class Track
    {
        /// <summary>The stored record: property name to value.</summary>
        public readonly Dictionary<object, object> Fields;

        public Track() : this(new Dictionary<object, object>()) { }

        public Track(Dictionary<object, object> fields) { Fields = fields; }

        internal T Get<T>(string key, T fallback)
        {
            object o;
            return Fields.TryGetValue(key, out o) && o is T ? (T)o : fallback;
        }

        internal void Set(string key, object value) { Fields[key] = value; }
    }
}

namespace VelraLixClass.Parsers.Recordings
{
    /// <summary>One voice memo record.</summary>
    public partial class RecordingEntry { }

    /// <summary>The device's voice memos.</summary>
    public partial class RecordingFile { }
}

namespace VelraLixClass.DataTypes
{
    /// <summary>A track's size.</summary>
    public partial class IPodTrackSize { }
}
