// Stand-in for the maker's information library (VelraLixClass.Parsers.Information): the device's notes, calendar
// events and bookmarks. Each is a list of records in the device folder (Notes/Notes.plist, Calendar/Calendar.plist,
// Safari/Bookmarks.plist) read and written through DeviceStore. A device.plist key iCloudNotes, iCloudCalendars or
// iCloudBookmarks set to true means that collection syncs with iCloud and is not served.
using System;
using System.Collections.Generic;
using System.Linq;
using VelraLixClass.Parsers.Information.Interface;
using VelraLixClass.Parsers.Information.Model;
using VelraLixClass.Parsers.Information.Service;

namespace VelraLixClass.Parsers.Information.Model
{
    /// <summary>One note; its record keys are the request's keys (Title holds Subject).</summary>
    public class Note
    {
        public string Author { get; set; }
        public string RecordEntityName { get; set; }
        public string Content { get; set; }
        public string ContentType { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public string Subject { get; set; }
        public string NoteKey { get; set; }
        public string NID { get; set; }
        public double CreatedDate { get; set; }
        public double ModifiedDate { get; set; }
    }

    /// <summary>A record of a calendar or bookmark list: its id and its fields as the client sends them.</summary>
    public abstract class InformationRecord
    {
        public string Id;
        public Dictionary<object, object> Fields = new Dictionary<object, object>();
    }

    public class CalendarEvent : InformationRecord { }

    public class Bookmark : InformationRecord { }
}

namespace VelraLixClass.Parsers.Information.Interface
{
    public interface IServiceNote
    {
        IPod devicePod { get; set; }
        bool CheckNoteValid();
        List<Note> QueryNotes();
        object getNoteObject();
        void InsertNotes(List<Note> notes);
        void ModifyNotes(List<Note> notes);
        void DeleteNotes(List<Note> notes);
    }

    public interface IServiceCalendar
    {
        IPod devicePod { get; set; }
        bool CheckCalendarValid();
        List<CalendarEvent> QueryCalendar();
        object getCalendarObject();
        void InsertCalendars(List<CalendarEvent> events);
        void ModifyCalendars(List<CalendarEvent> events, object options);
        void DeleteCalendars(List<CalendarEvent> events);
    }

    public interface IServiceBookmark
    {
        IPod devicePod { get; set; }
        bool CheckBookmarkValid();
        List<Bookmark> QueryBookmarks();
        object getBookmarkObject();
        void InsertBookmarks(List<Bookmark> bookmarks);
        void ModifyBookmarks(List<Bookmark> bookmarks);
        void DeleteBookmarks(List<Bookmark> bookmarks);
    }
}

namespace VelraLixClass.Parsers.Information.Factory
{
    public static partial class InformationFactory
    {
        public static IServiceNote CreateServiceNote() { return new Service_Note(); }
        public static IServiceCalendar CreateServiceCalendar() { return new Service_Calendar(); }
        public static IServiceBookmark CreateServiceBookmark() { return new Service_Bookmark(); }
    }
}

namespace VelraLixClass.Parsers.Information.Service
{
    public class Service_Note : IServiceNote
    {
        private const string File = "/Notes/Notes.plist";
        public delegate void AddNoteHandler(string msg);
        public event AddNoteHandler AddNoteEvent;
        public IPod devicePod { get; set; }

        public bool CheckNoteValid() { return devicePod.DeviceInfo.Get("iCloudNotes", "false").Equals("true", StringComparison.OrdinalIgnoreCase); }
        public object getNoteObject() { return this; }

        public List<Note> QueryNotes() { return DeviceStore.Load(devicePod.FileSystem, File).Select(ToNote).ToList(); }

        public void InsertNotes(List<Note> notes)
        {
            List<Dictionary<object, object>> all = DeviceStore.Load(devicePod.FileSystem, File);
            long next = all.Select(r => Id(r)).DefaultIfEmpty(0).Max() + 1;
            foreach (Note n in notes)
            {
                n.NID = (next++).ToString();
                if (string.IsNullOrEmpty(n.NoteKey)) n.NoteKey = "x-coredata://" + devicePod.DeviceInfo.UniqueDeviceID + "/Note/p" + n.NID;
                if (n.DateCreated == default(DateTime)) n.DateCreated = DateTime.UtcNow;
                if (n.DateModified == default(DateTime)) n.DateModified = n.DateCreated;
                all.Add(ToRecord(n));
                if (AddNoteEvent != null) AddNoteEvent(n.Subject);
            }
            DeviceStore.Save(devicePod.FileSystem, File, all);
        }

        public void ModifyNotes(List<Note> notes)
        {
            List<Dictionary<object, object>> all = DeviceStore.Load(devicePod.FileSystem, File);
            foreach (Note n in notes)
            {
                int i = all.FindIndex(r => Id(r).ToString() == n.NID);
                if (i >= 0) all[i] = ToRecord(n);
            }
            DeviceStore.Save(devicePod.FileSystem, File, all);
        }

        public void DeleteNotes(List<Note> notes)
        {
            List<Dictionary<object, object>> all = DeviceStore.Load(devicePod.FileSystem, File);
            all.RemoveAll(r => notes.Any(n => n.NID == Id(r).ToString()));
            DeviceStore.Save(devicePod.FileSystem, File, all);
        }

        private static long Id(Dictionary<object, object> r) { object o; long id; return r.TryGetValue("NID", out o) && long.TryParse(Convert.ToString(o), out id) ? id : 0; }

        private static string Text(Dictionary<object, object> r, string key) { object o; return r.TryGetValue(key, out o) && o != null ? o.ToString() : null; }

        private static Note ToNote(Dictionary<object, object> r)
        {
            object o;
            return new Note
            {
                Author = Text(r, "Author"), RecordEntityName = Text(r, "RecordEntityName"), Content = Text(r, "Content"),
                ContentType = Text(r, "ContentType"), Subject = Text(r, "Title"), NoteKey = Text(r, "NoteKey"), NID = Id(r).ToString(),
                DateCreated = r.TryGetValue("DateCreated", out o) && o is DateTime ? (DateTime)o : default(DateTime),
                DateModified = r.TryGetValue("DateModified", out o) && o is DateTime ? (DateTime)o : default(DateTime),
                CreatedDate = r.TryGetValue("CreatedDate", out o) ? Convert.ToDouble(o) : 0,
                ModifiedDate = r.TryGetValue("ModifiedDate", out o) ? Convert.ToDouble(o) : 0
            };
        }

        private static Dictionary<object, object> ToRecord(Note n)
        {
            Dictionary<object, object> r = new Dictionary<object, object>();
            r["NID"] = n.NID;
            r["DateCreated"] = n.DateCreated;
            r["DateModified"] = n.DateModified;
            r["CreatedDate"] = n.CreatedDate;
            r["ModifiedDate"] = n.ModifiedDate;
            if (n.Author != null) r["Author"] = n.Author;
            if (n.RecordEntityName != null) r["RecordEntityName"] = n.RecordEntityName;
            if (n.Content != null) r["Content"] = n.Content;
            if (n.ContentType != null) r["ContentType"] = n.ContentType;
            if (n.Subject != null) r["Title"] = n.Subject;
            if (n.NoteKey != null) r["NoteKey"] = n.NoteKey;
            return r;
        }
    }

    /// <summary>A list of records keyed by Id in one file; the client sends and gets them as a dict Id -> fields.</summary>
    public abstract class InformationListService<T> where T : InformationRecord, new()
    {
        public IPod devicePod { get; set; }
        protected abstract string File { get; }
        protected abstract string ICloudKey { get; }
        protected abstract void Added(string title);

        protected bool ICloudOn() { return devicePod.DeviceInfo.Get(ICloudKey, "false").Equals("true", StringComparison.OrdinalIgnoreCase); }

        public Dictionary<string, object> ObjectKeyDictToStringKeyDict(Dictionary<object, object> dict)
        {
            return dict.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
        }

        protected List<T> FromDictionary(Dictionary<string, object> dict)
        {
            List<T> list = new List<T>();
            foreach (KeyValuePair<string, object> kv in dict)
            {
                Dictionary<object, object> fields = kv.Value as Dictionary<object, object>;
                if (fields != null) list.Add(new T { Id = kv.Key, Fields = fields });
            }
            return list;
        }

        protected Dictionary<string, object> ToDictionary(List<T> list)
        {
            return list.ToDictionary(r => r.Id, r => (object)r.Fields);
        }

        protected List<T> Query()
        {
            return DeviceStore.Load(devicePod.FileSystem, File).Select(r =>
            {
                Dictionary<object, object> fields = new Dictionary<object, object>(r);
                fields.Remove("Id");
                return new T { Id = Convert.ToString(r["Id"]), Fields = fields };
            }).ToList();
        }

        protected void Insert(List<T> list)
        {
            List<Dictionary<object, object>> all = DeviceStore.Load(devicePod.FileSystem, File);
            long next = all.Select(r => { long id; return long.TryParse(Convert.ToString(r["Id"]), out id) ? id : 0; }).DefaultIfEmpty(0).Max() + 1;
            foreach (T item in list)
            {
                item.Id = (next++).ToString();
                all.Add(ToRecord(item));
                object title;
                Added(item.Fields.TryGetValue("Title", out title) ? Convert.ToString(title) : item.Id);
            }
            DeviceStore.Save(devicePod.FileSystem, File, all);
        }

        protected void Modify(List<T> list)
        {
            List<Dictionary<object, object>> all = DeviceStore.Load(devicePod.FileSystem, File);
            foreach (T item in list)
            {
                int i = all.FindIndex(r => Convert.ToString(r["Id"]) == item.Id);
                if (i >= 0) all[i] = ToRecord(item);
            }
            DeviceStore.Save(devicePod.FileSystem, File, all);
        }

        protected void Delete(List<T> list)
        {
            List<Dictionary<object, object>> all = DeviceStore.Load(devicePod.FileSystem, File);
            all.RemoveAll(r => list.Any(item => item.Id == Convert.ToString(r["Id"])));
            DeviceStore.Save(devicePod.FileSystem, File, all);
        }

        private static Dictionary<object, object> ToRecord(T item)
        {
            Dictionary<object, object> r = new Dictionary<object, object>(item.Fields);
            r["Id"] = item.Id;
            return r;
        }
    }

    public class Service_Calendar : InformationListService<CalendarEvent>, IServiceCalendar
    {
        public delegate void AddCalendarsHandler(string msg);
        public event AddCalendarsHandler AddCalendarsEvent;
        protected override string File { get { return "/Calendar/Calendar.plist"; } }
        protected override string ICloudKey { get { return "iCloudCalendars"; } }
        protected override void Added(string title) { if (AddCalendarsEvent != null) AddCalendarsEvent(title); }

        public bool CheckCalendarValid() { return ICloudOn(); }
        public object getCalendarObject() { return this; }
        public List<CalendarEvent> QueryCalendar() { return Query(); }
        public void InsertCalendars(List<CalendarEvent> events) { Insert(events); }
        public void ModifyCalendars(List<CalendarEvent> events, object options) { Modify(events); }
        public void DeleteCalendars(List<CalendarEvent> events) { Delete(events); }
        public List<CalendarEvent> ConvertDictionaryToEventCalenders(Dictionary<string, object> dict, bool withFields) { return FromDictionary(dict); }
        public Dictionary<string, object> ConvertCalendarEventToDictionary(List<CalendarEvent> events) { return ToDictionary(events); }
    }

    public class Service_Bookmark : InformationListService<Bookmark>, IServiceBookmark
    {
        public delegate void AddBookmarksHandler(string msg);
        public event AddBookmarksHandler AddBookmarksEvent;
        protected override string File { get { return "/Safari/Bookmarks.plist"; } }
        protected override string ICloudKey { get { return "iCloudBookmarks"; } }
        protected override void Added(string title) { if (AddBookmarksEvent != null) AddBookmarksEvent(title); }

        public bool CheckBookmarkValid() { return ICloudOn(); }
        public object getBookmarkObject() { return this; }
        public List<Bookmark> QueryBookmarks() { return Query(); }
        public void InsertBookmarks(List<Bookmark> bookmarks) { Insert(bookmarks); }
        public void ModifyBookmarks(List<Bookmark> bookmarks) { Modify(bookmarks); }
        public void DeleteBookmarks(List<Bookmark> bookmarks) { Delete(bookmarks); }
        public List<Bookmark> ConvertDictionaryToBookmarks(Dictionary<string, object> dict) { return FromDictionary(dict); }
        public Dictionary<string, object> ConvertBookmarksToDictionary(List<Bookmark> bookmarks) { return ToDictionary(bookmarks); }
    }
}
