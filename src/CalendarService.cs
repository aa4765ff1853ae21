/*
 * Answers calendar requests for a connected device. GetCalendar reads all events and returns them
 * under Trackslist, and AllMedia adds, edits and deletes events described in one message. Both
 * commands get a handler from InformationFactory and attach the current device to it. They then
 * use the Service_Calendar object it exposes to convert message dictionaries to CalendarEvent
 * lists and back. Replies carry Command, Udid and a state, and error paths always close the
 * connection.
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
	//日历
    public class CalendarService : ServiceBase
    {
		public CalendarService()
		{

		}
		/// <summary>
		/// One message is handled per call under an instance lock. A non-dictionary message is
		/// answered with "包为空" and closed, while a dictionary rejected by HasCommand gets no reply.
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
							if (command == "GetCalendar")
							{
								//获取日历数据
                                IServiceCalendar _datahandle = InformationFactory.CreateServiceCalendar();
								if (_datahandle != null)
								{

									// The ArtworkPath key must be present, or the lookup throws
									// and the outer catch answers with an error.
									string ArtworkPath = jsonMsg["ArtworkPath"].ToString();

									_datahandle.devicePod = device;
									Dictionary<object, object> valueObj = new Dictionary<object, object>();
									valueObj.Add("Command", "GetCalendar");
									valueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

									// Events are queried only when CheckCalendarValid returns
									// false. A true result yields state cloudOpen with no event
									// data.
									if (!_datahandle.CheckCalendarValid())
									{
										List<CalendarEvent> _listdata = _datahandle.QueryCalendar();
                                        Service_Calendar _calendarhandle = _datahandle.getCalendarObject() as Service_Calendar;
										// When the query returns null, the reply is still ok but
										// has no Trackslist key.
										if (_listdata != null)
										{
                                            GetTracksObj(valueObj, _listdata, _calendarhandle);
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
                                    SendErr("CreateServiceNote fail");
									Close();
								}
							}
							else if (command == "AllMedia")
							{
								//添加、修改或删除日历事件
								IServiceCalendar _datahandle = InformationFactory.CreateServiceCalendar();
								if (_datahandle != null)
								{
									_datahandle.devicePod = device;
									Dictionary<object, object> valueObj = new Dictionary<object, object>();
									valueObj.Add("Command", "AllMedia");
									valueObj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                    object _calendarhandleObj = _datahandle.getCalendarObject();
                                    Service_Calendar _calendarhandle = _calendarhandleObj as Service_Calendar;
									// Adding is attempted only when the handler itself is a
									// Service_Calendar. Edit and delete rely solely on the object
									// from getCalendarObject.
									if (jsonMsg.ContainsKey("AddTracks") && _datahandle is Service_Calendar)
									{
										//添加日历事件
										Service_Calendar.AddCalendarsHandler addProgress = delegate(string msg)
										{
											Dictionary<object, object> valueObj1 = new Dictionary<object, object>();
											valueObj1.Add("Command", "AllMedia");
											valueObj1.Add("state", "ProgressFileName");
											valueObj1.Add("fileName", msg);
											valueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
											SendData(valueObj1);
										};
										Dictionary<object, object> AddTracksDict = jsonMsg["AddTracks"] as Dictionary<object, object>;
										Dictionary<string, object> objDict = _calendarhandle.ObjectKeyDictToStringKeyDict(AddTracksDict);
										// All three sections convert with the same second
										// argument, true.
										List<CalendarEvent> events = _calendarhandle.ConvertDictionaryToEventCalenders(objDict,true);
										if (events.Count > 0)
										{
											// The progress handler is subscribed only for the
											// duration of InsertCalendars, tying each
											// ProgressFileName message to this request.
											_calendarhandle.AddCalendarsEvent += addProgress;
											_datahandle.InsertCalendars(events);
											_calendarhandle.AddCalendarsEvent -= addProgress;
											Dictionary<object, object> valueObj1 = new Dictionary<object, object>();
											valueObj1.Add("Command", "AllMedia");
											// The AddTracks reply is built from the submitted
											// events, not from a new read of the device.
											GetTracksObj(valueObj1, events, _calendarhandle);

											valueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
											valueObj1.Add("state", "AddTracks");
											SendData(valueObj1);
										}
									}
									// Each section is checked on its own, in the order add, edit,
									// delete, so a single message may trigger all three.
									if (jsonMsg.ContainsKey("EditTracks"))
									{
										//修改日历事件
										Dictionary<object, object> AddTracksDict = jsonMsg["EditTracks"] as Dictionary<object, object>;
										Dictionary<string, object> objDict = _calendarhandle.ObjectKeyDictToStringKeyDict(AddTracksDict);
										List<CalendarEvent> events = _calendarhandle.ConvertDictionaryToEventCalenders(objDict, true);
										if (events.Count > 0)
										{
											// ModifyCalendars receives null as its second
											// argument.
											_datahandle.ModifyCalendars(events, null);
											Dictionary<object, object> valueObj1 = new Dictionary<object, object>();
											valueObj1.Add("Command", "AllMedia");
											GetTracksObj(valueObj1, events, _calendarhandle);

											valueObj1.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
											valueObj1.Add("state", "EditTracks");
											SendData(valueObj1);
										}
									}
									// Deleted events produce no reply of their own; only the
									// closing ok reports completion.
									if (jsonMsg.ContainsKey("DeleteTracks"))
									{
										//删除日历事件
										Dictionary<object, object> AddTracksDict = jsonMsg["DeleteTracks"] as Dictionary<object, object>;
										Dictionary<string, object> objDict = _calendarhandle.ObjectKeyDictToStringKeyDict(AddTracksDict);
										List<CalendarEvent> events = _calendarhandle.ConvertDictionaryToEventCalenders(objDict, true);
										if (events.Count > 0)
										{
											_datahandle.DeleteCalendars(events);
										}
									}
									// ok is sent even when no section was present or no event was
									// converted.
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
					// Catches SystemException only, then logs it, sends it with SendErr and
					// closes.
					LogMessager.WriteDebug("ReadMessage" + sysex.Message);
					SendErr(sysex.Message);
					Close();
				}

			}

		}

        /// <summary>
        /// Trackslist is set to an empty dictionary before conversion, so a failure inside
        /// ConvertCalendarEventToDictionary, swallowed by the empty catch, still leaves an empty
        /// Trackslist in the reply.
        /// </summary>
        public void GetTracksObj(Dictionary<object, object> objValue1, List<CalendarEvent> sourceTracks, Service_Calendar serviceObj)
        {

            try
            {
                objValue1["Trackslist"] = new Dictionary<string, object>();
                Dictionary<string, object> trackList = serviceObj.ConvertCalendarEventToDictionary(sourceTracks);
                objValue1["Trackslist"] = trackList;
            }
            catch { }
        }

    }
}
