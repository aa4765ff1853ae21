// Stand-in for the maker's recordings library (VelraLixClass.Parsers.Recordings): the device's voice memos, kept
// as records in Recordings/Recordings.plist (keys as the RecordingEntry properties) beside their files in Recordings/.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelraLixClass.Parsers.Recordings
{
    public partial class RecordingEntry
    {
        public readonly Dictionary<object, object> Fields;

        public RecordingEntry(Dictionary<object, object> fields) { Fields = fields; }

        private string Text(string key) { object o; return Fields.TryGetValue(key, out o) && o != null ? o.ToString() : null; }
        private long Number(string key) { object o; return Fields.TryGetValue(key, out o) && o != null && !(o is string) ? Convert.ToInt64(o) : 0; }

        public string Name { get { return Text("Name"); } }
        /// <summary>Device path of the recording's file.</summary>
        public string Path { get { return Text("Path"); } }
        public long Pid { get { return Number("Pid"); } }
        public DateTime Recorded { get { object o; return Fields.TryGetValue("Recorded", out o) && o is DateTime ? (DateTime)o : new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc); } }
        public string Recordingkey { get { return Text("Recordingkey"); } }
        /// <summary>Size for display, e.g. "1.2 MB".</summary>
        public string Size { get { return Text("Size"); } }
        /// <summary>Size in bytes.</summary>
        public long Sizelength { get { return Number("Sizelength"); } }
        /// <summary>Length for display, e.g. "0:42".</summary>
        public string Time { get { return Text("Time"); } }
        /// <summary>Length in seconds.</summary>
        public double Timelength { get { object o; return Fields.TryGetValue("Timelength", out o) && o != null && !(o is string) ? Convert.ToDouble(o) : 0; } }
        public int Z_PK { get { return (int)Number("Z_PK"); } }
    }

    public partial class RecordingFile
    {
        public const string ListFile = "/Recordings/Recordings.plist";

        private IPod _device;

        public static RecordingFile GetRecordingFile(IPod device) { return new RecordingFile { _device = device }; }

        /// <summary>True when the device has its recordings list.</summary>
        public bool CheckRecordingDB() { return _device.FileSystem.FileExists(ListFile); }

        /// <summary>The recordings in the list (read afresh on every call, so reload changes nothing); a record without
        /// Sizelength takes its file's length.</summary>
        public List<RecordingEntry> GetRecordingFile(bool reload)
        {
            List<RecordingEntry> list = DeviceStore.Load(_device.FileSystem, ListFile).Select(d => new RecordingEntry(d)).ToList();
            foreach (RecordingEntry e in list.Where(e => !e.Fields.ContainsKey("Sizelength") && !string.IsNullOrEmpty(e.Path) && _device.FileSystem.FileExists(e.Path)))
                e.Fields["Sizelength"] = _device.FileSystem.GetFileLength(e.Path);
            return list;
        }

        /// <summary>Removes the recordings whose Z_PK is a key and deletes the files the values name (a device path, or a name in /Recordings/).</summary>
        public bool DeleteRecording(IPhoneConnector.IPhone phone, Dictionary<int, string> recordings)
        {
            List<Dictionary<object, object>> list = DeviceStore.Load(_device.FileSystem, ListFile);
            int removed = list.RemoveAll(d => recordings.ContainsKey(new RecordingEntry(d).Z_PK));
            foreach (string p in recordings.Values.Where(v => !string.IsNullOrEmpty(v)))
            {
                string path = p.StartsWith("/") ? p : "/Recordings/" + p;
                if (_device.FileSystem.FileExists(path)) _device.FileSystem.DeleteFile(path);
            }
            if (removed > 0) DeviceStore.Save(_device.FileSystem, ListFile, list);
            return removed > 0;
        }
    }
}
