/*
 * Tracks iOS devices reported by the device-connection layer and relays their state to one desktop
 * client over this service's loopback socket. Connect, load-finished, failed-to-connect and
 * disconnect events each try to send IpodAdd, devicepwd or IpodDelete at once, and per-device
 * dictionaries record what still has to be sent. When a client is accepted, ReadMessage replays the
 * pending deletions, pass notices and start notices. For each loaded device it then opens a
 * CreateService on a random loopback port and reports that port. A sixty-second ShakeHands timer
 * watches the client and raises NotClient after five failed sends.
 */
using System;
using System.Collections.Generic;
using VelraLixTools.SysLog;
using System.Net.Sockets;
using VelraLixClass;
using VelraLixClass.CPod;
using VelraLixTools;
using VelraLixTools.Tool;
using System.IO;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace MacIosService
{
    public class ListenIphoneService : ServiceBase
    {
        /// <summary>
        /// Heartbeat timer, created once by StartShakeHands and stopped after too many failures.
        /// </summary>
        private System.Timers.Timer _timer;
        private CIPodConnect _conn = CIPodConnect.GetInstance();
        /// <summary>
        /// Udids of devices that need a passcode, mapped to whether the client has been told.
        /// </summary>
        private Dictionary<string,Boolean> passList=new Dictionary<string,bool>();
        /// <summary>
        /// The CreateService for each udid, closed and removed when that device disconnects.
        /// </summary>
        private Dictionary<string, ServiceBase> ServiceList = new Dictionary<string, ServiceBase>();
        /// <summary>
        /// Loaded devices by udid; an IPod whose IsSend is false still needs its service port
        /// announced.
        /// </summary>
        private Dictionary<string, IPod> Ipodlist = new Dictionary<string, IPod>();

        /// <summary>
        /// Connected devices by udid with their identity details, where IsSend marks whether the
        /// start notice went out. Disconnect handling maps serial numbers back to udids through
        /// this list.
        /// </summary>
        private Dictionary<string, DeviceBaseInfo> DeviceBaseList = new Dictionary<string, DeviceBaseInfo>();

        //离线设备列表
        private Dictionary<string, Boolean> DeleteDeviceList = new Dictionary<string, bool>();
        /// <summary>
        /// Installs the NewListen hook, which runs before a new socket replaces _client. It pings
        /// the current client with ShakeHands and marks the service offline if the socket fails, so
        /// a dead client is noticed when the next one connects.
        /// </summary>
        public ListenIphoneService()
        {
            this.NewListen = new Action(delegate
            {
                try
                {
                    if (_client != null)
                    {
                        Dictionary<object, object> dic = new Dictionary<object, object>();
                        dic.Add("Command", "ShakeHands");
                        if(SendDataRead(dic)=="sendnot")
                        {
                            IsOffline = true;
                        }
                    }
                }
                catch (SystemException ex)
                {
                    LogMessager.WriteDebug("NewListen" +ex.Message );
                }

            });

           
               
        }
        /// <summary>
        /// 开启USBIOS服务
        /// </summary>
        public void StartIos()
        {

            RegisterInfo.SoftwareInfo.ProgramAppName = GetRunProgramName();
            _conn.VerifyCigSupport();

            // Handlers are attached before StartListen and ConnectedAllIPod so that events raised
            // once monitoring begins reach them.
            this._conn.OnIPodConnected += new CIPodConnect.DeviceConnectedHandler(OnMonitorConnected);
            _conn.OnIPodDisconnected += new CIPodConnect.DeviceDisconnectedHandlder(OnMonitorCloseConnected);
            
            _conn.OnIPodCreatedFinished += new CIPodConnect.IPodCreatedFinishedEventHander(OnIpodFinished);
            IPhoneConnector.IPhoneConnectionListener.FailToConnect += new IPhoneConnector.IPhoneConnectionListener.FailToConnectHandler(OnFailToConnect);

            IPhoneConnector.IPhoneConnectionListener.OpenServiceFaildEvent += new IPhoneConnector.IPhoneConnectionListener.OpenServiceFaildHandler(OnOpenServiceFailed);
           
            _conn.ListenForDeviceChanges(IntPtr.Zero);


            _conn.StartListen();
            
            _conn.ConnectedAllIPod(new IPodLoadAction());
        }

        /// <summary>
        /// 连接失败
        /// </summary>
        /// <param name="errMsg"></param>

        public void OnFailToConnect(string udid, string errMsg)
        {
            try
            {
                // An empty udid is ignored. Otherwise the udid is recorded as not yet told, so
                // ReadMessage sends an IpodAdd pass for it to a later client if the devicepwd
                // notice below cannot be sent now.
                if (udid != string.Empty)
                {
                  Dictionary<object, object> dic = new Dictionary<object, object>();
                    lock (passList)
                    if (!passList.ContainsKey(udid))
                    {
                    passList.Add(udid, false);
                    }
                    dic.Add("Command", "devicepwd");
                    if (errMsg != null) 
                    {
                            dic.Add("Error", errMsg);
                    }
                    // This message uses the lower-case key udid, unlike the Udid key in the other
                    // messages.
                    dic.Add("udid", udid);
                    if (_client != null)
                    {
                        if (SendData(dic))
                        {
                            lock (passList) passList[udid] = true;
                        }
                    }
                }
            }
            catch (SystemException e)
            {

                LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message));
                 
            }
        }
        public void OnOpenServiceFailed()
        {

        }
        //某个客户端连接完成
        public void StartClientMessage()
        {

        }

        //开始发送握手信号
        protected void StartShakeHands()
        {
            // The timer and its handler are created only once; later calls just restart the timer
            // if it is stopped.
            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
                // One ping every 60000 ms.
                _timer.Interval = 60000;
                _timer.Elapsed += new ElapsedEventHandler(delegate(object s, ElapsedEventArgs e)
                {
                    try
                    {

                        Dictionary<object, object> dic = new Dictionary<object, object>();
                        dic.Add("Command", "ShakeHands");
                        Boolean sent = SendData(dic);


                        // Once IsOffline is set, SendData refuses without writing, so every later
                        // tick also fails and adds to OfflineCount; successful ticks do not lower the
                        // count.
                        if (!sent)
                        { OfflineCount++;
                        IsOffline = true;

                        }
                        // At five failures, NotClient is raised and the timer stops; the next
                        // ReadMessage call restarts it through StartShakeHands.
                        if (OfflineCount >= 5)
                        {
                            //发送握手超时
                            if (NotClient != null)
                            {
                                NotClient();
                            }
                            this._timer.Stop();
                        }
                    }
                    catch (SystemException ex)
                    { 
                         LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message));
                        
                    }
                });
            }
            if (!_timer.Enabled) { _timer.Start(); }
        }

        //消息发送
        public override void ReadMessage()
        {
            // Runs for each accepted client and starts the heartbeat. If the client is not
            // offline, it then sends, in this order, the pending IpodDelete notices, the IpodAdd
            // pass notices, the IpodAdd start notices and finally an IpodAdd ok notice with a
            // newly opened service port for each loaded device. Any system exception is logged and
            // reported to the client with SendErr.
            try
            {
                LogMessager.WriteDebug("ReadMessage() ========> start");
                StartShakeHands();

                if (!this.IsOffline)
                {
                    lock (DeleteDeviceList)
                    {
                        //发送离线的设备列表
                        if (this.DeleteDeviceList.Count > 0)
                        {
                            // Iterates over a copy because the loop writes back into
                            // DeleteDeviceList, which would break enumeration of the original.
                            foreach (KeyValuePair<string, Boolean> item in DeleteDeviceList.ToList())
                            {
                                if (!item.Value)
                                {
                                    Dictionary<object, object> dic = new Dictionary<object, object>();
                                    dic.Add("Command", "IpodDelete");
                                    dic.Add("Udid", item.Key);
                                    if (_client != null)
                                    {
                                        LogMessager.WriteDebug("ReadMessage() ========> IpodDelete");
                                        if (SendData(dic))
                                        {
                                            this.DeleteDeviceList[item.Key] = true;
                                        }

                                    }
                                }
                            }
                        }

                        // Entries whose notice was written are dropped; the others wait for the next client.
                        foreach (string key in DeleteDeviceList.Where(d => d.Value).Select(d => d.Key).ToList()) DeleteDeviceList.Remove(key);

                        //发送过滤已经发送过的设备
                        List<string> removelist = null;
                        if (this.passList.Count > 0)
                        {
                            // Successful keys are collected and flagged after the loop, because
                            // assigning into passList while enumerating it throws
                            // InvalidOperationException.
                            lock (passList)
                            foreach (KeyValuePair<string, Boolean> item in passList)
                            {
                                if (!item.Value)
                                {

                                    //发送过滤
                                    Dictionary<object, object> dic = new Dictionary<object, object>();
                                    dic.Add("State", "pass"); dic.Add("Command", "IpodAdd"); dic.Add("Udid", item.Key);
                                    if (_client != null)
                                    {
                                        LogMessager.WriteDebug("ReadMessage() ========> IpodAdd  pass");
                                        if (SendData(dic))
                                        {
                                            if (removelist == null)
                                            {
                                                removelist = new List<string>();
                                            }
                                            removelist.Add(item.Key);
                                        }
                                    }

                                }
                            }

                        }

                        if (removelist != null && removelist.Count > 0)
                        {
                            lock (passList)
                            for (int i = 0; i < removelist.Count; i++)
                            {
                                this.passList[removelist[i]] = true;
                            }
                        }



                        //发送开始连接状态
                        if (this.DeviceBaseList.Count > 0)
                        {
                            lock (DeviceBaseList)
                            foreach (KeyValuePair<string, DeviceBaseInfo> item in DeviceBaseList)
                            {
                                DeviceBaseInfo info = item.Value;
                                // Devices whose start notice could not be sent at connect time get
                                // it here.
                                if (!info.IsSend)
                                {

                                    Dictionary<object, object> dic = new Dictionary<object, object>();
                                    dic.Add("State", "start"); dic.Add("Command", "IpodAdd");
                                    dic.Add("Udid", info.Udid.ToString());
                                    dic.Add("Devicename", info.Devicename.ToString());
                                    dic.Add("Devicetype", info.Devicetype.ToString());
                                    dic.Add("Serialnumber", info.Serialnumber.ToString());
                                    dic.Add("Connecttype", info.Connecttype.ToString());
                                    if (_client != null)
                                    {
                                        LogMessager.WriteDebug("ReadMessage() ========> IpodAdd  start");
                                        if (SendData(dic))
                                        {
                                            info.IsSend = true;
                                        }
                                    }
                                }
                            }
                        }

                        int p = 0;


                        //发送真正连接状态
                        if (this.Ipodlist.Count > 0)
                        {
                            lock (Ipodlist)
                            foreach (KeyValuePair<string, IPod> item in Ipodlist)
                            {
                                if (!item.Value.IsSend)
                                {

                                    // Each unsent device gets its own listener. A port from 200 to
                                    // 59999 is drawn until CreateService binds it, then the
                                    // service is given its device, made host and starts accepting
                                    // before the port is announced.
                                    CreateService service = new CreateService();
                                    if (service != null)
                                    {
                                    long tick = DateTime.Now.Ticks;
                                    // The seed ORs the low 32 bits of the tick count with the high
                                    // 32 bits, each cast to int.
                                    Random ran = new Random(((int)(tick & 0xffffffffL) | (int)(tick >> 32)));
                                    do
                                    {
                                        p = ran.Next(200, 60000);

                                    } while (!service.CreateService(p));
                                }
                                service.Name = "CreateService";
                                service.device = item.Value;
                               
                                // A service already registered for this udid was never announced; it is
                                // closed and the new service takes its place.
                                if (!ServiceList.ContainsKey(item.Key))
                                {
                                    ServiceList.Add(item.Key, service);
                                }
                                else
                                {
                                    ServiceList[item.Key].Close();
                                    ServiceList[item.Key] = service;
                                }

                                service.IsHost = true;
                                //开启监听接口
                                service.Listen(true, true);
                                //发送创建成功
                                Dictionary<object, object> dic = new Dictionary<object, object>();
                                // The port is sent as decimal text under CreateService, for
                                // example 41873. IsSend is set only if this notice was written, so
                                // after a failure the whole step repeats, with a new port, for the
                                // next client.
                                dic.Add("State", "ok"); dic.Add("Command", "IpodAdd"); dic.Add("CreateService", p.ToString());
                                dic.Add("Udid", item.Key);
                                LogMessager.WriteDebug("ReadMessage() ========> IpodAdd  CreateService Udid:"+item.Key);
                                if (SendData(dic))
                                {
                                    item.Value.IsSend = true;
                                }
                                 }
                            }
                        }


                    }
                }
                LogMessager.WriteDebug("ReadMessage() ========> end");
            }
            catch (SystemException ex)
            {
                LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message));
                SendErr(ex.Message);
            }
        }

        //设备完成连接的触发事件
        private void OnMonitorConnected(object sender, EventArgs e)
        {
            LogMessager.WriteDebug("OnMonitorConnected :设备介入完成");
            try
            {
                // sender carries the DeviceBaseInfo. The device is stored before sending, so a
                // start notice that cannot go out now is repeated by ReadMessage. A second connect
                // with the same udid makes Add throw, which is logged and reported through
                // SendErr.
                lock (DeviceBaseList)
                {
                    DeviceBaseInfo info = (DeviceBaseInfo)sender;
                    if (info != null)
                    {
                        this.DeviceBaseList.Add(info.Udid, info);
                        Dictionary<object, object> dic = new Dictionary<object, object>();
                        dic.Add("Command", "IpodAdd"); dic.Add("State", "start");
                        dic.Add("Udid", info.Udid);
                        dic.Add("Devicename", info.Devicename.ToString());
                        dic.Add("Devicetype", info.Devicetype.ToString());
                        dic.Add("Serialnumber", info.Serialnumber.ToString());
                        dic.Add("Connecttype", info.Connecttype.ToString());
                        if (_client != null)
                        {
                            if (SendData(dic))
                            {
                                info.IsSend = true;
                            }
                        }


                    }
                }
            }
            catch (SystemException ex)
            {
               
                    LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message));
                SendErr(ex.Message);
            }
        }

        /// <summary>
        /// Linear search of DeviceBaseList for the serial number belonging to a udid; returns an
        /// empty string when none matches.
        /// </summary>
        private string GetSerialnumber(string udid)
        {

            lock (DeviceBaseList)
            foreach (KeyValuePair<string, DeviceBaseInfo> item in DeviceBaseList)
            {
                DeviceBaseInfo info = item.Value;
                if (info.Udid == udid)
                {
                    return info.Serialnumber;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reverse lookup of the udid for a serial number, or an empty string when no connected
        /// device has it.
        /// </summary>
        private string GetUdid(string serialNumber)
        {
            lock (DeviceBaseList)
            foreach (KeyValuePair<string, DeviceBaseInfo> item in DeviceBaseList)
            {
                DeviceBaseInfo info = item.Value;
                if (info.Serialnumber == serialNumber)
                {
                    return info.Udid;
                }
            }
            return string.Empty;
        }



        /// <summary>
        /// Handles a disconnect whose sender is the device's serial number. Every step after the
        /// lookup is keyed by udid, and an IpodDelete that cannot be sent is queued for ReadMessage.
        /// The loaded IPod is then ejected and destroyed, the device is removed from every list,
        /// and its CreateService is closed.
        /// </summary>
        private void OnMonitorCloseConnected(object sender, EventArgs e)
        {
            try
            {

                string sn = sender as string;
                LogMessager.WriteDebug("OnMonitorCloseConnected 移除设备: " + sn);
                IPod value = CIPodManager.getInstence().GetCIPodByKey(sn);


                // Must run before the DeviceBaseList removal below, after which this lookup would
                // return an empty string.
                string udid = GetUdid(sn);
                Dictionary<object, object> dic = new Dictionary<object, object>();
                dic.Add("Command", "IpodDelete");
                dic.Add("Udid", udid);

                if (!SendData(dic))
                {
                    // A udid already queued stays queued once.
                    lock (DeleteDeviceList) DeleteDeviceList[udid] = false;
                }

                if (value != null)
                {

                    try
                    {

                        // Eject failures are logged and do not stop the list cleanup below.
                        value.Eject();
                        CIPodManager.getInstence().DestoryCIPodByKey(sn);

                    }
                    catch (Exception ex)
                    {
                        LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Err);

                    }
                }
                lock (Ipodlist)
                {
                    if (Ipodlist.ContainsKey(udid))
                    {
                        this.Ipodlist.Remove(udid);
                    }

                }

                lock (DeviceBaseList)
                {
                    if (DeviceBaseList.ContainsKey(udid))
                    {
                        this.DeviceBaseList.Remove(udid);
                    }

                }
                lock (passList)
                {
                    if(passList.ContainsKey(udid))
                    {
                    this.passList.Remove(udid);
                }
                    }

                lock (ServiceList)
                {
                    if (ServiceList.ContainsKey(udid))
                    {
                        this.ServiceList[udid].Close();
                        this.ServiceList.Remove(udid);
                    }

                }
            }
            catch (SystemException ex)
            {

                LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message));
                SendErr(ex.Message);

            }


        }

        /// <summary>
        /// Builds the MobileSync backup path under the roaming application-data folder, for example
        /// &lt;AppData&gt;\Apple Computer\MobileSync\Backup. If the folder lookup throws or comes
        /// back empty, it falls back to the AppData value read through Register from the Shell
        /// Folders key with RegDomain.LOCAL_MACHINE. Returns null when both give nothing.
        /// </summary>
        public static String GetBackupFolderPath()
        {
            string applicationDataFolderPath = String.Empty;
            try
            {
                applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("SHGetSpecialFolderPath Error," + ex.Message);
                applicationDataFolderPath = String.Empty;
            }

            if (string.IsNullOrEmpty(applicationDataFolderPath))
            {
                try
                {
                    Register reg = new Register(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders\", RegDomain.LOCAL_MACHINE);
                    if (reg.IsSubKeyExist())
                    {
                        object oValue = reg.ReadRegeditKey("AppData");
                        applicationDataFolderPath = oValue.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogMessager.WriteInfo("Register FolderPath Error," + ex.Message);
                    applicationDataFolderPath = String.Empty;
                }
            }

            if (!string.IsNullOrEmpty(applicationDataFolderPath))
            {
                String applicationSupportFolderPath = Path.Combine(applicationDataFolderPath, "Apple Computer");
                applicationSupportFolderPath = Path.Combine(applicationSupportFolderPath, "MobileSync");
                return Path.Combine(applicationSupportFolderPath, "Backup");
            }

            return null;
        }



        /// <summary>
        /// Handles a device that has finished loading, identified by serial number, and stores its
        /// IPod by udid. When a client is connected and online, the service port is opened and
        /// announced right away. Otherwise IsSend stays false and ReadMessage does this for the next
        /// client. A repeated udid makes Add throw, which is logged and reported with SendErr.
        /// </summary>
        private void OnIpodFinished(string serialnumber)
        {
            LogMessager.WriteDebug("OnIpodFinished 设备加载完成： " + serialnumber);
            try
            {
                if (serialnumber != string.Empty)
                {
                    lock (Ipodlist)
                    {
                        IPod item = CIPodManager.getInstence().GetCIPodByKey(serialnumber);
                        string udid = ((IPhoneConnector.IPhone)item.FileSystem.GetProvider()).DeviceId;
                        Ipodlist.Add(udid, item);
                        if (Ipodlist.ContainsKey(udid)&&_client!=null&&!IsOffline)
                        {
                            lock (this)
                            {
                                int p = 0;
                                CreateService service = new CreateService();
                                if (service != null)
                                {
                                    long tick = DateTime.Now.Ticks;
                                    Random ran = new Random(((int)(tick & 0xffffffffL) | (int)(tick >> 32)));
                                    do
                                    {
                                        p = ran.Next(200, 60000);

                                    } while (!service.CreateService(p));
                                }
                                service.Name = "CreateService";
                                service.device = item;
                                // Indexer assignment replaces any service already stored for this
                                // udid.
                                ServiceList[udid] = service;
                                service.IsHost = true;
                                //开启监听接口
                                service.Listen(true, true);
                                //发送创建成功
                                Dictionary<object, object> dic = new Dictionary<object, object>();
                                dic.Add("State", "ok"); dic.Add("Command", "IpodAdd"); dic.Add("CreateService", p.ToString());
                                dic.Add("Udid", udid);
                                if (SendData(dic))
                                {
                                    item.IsSend = true;
                                }
                                LogMessager.WriteDebug("发送设备： " + udid);
                            }
                        }
                    }
                }
            }
            catch (SystemException ex)
            {
                LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message));
                SendErr(ex.Message);
            }
        }


        /// <summary>
        /// Returns the running program name without its extension. It first tries the main module
        /// name, lower-cased with .exe removed, so Helper.EXE becomes helper. If that throws or is
        /// empty, it uses the app domain's friendly name up to its first dot, so Helper.exe gives
        /// Helper, and otherwise the executing assembly's module name with dots and exe removed.
        /// Returns an empty string when the fallback throws.
        /// </summary>
        public static String GetRunProgramName()
        {
            String programName = String.Empty;
            try
            {
                Process thisProc = Process.GetCurrentProcess();
                if (thisProc != null)
                {
                    String programModuleName = thisProc.MainModule.ModuleName;
                    if (!string.IsNullOrEmpty(programModuleName))
                    {
                        programName = programModuleName.ToLower().Replace(".exe", string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("GetCurrentProcess ModuleName Exception:" + ex.Message);
                programName = String.Empty;
            }

            if (string.IsNullOrEmpty(programName))
            {
                try
                {
                    if (AppDomain.CurrentDomain != null && !string.IsNullOrEmpty(AppDomain.CurrentDomain.FriendlyName))
                    {
                        String[] tmpProgramName = AppDomain.CurrentDomain.FriendlyName.Split('.');
                        if (tmpProgramName != null && tmpProgramName.Length > 0)
                            programName = tmpProgramName[0];
                        else
                        {
                            programName = Assembly.GetExecutingAssembly().ManifestModule.Name;
                            if (!string.IsNullOrEmpty(programName))
                            {
                                programName = programName.Replace(".", string.Empty).Replace("exe", string.Empty).Replace("EXE", string.Empty);
                            }
                        }
                    }
                    else
                    {
                        programName = Assembly.GetExecutingAssembly().ManifestModule.Name;
                        if (!string.IsNullOrEmpty(programName))
                        {
                            programName = programName.Replace(".", string.Empty).Replace("exe", string.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessager.WriteInfo("GetExecutingAssembly ManifestModule Name Exception:" + ex.Message);
                    programName = String.Empty;
                }
            }

            return programName;
        }
       
    }
}
