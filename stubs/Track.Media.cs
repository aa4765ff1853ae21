// Stand-in for the maker's media library (VelraLixClass.Parsers.iTunesDB, VelraLixClass.DataTypes): the media
// fields of a Track record (kept in iTunes_Control/iTunes/Tracks.plist), its media types, artwork, size and length.
// Stored fields are Fields["<PropertyName>"]; FileIsExist, _NewfileSize and PlaylistPids are worked out from the
// device folder when the list is loaded (IPod.Tracks) and are not stored.
using System;
using System.Collections.Generic;
using System.Linq;
using VelraLixClass.DataTypes;

namespace VelraLixClass.Parsers.iTunesDB
{
    public enum MediaType { Audio, Movie, MusicVideo, HomeVideo, TVShow, Podcast, VideoPodcast, Audiobook, iTunesU, Ringtone, VoiceMemo, App, AudioAndVideo, Books, iTunesUGroup, iTunesUVideo, PDFBooks, Photo, TVAndMusic, Video }

    /// <summary>One artwork file of a track (record key ArtworkList: array of {FormatType, FilePath}).</summary>
    public class Artwork
    {
        public string FormatType { get; set; }
        public string FilePath { get; set; }
    }

    public partial class Track
    {
        private static readonly DateTime NoDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private string Text(string key) { object o; return Fields.TryGetValue(key, out o) && o != null ? o.ToString() : null; }
        private long Number(string key) { object o; return Fields.TryGetValue(key, out o) && o != null && !(o is string) ? Convert.ToInt64(o) : 0; }
        private bool Flag(string key, bool fallback) { object o; return Fields.TryGetValue(key, out o) && o is bool ? (bool)o : fallback; }
        private DateTimeOffset Date(string key) { object o; return new DateTimeOffset(Fields.TryGetValue(key, out o) && o is DateTime ? ((DateTime)o).ToUniversalTime() : NoDate, TimeSpan.Zero); }

        public string Title { get { return Text("Title"); } set { Set("Title", value); } }
        public string Artist { get { return Text("Artist"); } set { Set("Artist", value); } }
        public string Album { get { return Text("Album"); } set { Set("Album", value); } }
        public string AlbumArtist { get { return Text("AlbumArtist"); } set { Set("AlbumArtist", value); } }
        public string Comment { get { return Text("Comment"); } set { Set("Comment", value); } }
        public string Composer { get { return Text("Composer"); } set { Set("Composer", value); } }
        public string Genre { get { return Text("Genre"); } set { Set("Genre", value); } }
        public string GUID { get { return Text("GUID"); } set { Set("GUID", value); } }
        public string PersistentID { get { return Text("PersistentID"); } set { Set("PersistentID", value); } }
        public string DescriptionText { get { return Text("DescriptionText"); } set { Set("DescriptionText", value); } }
        public string ArtworkPath { get { return Text("ArtworkPath"); } set { Set("ArtworkPath", value); } }
        public string DeviceArtworkPath { get { return Text("DeviceArtworkPath"); } set { Set("DeviceArtworkPath", value); } }
        /// <summary>Device path of the media file, e.g. /iTunes_Control/Music/F01/T10000000001.mp3.</summary>
        public string FilePath { get { return Text("FilePath"); } set { Set("FilePath", value); } }
        public string FileType { get { return Text("FileType"); } set { Set("FileType", value); } }
        /// <summary>Local file the track was imported from.</summary>
        public string SrcFilePath { get { return Text("SrcFilePath"); } set { Set("SrcFilePath", value); } }

        public long DBId { get { return Number("DBId"); } set { Set("DBId", value); } }
        public long sqlID { get { return Number("sqlID"); } set { Set("sqlID", value); } }
        public int AudioChannels { get { return (int)Number("AudioChannels"); } set { Set("AudioChannels", value); } }
        public int Bitrate { get { return (int)Number("Bitrate"); } set { Set("Bitrate", value); } }
        public int SampleRate { get { return (int)Number("SampleRate"); } set { Set("SampleRate", value); } }
        public long BookmarkTime { get { return Number("BookmarkTime"); } set { Set("BookmarkTime", value); } }
        public long BookSize { get { return Number("BookSize"); } set { Set("BookSize", value); } }
        public int PlayCount { get { return (int)Number("PlayCount"); } set { Set("PlayCount", value); } }
        public int TrackNumber { get { return (int)Number("TrackNumber"); } set { Set("TrackNumber", value); } }
        public int TotalDiscCount { get { return (int)Number("TotalDiscCount"); } set { Set("TotalDiscCount", value); } }
        public uint Year { get { return (uint)Number("Year"); } set { Set("Year", value); } }

        public bool IsShow { get { return Flag("IsShow", true); } set { Set("IsShow", value); } }
        public bool IsDirty { get { return Flag("IsDirty", false); } set { Set("IsDirty", value); } }
        public bool IsUpdate { get { return Flag("IsUpdate", false); } set { Set("IsUpdate", value); } }
        public bool IsPurchaseFile { get { return Flag("IsPurchaseFile", false); } set { Set("IsPurchaseFile", value); } }

        public DateTimeOffset DateAdded { get { return Date("DateAdded"); } set { Set("DateAdded", value.UtcDateTime); } }
        public DateTimeOffset DateLastModified { get { return Date("DateLastModified"); } set { Set("DateLastModified", value.UtcDateTime); } }
        public DateTimeOffset DateLastPlayed { get { return Date("DateLastPlayed"); } set { Set("DateLastPlayed", value.UtcDateTime); } }

        /// <summary>Stored as the type's name; a record without one is Audio.</summary>
        public MediaType MediaType
        {
            get { MediaType t; return Enum.TryParse(Text("MediaType"), out t) ? t : MediaType.Audio; }
            set { Set("MediaType", value.ToString()); }
        }

        /// <summary>Worked out from MediaType unless set (record key IsVideo).</summary>
        public bool IsVideo
        {
            set { Set("IsVideo", value); }
            get { object o; if (Fields.TryGetValue("IsVideo", out o) && o is bool) return (bool)o; MediaType t = MediaType; return t == MediaType.Movie || t == MediaType.MusicVideo || t == MediaType.HomeVideo || t == MediaType.TVShow || t == MediaType.VideoPodcast; }
        }

        /// <summary>Size in bytes as recorded (record key FileSize); null when not recorded.</summary>
        public IPodTrackSize FileSize
        {
            get { return Fields.ContainsKey("FileSize") ? new IPodTrackSize(Number("FileSize")) : null; }
            set { if (value == null) Fields.Remove("FileSize"); else Set("FileSize", value.ByteCount); }
        }

        /// <summary>Length in milliseconds (record key Length); null when not recorded.</summary>
        public IPodTrackLength Length
        {
            get { return Fields.ContainsKey("Length") ? new IPodTrackLength((uint)Number("Length")) : null; }
            set { if (value == null) Fields.Remove("Length"); else Set("Length", (long)value.Milliseconds); }
        }

        public List<Artwork> ArtworkList
        {
            get
            {
                object o;
                object[] items = Fields.TryGetValue("ArtworkList", out o) ? o as object[] : null;
                if (items == null) return new List<Artwork>();
                return items.OfType<Dictionary<object, object>>().Select(d => new Artwork
                {
                    FormatType = d.ContainsKey("FormatType") ? d["FormatType"].ToString() : string.Empty,
                    FilePath = d.ContainsKey("FilePath") ? d["FilePath"].ToString() : string.Empty
                }).ToList();
            }
        }

        /// <summary>Whether the media file is on the device (set on load).</summary>
        public bool FileIsExist { get; set; }

        /// <summary>Recorded size with NewByteCount the file's length on the device, 0 when missing (set on load).</summary>
        public IPodTrackSize _NewfileSize;

        /// <summary>Ids of the playlists holding the track (set on load from Playlists.plist).</summary>
        public List<long> PlaylistPids = new List<long>();
    }
}

namespace VelraLixClass.DataTypes
{
    public partial class IPodTrackSize
    {
        public IPodTrackSize() { }
        public IPodTrackSize(uint bytes) : this((long)bytes) { }
        public IPodTrackSize(long bytes) { ByteCount = bytes; NewByteCount = bytes; }

        public long ByteCount { get; set; }
        /// <summary>Bytes on the device.</summary>
        public long NewByteCount { get; set; }
        /// <summary>The size for display, e.g. "3.25 MB".</summary>
        public string ReviseSize
        {
            get
            {
                double b = NewByteCount;
                if (b >= 1 << 30) return (b / (1 << 30)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " GB";
                if (b >= 1 << 20) return (b / (1 << 20)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " MB";
                if (b >= 1 << 10) return (b / (1 << 10)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " KB";
                return NewByteCount + " B";
            }
        }
        public double TrackSizeMB { get { return Math.Round(NewByteCount / 1048576.0, 2); } }
    }

    /// <summary>A track's length in milliseconds; shown as m:ss (h:mm:ss from an hour).</summary>
    public class IPodTrackLength
    {
        public uint Milliseconds { get; private set; }

        public IPodTrackLength(uint milliseconds) { Milliseconds = milliseconds; }

        public override string ToString()
        {
            TimeSpan t = TimeSpan.FromMilliseconds(Milliseconds);
            return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }
    }
}
