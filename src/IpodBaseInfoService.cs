/*
 * Answers a single device-information request from a client and then closes. ReadMessage reads one
 * dictionary and dispatches on its Command: GetBaseInfo, RefreshBaseInfo, GetDeviceDetailedDatas,
 * IsDevicepwd or GetBatterInfo. It builds a reply from the shared device object, sends it with
 * SendData and calls Close after each handled reply. IsDevicepwd runs an AirSync pass and blocks
 * on an event until one of its callbacks has answered. Any SystemException is logged, reported
 * through SendErr and also ends in Close.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VelraLixClass;
using VelraLixClass.Transfer.MediaTrans;
using IPhoneConnector;
using VelraLixClass.Transfer.MediaTrans.AbstractProgress;
using VelraLixTools.SysLog;
using System.Threading;

namespace MacIosService
{
    public class IpodBaseInfoService : ServiceBase
    {
        /// <summary>
        /// Holds the passcode handler so that the handler can unsubscribe itself from the AirSync
        /// event it was attached to.
        /// </summary>
        private InputPassCodeMessageHandler _pHandler;

        public IpodBaseInfoService()
        {
        }
        private void VerifyDevicePassCode(IPod ipod)
        {
            try
            {
            }
            catch (SystemException ex)
            {
                LogMessager.WriteDebug("VerifyDevicePassCode" + ex.Message);
            }
        }

        void airsync_InputPassCodeMessageEvent(IPod ipod)
        {
           
        }
        /// <summary>
        /// Handles exactly one message per call. A null read, a message that fails HasCommand, or
        /// an unknown command sends nothing and does not call Close.
        /// </summary>
        public override void ReadMessage()
        {
            // lock(this) stops two calls on the same instance from interleaving their receive and
            // reply.
            lock (this)
            {

                try
                {
                    // The result of Receive is cast with as, so a payload that is not a
                    // Dictionary<object, object> becomes null and is ignored.
                    Dictionary<object, object> receiveobj = Receive() as Dictionary<object, object>;
                    if (receiveobj != null && HasCommand(receiveobj))
                    {
                        string command = receiveobj["Command"].ToString();
                        if ("GetBaseInfo" == command)//获取设备当前连接的设备信息
                        {
                            // If DeviceInfo is null, this path sends nothing and does not call
                            // Close.
                            if (device.DeviceInfo != null)
                            {
                                Dictionary<object, object> sendobj = new Dictionary<object, object>();
                                sendobj.Add("Command", "GetBaseInfo");
                                // The Udid field is filled from SerialNumberForHashing.
                                sendobj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                // DeviceType, Family and the UTC offset are turned into strings.
                                // The other fields are sent as the property values themselves.
                                sendobj.Add("BarreyCharging", device.DeviceInfo.BarreyCharging);
                                sendobj.Add("CurrentCapacity", device.DeviceInfo.CurrentCapacity);
                                // sendobj is new here and holds only Command, Udid, BarreyCharging
                                // and CurrentCapacity, so each guarded key below is added exactly
                                // once.
                                if (!sendobj.ContainsKey("TimeZoneString"))
                                {
                                    sendobj.Add("TimeZoneString", device.DeviceInfo.TimeZoneString);
                                }
                                if (!sendobj.ContainsKey("TimeZoneOffsetFromUTC"))
                                {
                                    sendobj.Add("TimeZoneOffsetFromUTC", device.DeviceInfo.TimeZoneOffsetFromUTC.ToString());
                                }
                                if (!sendobj.ContainsKey("DeviceColor"))
                                {
                                    sendobj.Add("DeviceColor", device.DeviceInfo.DeviceColor);
                                }
                                if (!sendobj.ContainsKey("ProType"))
                                {
                                    sendobj.Add("ProType", device.DeviceInfo.ProType);
                                }
                                if (!sendobj.ContainsKey("DeviceName"))
                                {
                                    sendobj.Add("DeviceName", device.DeviceInfo.DeviceName);
                                }
                                if (!sendobj.ContainsKey("DeviceType"))
                                {
                                    sendobj.Add("DeviceType", device.DeviceInfo.DeviceType.ToString());
                                }
                                if (!sendobj.ContainsKey("Family"))
                                {
                                    sendobj.Add("Family", device.DeviceInfo.Family.ToString());
                                }
                                if (!sendobj.ContainsKey("IsWifiConnection"))
                                {
                                    sendobj.Add("IsWifiConnection", device.DeviceInfo.IsWifiConnection);
                                }
                                if (!sendobj.ContainsKey("TotalDataAvailable"))
                                {
                                    sendobj.Add("TotalDataAvailable", device.DeviceInfo.TotalDataAvailable);
                                }
                                if (!sendobj.ContainsKey("TotalDataCapacity"))
                                {
                                    sendobj.Add("TotalDataCapacity", device.DeviceInfo.TotalDataCapacity);
                                }
                                if (!sendobj.ContainsKey("TotalDiskCapacity"))
                                {
                                    sendobj.Add("TotalDiskCapacity", device.DeviceInfo.TotalDiskCapacity);
                                }
                                if (!sendobj.ContainsKey("TotalSystemAvailable"))
                                {
                                    sendobj.Add("TotalSystemAvailable", device.DeviceInfo.TotalSystemAvailable);
                                }
                                if (!sendobj.ContainsKey("TotalSystemCapacity"))
                                {
                                    sendobj.Add("TotalSystemCapacity", device.DeviceInfo.TotalSystemCapacity);
                                }
                                if (!sendobj.ContainsKey("TotalVolume"))
                                {
                                    sendobj.Add("TotalVolume", device.DeviceInfo.TotalVolume);
                                }
                                if (!sendobj.ContainsKey("UniqueChipID"))
                                {
                                    sendobj.Add("UniqueChipID", device.DeviceInfo.UniqueChipID);
                                }
                                if (!sendobj.ContainsKey("Version"))
                                {
                                    sendobj.Add("Version", device.DeviceInfo.Version);
                                }
                                if (!sendobj.ContainsKey("MobileApplicationUsage"))
                                {
                                    sendobj.Add("MobileApplicationUsage", device.DeviceInfo.MobileApplicationUsage);
                                }
                                if (!sendobj.ContainsKey("PhoneNumber"))
                                {
                                    sendobj.Add("PhoneNumber", device.DeviceInfo.PhoneNumber);
                                }
                                if (!sendobj.ContainsKey("iTunesBackupPasswordProtected"))
                                {
                                    sendobj.Add("iTunesBackupPasswordProtected", device.DeviceInfo.iTunesBackupPasswordProtected);
                                }
                                if (!sendobj.ContainsKey("isFindIphone"))
                                {
                                    sendobj.Add("isFindIphone", device.DeviceInfo.isFindIphone);
                                }
                                if (!sendobj.ContainsKey("IsJailbreaked"))
                                {
                                    // IsJailbreaked is read from the device object itself, not
                                    // from DeviceInfo.
                                    sendobj.Add("IsJailbreaked", device.IsJailbreaked);
                                }
                                // The result of SendData is not checked, and the service closes
                                // either way.
                                SendData(sendobj);
                                Close();
                            }
                        }
                        else if ("RefreshBaseInfo" == command)//刷新设备当前连接的设备信息
                        {
                            if (device.DeviceInfo != null)
                            {
                                // The device values are refreshed before they are read. Unlike
                                // GetBaseInfo, this reply leaves out TimeZoneString,
                                // TimeZoneOffsetFromUTC and ProType.
                                device.LightweightRefresh();
                                Dictionary<object, object> sendobj = new Dictionary<object, object>();
                                sendobj.Add("Command", "RefreshBaseInfo");
                                sendobj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                                sendobj.Add("BarreyCharging", device.DeviceInfo.BarreyCharging);
                                sendobj.Add("CurrentCapacity", device.DeviceInfo.CurrentCapacity);
                                if (!sendobj.ContainsKey("DeviceColor"))
                                {
                                    sendobj.Add("DeviceColor", device.DeviceInfo.DeviceColor);
                                }
                                if (!sendobj.ContainsKey("DeviceName"))
                                {
                                    sendobj.Add("DeviceName", device.DeviceInfo.DeviceName);
                                }
                                if (!sendobj.ContainsKey("DeviceType"))
                                {
                                    sendobj.Add("DeviceType", device.DeviceInfo.DeviceType.ToString());
                                }
                                if (!sendobj.ContainsKey("Family"))
                                {
                                    sendobj.Add("Family", device.DeviceInfo.Family.ToString());
                                }
                                if (!sendobj.ContainsKey("IsWifiConnection"))
                                {
                                    sendobj.Add("IsWifiConnection", device.DeviceInfo.IsWifiConnection);
                                }
                                if (!sendobj.ContainsKey("TotalDataAvailable"))
                                {
                                    sendobj.Add("TotalDataAvailable", device.DeviceInfo.TotalDataAvailable);
                                }
                                if (!sendobj.ContainsKey("TotalDataCapacity"))
                                {
                                    sendobj.Add("TotalDataCapacity", device.DeviceInfo.TotalDataCapacity);
                                }
                                if (!sendobj.ContainsKey("TotalDiskCapacity"))
                                {
                                    sendobj.Add("TotalDiskCapacity", device.DeviceInfo.TotalDiskCapacity);
                                }
                                if (!sendobj.ContainsKey("TotalSystemAvailable"))
                                {
                                    sendobj.Add("TotalSystemAvailable", device.DeviceInfo.TotalSystemAvailable);
                                }
                                if (!sendobj.ContainsKey("TotalSystemCapacity"))
                                {
                                    sendobj.Add("TotalSystemCapacity", device.DeviceInfo.TotalSystemCapacity);
                                }
                                if (!sendobj.ContainsKey("TotalVolume"))
                                {
                                    sendobj.Add("TotalVolume", device.DeviceInfo.TotalVolume);
                                }
                                if (!sendobj.ContainsKey("UniqueChipID"))
                                {
                                    sendobj.Add("UniqueChipID", device.DeviceInfo.UniqueChipID);
                                }
                                if (!sendobj.ContainsKey("Version"))
                                {
                                    sendobj.Add("Version", device.DeviceInfo.Version);
                                }
                                if (!sendobj.ContainsKey("MobileApplicationUsage"))
                                {
                                    sendobj.Add("MobileApplicationUsage", device.DeviceInfo.MobileApplicationUsage);
                                }
                                if (!sendobj.ContainsKey("PhoneNumber"))
                                {
                                    sendobj.Add("PhoneNumber", device.DeviceInfo.PhoneNumber);
                                }
                                if (!sendobj.ContainsKey("iTunesBackupPasswordProtected"))
                                {
                                    sendobj.Add("iTunesBackupPasswordProtected", device.DeviceInfo.iTunesBackupPasswordProtected);
                                }
                                if (!sendobj.ContainsKey("isFindIphone"))
                                {
                                    sendobj.Add("isFindIphone", device.DeviceInfo.isFindIphone);
                                }
                                if (!sendobj.ContainsKey("IsJailbreaked"))
                                {
                                    sendobj.Add("IsJailbreaked", device.IsJailbreaked);
                                }
                                SendData(sendobj);
                                Close();
                            }
                        }
                        else if ("GetDeviceDetailedDatas" == command)
                        {
                            // The detailed data comes straight from the device object, and each
                            // entry is copied with its value turned into a string.
                            Dictionary<string, object> details = device.iPhoneObject.GetDeviceDetailedDatas();

                            // This reply uses string keys, unlike the object-keyed replies of the
                            // other commands.
                            Dictionary<string, object> sendobj = new Dictionary<string, object>();
                           
                            sendobj.Add("Command", "GetDeviceDetailedDatas");
                            // DeviceInfo is not null-checked on this path, so a null DeviceInfo
                            // throws into the catch block.
                            sendobj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            sendobj.Add("SerialNumber", device.iPhoneObject.SerialNumber);
                            foreach (KeyValuePair<string, object> kv in details)
                            {
                                // A detail key equal to Command, Udid or SerialNumber makes Add
                                // throw on the duplicate, and a null value throws on ToString.
                                // Either way the catch block sends an error instead of this reply.
                                sendobj.Add(kv.Key.ToString(), kv.Value.ToString());
                            }
                            SendData(sendobj);
                            Close();
                        }
                        else if ("IsDevicepwd" == command)//锁屏操作
                        {
                            Dictionary<object, object> sendobj = new Dictionary<object, object>();
                            sendobj.Add("Command", "IsDevicepwd");
                            sendobj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            // Starts unsignalled. The request thread blocks on it until an AirSync
                            // callback has sent the reply.
                            ManualResetEvent _handle = new ManualResetEvent(false);
                            string _version = device.DeviceInfo.Version;
                            // Only iOS devices whose version string starts with "8." are checked
                            // through AirSync. For example, "8.4" takes this path, while "9.0", an
                            // empty version or a null version gets IsPwd false at once.
                            if (!string.IsNullOrEmpty(_version) && _version.StartsWith("8.") && device.DeviceInfo.IsIosDevice)
                            {
                                AirSync _airsync = new AirSync(device, SyncCtrType.Cancel, CommonEnum.Nodes.device, null);
                                // If AirSync calls YesPwd, the reply carries IsPwd "false" and the
                                // waiting thread is released.
                                _airsync.YesPwd = new Action(() =>
                                {
                                    sendobj.Add("IsPwd", "false");
                                    SendData(sendobj);
                                    _handle.Set();
                                });
                                // The passcode event answers "true" when it supplies an IPod and
                                // "false" when it supplies null. The handler detaches itself on
                                // its first call, so a later raise of the event does not reach it.
                                _pHandler = new InputPassCodeMessageHandler(ipod =>
                                {
                                    _airsync.InputPassCodeMessageEvent -= _pHandler;
                                    if (ipod != null)
                                    {
                                        sendobj.Add("IsPwd", "true");
                                    }
                                    else {
                                        sendobj.Add("IsPwd", "false");
                                    }
                                    SendData(sendobj);
                                    _handle.Set();
                                });
                                // Both callbacks are attached before startProgress, so one raised
                                // while the pass starts is still handled.
                                _airsync.InputPassCodeMessageEvent += _pHandler;
                                _airsync.startProgress();
                                // WaitOne has no timeout, so Close runs only after one of the
                                // callbacks has called Set.
                                _handle.WaitOne();
                                Close();
                            }
                            else {
                                // Devices that fail the version or iOS check get IsPwd "false"
                                // without any AirSync pass.
                                sendobj.Add("IsPwd", "false");
                                SendData(sendobj);
                                Close();
                            }
                        }
                        else if ("GetBatterInfo" == command)
                        {
                            // This reply also uses string keys. Udid and Serialnumber are filled
                            // in before the battery queries.
                            Dictionary<string, object> sendobj = new Dictionary<string, object>();
                            sendobj.Add("Command", "GetBatterInfo");
                            sendobj.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            sendobj.Add("Serialnumber", device.iPhoneObject.SerialNumber);
                            // The gestalt service is asked for both dictionaries and stopped
                            // before either one is parsed.
                            MobileGestaltService gestaltService = new MobileGestaltService(device.iPhoneObject);
                            Dictionary<string, object> gasGaugeInfo = gestaltService.getGasGaugeInfo();
                            Dictionary<string, object> batterDt = gestaltService.getBatterInfo();
                            gestaltService.StopGestaltService();
                            // The gas-gauge values sit under Diagnostics, then GasGauge. If either
                            // level is missing, those fields are left out. A missing CycleCount,
                            // DesignCapacity or FullChargeCapacity key, or a level that is not a
                            // string-keyed dictionary, throws and leads to an error reply.
                            if (gasGaugeInfo != null && gasGaugeInfo.ContainsKey("Diagnostics")) {
                                Dictionary<string, object> diagnosticsDt = gasGaugeInfo["Diagnostics"] as Dictionary<string, object>;
                                if (diagnosticsDt.ContainsKey("GasGauge")) {
                                    Dictionary<string, object> gasGaugeDt = diagnosticsDt["GasGauge"] as Dictionary<string, object>;
                                    sendobj.Add("CycleCount", gasGaugeDt["CycleCount"].ToString());
                                    sendobj.Add("DesignCapacity", gasGaugeDt["DesignCapacity"].ToString());
                                    sendobj.Add("FullChargeCapacity", gasGaugeDt["FullChargeCapacity"].ToString());
                                }
                            }
                            // The charge state sits under Diagnostics, then MobileGestalt, and
                            // follows the same rules. Each value is sent in its ToString form, so
                            // a boolean becomes "True" or "False".
                            if (batterDt != null && batterDt.ContainsKey("Diagnostics")) {
                                Dictionary<string, object> diagnosticsDt = batterDt["Diagnostics"] as Dictionary<string, object>;
                                if (diagnosticsDt.ContainsKey("MobileGestalt")) {
                                    Dictionary<string, object> gestalDt = diagnosticsDt["MobileGestalt"] as Dictionary<string, object>;
                                    sendobj.Add("BatteryCurrentCapacity", gestalDt["BatteryCurrentCapacity"].ToString());
                                    sendobj.Add("BatteryIsCharging", gestalDt["BatteryIsCharging"].ToString());
                                    sendobj.Add("BatteryIsFullyCharged", gestalDt["BatteryIsFullyCharged"].ToString());
                                    sendobj.Add("ExternalPowerSourceConnected", gestalDt["ExternalPowerSourceConnected"].ToString());
                                    sendobj.Add("RequiredBatteryLevelForSoftwareUpdate", gestalDt["RequiredBatteryLevelForSoftwareUpdate"].ToString());
                                }
                            }       
                            // Whatever battery fields were found are sent, even if neither section
                            // was present.
                            SendData(sendobj);
                            Close();
                        }
                    }
                    
                }
                catch (SystemException ex)
                {
                    // Only errors derived from SystemException reach this block. Each one is
                    // logged and reported to the client, and then the service is closed.
                    LogMessager.WriteDebug("ReadMessage" + ex.Message);
                    SendErr(ex.Message);
                    Close();
                }
            }
        }
    }
}
