/*
 * Handles one notes request per ReadMessage call. GetNote lists the device's notes, and AllMedia
 * applies additions, edits and deletions sent by the caller. Incoming note records arrive as
 * dictionaries and are turned into Note objects by GetNotesFromDicts; outgoing notes are turned
 * back into dictionaries under Trackslist by GetTracksObj. Each request creates a fresh note
 * service from InformationFactory, hands it the device, and ends with a reply through SendData
 * followed by Close.
 */
using System;
using System.Collections.Generic;
using VelraLixClass;
using VelraLixClass.Parsers.Information.Interface;
using VelraLixClass.Parsers.Information.Service;
using VelraLixClass.Parsers.Information.Factory;
using VelraLixClass.Parsers.Information.Model;
using VelraLixTools.SysLog;
using System.Xml.XPath;

namespace MacIosService
{
    /// <summary>
    /// All request handling happens inside ReadMessage, under a lock on the instance.
    /// </summary>
    public class NoteService : ServiceBase
    {
        public NoteService()
            : base()
        {
        }

        /// <summary>
        /// lock(this) keeps concurrent calls on one instance from interleaving replies. A null or
        /// non-dictionary payload is answered with an error and Close. A dictionary for which
        /// HasCommand is false, or one with an unrecognised command, gets no reply.
        /// </summary>
        public override void ReadMessage()
        {
            lock (this)
                try
                {
                    var objValue = Receive() as Dictionary<object, object>;
                    if (objValue != null)
                    {
                        if (HasCommand(objValue))
                        {
                            var command = objValue["Command"].ToString();
                            if (command == "GetNote")
                            {
                                #region 获取备忘录
                                // A null service ends the request with an error reply.
                                IServiceNote serviceNote = InformationFactory.CreateServiceNote();
                                if (serviceNote != null)
                                {
                                    // ArtworkPath is read with the indexer, so a request without
                                    // it throws KeyNotFoundException, which goes to the outer
                                    // handler.
                                    string path = objValue["ArtworkPath"].ToString();
                                    serviceNote.devicePod = device;
                                    Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                                    objValue1.Add("Command", "GetNote");
                                    objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    // Notes are queried only when CheckNoteValid returns false. A
                                    // null list still gives state ok, with no Trackslist key.
                                    if (!serviceNote.CheckNoteValid())
                                    {
                                        List<Note> list = serviceNote.QueryNotes();
                                        if (list != null)
                                        {
                                            GetTracksObj(objValue1, list);
                                        }
                                        objValue1.Add("state", "ok");
                                    }
                                    else
                                    {
                                        //如果iCloud没关闭
                                        objValue1.Add("state", "cloudOpen");
                                    }
                                    if (SendData(objValue1))
                                        Close();
                                }
                                else
                                {
                                    SendErr("CreateServiceNote fail");
                                    Close();
                                }
                                #endregion
                            }
                            else if (command == "AllMedia")
                            {
                                IServiceNote serviceNote = InformationFactory.CreateServiceNote();
                                if (serviceNote != null)
                                {
                                    serviceNote.devicePod = device;
                                    Dictionary<object, object> objValue1 = new Dictionary<object, object>();
                                    objValue1.Add("Command", "AllMedia");
                                    objValue1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                                    #region add
                                    // Additions need both the AddTracks key and a Service_Note
                                    // implementation, because the progress event is declared on
                                    // Service_Note. Otherwise AddTracks is ignored.
                                    if (objValue.ContainsKey("AddTracks") && serviceNote is Service_Note)
                                    {
                                        object serviceNoteObj = serviceNote.getNoteObject();
                                        Service_Note noteService =
                                            serviceNoteObj as Service_Note;
                                        // Each progress callback forwards the message it receives
                                        // as fileName, with state ProgressFileName.
                                        Service_Note.AddNoteHandler addHandler =
                                            new Service_Note.AddNoteHandler((msg) =>
                                            {
                                                Dictionary<object, object> progressValue =
                                                   new Dictionary<object, object>();
                                                progressValue.Add("Command", "AllMedia");
                                                progressValue.Add("state", "ProgressFileName");
                                                progressValue.Add("fileName", msg);
                                                progressValue.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                                SendData(progressValue);

                                            });
                                        object[] dics = objValue["AddTracks"] as object[];
                                        List<Note> sourceTracks = new List<Note>();
                                        GetNotesFromDicts(dics, sourceTracks);
                                        if (sourceTracks.Count > 0)
                                        {
                                            // The handler is attached to the object returned by
                                            // getNoteObject only for the InsertNotes call and
                                            // detached right after.
                                            noteService.AddNoteEvent += addHandler;
                                            serviceNote.InsertNotes(sourceTracks);
                                            noteService.AddNoteEvent -= addHandler;

                                            // Echoes the inserted notes back with state AddTracks
                                            // after InsertNotes has run on them.
                                            Dictionary<object, object> objValue2 =
                                                new Dictionary<object, object>();
                                            objValue2.Add("Command", "AllMedia");
                                            GetTracksObj(objValue2, sourceTracks);
                                            objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                            objValue2.Add("state", "AddTracks");
                                            SendData(objValue2);
                                        }
                                    }
                                    #endregion

                                    #region edit
                                    // Edits run after additions and before deletions, and the
                                    // edited notes are echoed with state EditTracks.
                                    if (objValue.ContainsKey("EditTracks"))
                                    {
                                        object[] dics = objValue["EditTracks"] as object[];
                                        List<Note> sourceTracks = new List<Note>();
                                        GetNotesFromDicts(dics, sourceTracks);
                                        if (sourceTracks.Count > 0)
                                        {
                                            serviceNote.ModifyNotes(sourceTracks);

                                            Dictionary<object, object> objValue2 =
                                                new Dictionary<object, object>();
                                            objValue2.Add("Command", "AllMedia");
                                            GetTracksObj(objValue2, sourceTracks);
                                            objValue2.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                            objValue2.Add("state", "EditTracks");
                                            SendData(objValue2);
                                        }
                                    }
                                    #endregion

                                    #region delete
                                    // Deletions are applied without an echo message; only the
                                    // final ok follows.
                                    if (objValue.ContainsKey("DeleteTracks"))
                                    {
                                        object[] dics = objValue["DeleteTracks"] as object[];
                                        List<Note> sourceTracks = new List<Note>();
                                        GetNotesFromDicts(dics, sourceTracks);
                                        if (sourceTracks.Count > 0)
                                        {
                                            serviceNote.DeleteNotes(sourceTracks);
                                        }
                                    }
                                    #endregion

                                    // The final ok is sent after whichever of the three steps were
                                    // requested. A request with none of the keys gets only this
                                    // reply.
                                    objValue1.Add("state", "ok");
                                    if (SendData(objValue1))
                                        Close();
                                }
                                else
                                {
                                    SendErr("CreateServiceNote fail");
                                    Close();
                                }
                            }
                        }
                    }
                    else
                    {
                        SendErr("包为空");
                        Close();
                    }
                }
                catch (SystemException ex)
                {
                    LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    SendErr(ex.Message);
                    Close();
                }

        }

        /// <summary>
        /// Appends one Note per element to the caller's list without clearing it. Every element
        /// must be a Dictionary&lt;object, object&gt;, and absent keys leave the Note's defaults.
        /// Title maps to Subject, DateAdded to DateCreated and DateLastModified to DateModified.
        /// </summary>
        public void GetNotesFromDicts(object[] dicts, List<Note> notes)
        {
            foreach (object dict in dicts)
            {
                Note note = new Note();
                var objValue1 = dict as Dictionary<object, object>;
                if (objValue1.ContainsKey("Author"))
                    note.Author = objValue1["Author"].ToString();
                if (objValue1.ContainsKey("RecordEntityName"))
                    note.RecordEntityName = objValue1["RecordEntityName"].ToString();
                if (objValue1.ContainsKey("Content"))
                    note.Content = objValue1["Content"].ToString();
                if (objValue1.ContainsKey("ContentType"))
                    note.ContentType = objValue1["ContentType"].ToString();
                if (objValue1.ContainsKey("DateAdded"))
                {
                    // The value must already be a boxed DateTime; any other type throws
                    // InvalidCastException.
                    object dateValue = objValue1["DateAdded"];
                    note.DateCreated = (DateTime)dateValue;
                }
                if (objValue1.ContainsKey("DateLastModified"))
                {
                    object dateValue = objValue1["DateLastModified"];
                    note.DateModified = (DateTime)dateValue;
                }
                if (objValue1.ContainsKey("Title"))
                    note.Subject = objValue1["Title"].ToString();
                if (objValue1.ContainsKey("NoteKey"))
                    note.NoteKey = objValue1["NoteKey"].ToString();
                if (objValue1.ContainsKey("NID"))
                    note.NID = objValue1["NID"].ToString();
                if (objValue1.ContainsKey("CreatedDate"))
                {
                    // TryParse uses the current culture and leaves 0 on failure. So 'abc' becomes
                    // 0 rather than an error, and '12.5' becomes 12.5 under a culture with '.' as
                    // the decimal separator.
                    double created = 0;
                    double.TryParse(objValue1["CreatedDate"].ToString(),out created);
                    note.CreatedDate = created;
                }
                if (objValue1.ContainsKey("ModifiedDate"))
                {
                    double modified = 0;
                    double.TryParse(objValue1["ModifiedDate"].ToString(), out modified);
                    note.ModifiedDate = modified;
                }
                notes.Add(note);
            }

        }

        /// <summary>
        /// Replaces any existing Trackslist in the reply with a new list holding one dictionary per
        /// note, in list order. String fields are added only when non-empty and ContentType only
        /// when non-null, while the dates and NID are always present. Any exception is swallowed,
        /// leaving the notes converted so far in the list.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> objValue1, List<Note> sourceTracks)
        {
            try
            {
                objValue1["Trackslist"] = new List<object>();
                for (int i = 0; i < sourceTracks.Count; i++)
                {
                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    dic.Add("FileIsExist", true);
                    if (!string.IsNullOrEmpty(sourceTracks[i].Author))
                        dic.Add("Author", sourceTracks[i].Author);
                    // RecordEntityName is always this fixed value, whatever value the note was
                    // read with.
                    dic.Add("RecordEntityName", "com.apple.notes.Note");
                    if (!string.IsNullOrEmpty(sourceTracks[i].Content))
                        dic.Add("Content", sourceTracks[i].Content);
                    if (sourceTracks[i].ContentType != null)
                        dic.Add("ContentType", sourceTracks[i].ContentType);
                    dic.Add("DateCreated", sourceTracks[i].DateCreated);
                    dic.Add("DateModified", sourceTracks[i].DateModified);
                    if (!string.IsNullOrEmpty(sourceTracks[i].Subject))
                        dic.Add("Title", sourceTracks[i].Subject);
                    if (!string.IsNullOrEmpty(sourceTracks[i].NoteKey))
                        dic.Add("NoteKey", sourceTracks[i].NoteKey);
                    dic.Add("NID", sourceTracks[i].NID);
                    // The numeric dates are sent as strings through ToString in the current
                    // culture, mirroring the parsing in GetNotesFromDicts.
                    dic.Add("CreatedDate", sourceTracks[i].CreatedDate.ToString());
                    dic.Add("ModifiedDate", sourceTracks[i].ModifiedDate.ToString());
                    dic.Add("MediaTypeName", "Note");
                    (objValue1["Trackslist"] as List<object>).Add(dic);
                }
            }
            catch
            {
            }
        }
    }
}
