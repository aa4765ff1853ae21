/*
 * Answers bookmark requests for a connected device. GetBookmark reads all bookmarks and returns
 * them under Trackslist, and AllMedia applies any combination of AddTracks, EditTracks and
 * DeleteTracks from one message. Both commands get a handler from InformationFactory and attach
 * the current device to it. They then use the Service_Bookmark object it exposes to convert
 * between message dictionaries and Bookmark lists. Successful replies close the connection only if
 * the final send succeeds, while error replies always close it.
 */
using System;
using System.Collections.Generic;
using VelraLixClass.Parsers.Information.Interface;
using VelraLixClass.Parsers.Information.Service;
using VelraLixClass.Parsers.Information.Backup;
using VelraLixClass.Parsers.Information.Model;
using VelraLixClass.Parsers.Information.Factory;
using VelraLixTools.SysLog;

namespace MacIosService
{
	//浏览器书签
    public class BookmarkService : ServiceBase
    {
		public BookmarkService()
		{

		}
		/// <summary>
		/// Reads one message per call under a lock on the instance. A message that is not a
		/// dictionary gets the error "包为空" and the connection is closed. A dictionary that
		/// HasCommand rejects gets no reply at all.
		/// </summary>
		public override void ReadMessage()
		{
			lock (this)
			{

				try
				{
					object revInfo = Receive();
					Dictionary<object, object> jsonMsg = revInfo as Dictionary<object, object>;
					if (jsonMsg != null)
					{
						if (HasCommand(jsonMsg))
						{
							string command = jsonMsg["Command"].ToString();
							if (command == "GetBookmark")
							{
								//获取书签数据
                                IServiceBookmark _datahandle = InformationFactory.CreateServiceBookmark();
								if (_datahandle != null)
								{

									// ArtworkPath is required: a missing key throws
									// KeyNotFoundException, which the outer catch sends back as an
									// error.
									string ArtworkPath = jsonMsg["ArtworkPath"].ToString();

									_datahandle.devicePod = device;
									Dictionary<object, object> valueObj = new Dictionary<object, object>();
									valueObj.Add("Command", "GetBookmark");
									valueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

									// Bookmarks are read only when CheckBookmarkValid returns
									// false. When it returns true, the reply carries state
									// cloudOpen and no Trackslist.
									if (!_datahandle.CheckBookmarkValid())
									{
										List<Bookmark> _listdata = _datahandle.QueryBookmarks();
                                        Service_Bookmark _bookmarkhandle = _datahandle.getBookmarkObject() as Service_Bookmark;
										// A null query result still yields state ok, just without
										// a Trackslist key.
										if (_listdata != null)
										{
                                            GetTracksObj(valueObj, _listdata, _bookmarkhandle);
										}
										valueObj.Add("state", "ok");

									}
									else
									{
										valueObj.Add("state", "cloudOpen");
									}
									if (SendData(valueObj))
									{
										Close();
									}
								}
								else
								{
									SendErr("CreateServiceBookmark fail");
									Close();
								}
							}
							else if (command == "AllMedia")
							{
								//添加、修改或删除书签
								IServiceBookmark _datahandle = InformationFactory.CreateServiceBookmark();
								if (_datahandle != null)
								{
									_datahandle.devicePod = device;
									Dictionary<object, object> valueObj = new Dictionary<object, object>();
									valueObj.Add("Command", "AllMedia");
									valueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
									object _bookmarkhandleObj = _datahandle.getBookmarkObject();
                                    Service_Bookmark _bookmarkhandle = _bookmarkhandleObj as Service_Bookmark;
									// Adding requires the handler itself to be a Service_Bookmark.
									// Editing and deleting below depend only on the object
									// returned by getBookmarkObject.
									if (jsonMsg.ContainsKey("AddTracks") && _datahandle is Service_Bookmark)
									{
										//添加书签
                                        Service_Bookmark.AddBookmarksHandler addProgress = delegate(string msg)
										{
											Dictionary<object, object> valueObj1 = new Dictionary<object, object>();
											valueObj1.Add("Command", "AllMedia");
											valueObj1.Add("state", "ProgressFileName");
											valueObj1.Add("fileName", msg);
											valueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
											SendData(valueObj1);
										};
										Dictionary<object, object> AddTracksDict = jsonMsg["AddTracks"] as Dictionary<object, object>;
										Dictionary<string, object> objDict = _bookmarkhandle.ObjectKeyDictToStringKeyDict(AddTracksDict);
										List<Bookmark> bookmarks = _bookmarkhandle.ConvertDictionaryToBookmarks(objDict);
										if (bookmarks.Count > 0)
										{
                                            // The progress handler is attached only around
                                            // InsertBookmarks, so the ProgressFileName messages
                                            // sent during the insert belong to this request.
                                            _bookmarkhandle.AddBookmarksEvent += addProgress;
											_datahandle.InsertBookmarks(bookmarks);
                                            _bookmarkhandle.AddBookmarksEvent -= addProgress;
											Dictionary<object, object> valueObj1 = new Dictionary<object, object>();
											valueObj1.Add("Command", "AllMedia");
											// The reply echoes the submitted bookmarks converted
											// back to dictionary form, not a fresh read from the
											// device.
											GetTracksObj(valueObj1, bookmarks, _bookmarkhandle);

											valueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
											valueObj1.Add("state", "AddTracks");
											SendData(valueObj1);
										}
									}
									// Add, edit and delete are checked independently in this
									// order, so one message can carry all three and each present
									// section runs.
									if (jsonMsg.ContainsKey("EditTracks"))
									{
										//修改书签
										Dictionary<object, object> AddTracksDict = jsonMsg["EditTracks"] as Dictionary<object, object>;
										Dictionary<string, object> objDict = _bookmarkhandle.ObjectKeyDictToStringKeyDict(AddTracksDict);
										List<Bookmark> bookmarks = _bookmarkhandle.ConvertDictionaryToBookmarks(objDict);
										if (bookmarks.Count > 0)
										{
											_datahandle.ModifyBookmarks(bookmarks);
											Dictionary<object, object> valueObj1 = new Dictionary<object, object>();
											valueObj1.Add("Command", "AllMedia");
											GetTracksObj(valueObj1, bookmarks, _bookmarkhandle);

											valueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
											valueObj1.Add("state", "EditTracks");
											SendData(valueObj1);
										}
									}
									// Deletions send no per-item message; only the final ok
									// follows.
									if (jsonMsg.ContainsKey("DeleteTracks"))
									{
										//删除书签
										Dictionary<object, object> AddTracksDict = jsonMsg["DeleteTracks"] as Dictionary<object, object>;
										Dictionary<string, object> objDict = _bookmarkhandle.ObjectKeyDictToStringKeyDict(AddTracksDict);
										List<Bookmark> bookmarks = _bookmarkhandle.ConvertDictionaryToBookmarks(objDict);
										if (bookmarks.Count > 0)
										{
											_datahandle.DeleteBookmarks(bookmarks);
										}
									}
									// ok is sent after all sections, even when none was present or
									// none converted to any bookmark.
									valueObj.Add("state", "ok");
									if (SendData(valueObj))
									{
										Close();
									}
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
				catch (SystemException sysex)
				{
					// Only SystemException subclasses are caught: the error is logged, reported
					// with SendErr and the connection closed.
					LogMessager.WriteDebug("ReadMessage" + sysex.Message);
					SendErr(sysex.Message);
					Close();
				}

			}

		}

        /// <summary>
        /// Sets Trackslist to an empty dictionary first. If ConvertBookmarksToDictionary then
        /// throws, the exception is swallowed and the reply still holds an empty Trackslist instead
        /// of lacking the key.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> objValue1, List<Bookmark> sourceTracks, Service_Bookmark serviceObj)
        {

            try
            {
                objValue1["Trackslist"] = new Dictionary<string, object>();
                Dictionary<string, object> trackList = serviceObj.ConvertBookmarksToDictionary(sourceTracks);
                objValue1["Trackslist"] = trackList;
            }
            catch { }
        }

    }
}
