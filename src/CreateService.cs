/*
 * Runs a control channel that creates other services by name, each on a random port, and tells the
 * client which port each one got. ReadMessage first starts a one-minute heartbeat timer. It then
 * reads dictionaries in a loop while IsOffline is false. A CreateService request with a matching
 * Udid and a ServiceName becomes a ServiceBase instance made by reflection, which is bound to a
 * port, set listening and announced in a reply. The timer callback and the read loop share
 * OfflineCount and IsOffline. Close stops the timer and closes the child services kept in
 * ServiceList.
 */
using MediaHelper.BackUp;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Reflection;
using ProtoBuf;
using VelraLixClass;
using System.Timers;
using IPhoneConnector;
using VelraLixClass.Transfer.MediaTrans;
using MediaHelper.Apps;
using VelraLixTools.SysLog;


namespace MacIosService
{
    public class CreateService : ServiceBase
    {
        /// <summary>
        /// Child services whose announcement was sent. Each one removes itself through its ReadDone
        /// callback, and Close closes the entries still listed.
        /// </summary>
        List<ServiceBase> ServiceList = new List<ServiceBase>();
        /// <summary>
        /// Heartbeat timer. StartShakeHands creates it on first use, and Close disposes it and sets
        /// it back to null.
        /// </summary>
        private System.Timers.Timer _timer;
        public CreateService()
        {
        }

        /// <summary>
        /// 与客户端握手
        /// </summary>
        protected void StartShakeHands()
        {
            // The timer and its Elapsed handler are built only once, so repeated calls do not
            // stack handlers. Later calls only restart a stopped timer.
            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
                // 60000 ms gives one ShakeHands message per minute. System.Timers.Timer repeats by
                // default, so the handler runs every minute until the timer is stopped.
                _timer.Interval = 60000;
                _timer.Elapsed += new ElapsedEventHandler((a, c) =>
                {
                    try
                    {
                        Dictionary<object, object> sendobj = new Dictionary<object, object>();
                        sendobj.Add("Command", "ShakeHands");
                        bool sent = SendData(sendobj);
                        // A false result from SendData sets IsOffline at once, which ends the
                        // ReadMessage loop at its next check. It also adds one to the miss count.
                        if (!sent) {
                            OfflineCount++;
                            IsOffline = true;
                        }
                        // Once five sends have failed, for example over five failed minutes,
                        // NotClient is raised if it has a handler and the timer stops. It stays
                        // stopped unless StartShakeHands is called again.
                        if (OfflineCount >= 5)
                        {
                            if (NotClient != null) {
                                NotClient();
                            }
                            _timer.Stop();
                        }
                    }
                    catch (SystemException ex)
                    {
                        // Exceptions are only logged here, and the timer keeps its current state.
                        LogMessager.WriteDebug("StartShakeHands" + ex.Message);
                    }
                });
            }

            if (!_timer.Enabled)
            {
                _timer.Start();
            }
        }
        /// <summary>
        /// 处理客户端消息
        /// </summary>
        public override void ReadMessage()
        {
            //与客户端握手
            StartShakeHands();

            // IsOffline is checked only at the top of each pass, so a pass already under way
            // finishes before the loop ends.
            while (!IsOffline)
            {
                // Each receive-and-reply pass runs while holding ReadObj.
                lock (ReadObj)
                {
                    try
                    {
                        // The result of Receive is cast with as, so any payload that is not a
                        // Dictionary<object, object> becomes null and is answered with an error.
                        Dictionary<object, object> receiveobj = Receive() as Dictionary<object, object>;
                        if (receiveobj != null)
                        {
                            if (HasCommand(receiveobj))
                            {
                                string command = receiveobj["Command"].ToString();
                                // Commands other than CreateService are read and dropped without a
                                // reply.
                                if ("CreateService" == command)
                                {
                                    // The Udid in the request must equal the DeviceId of the
                                    // connected device. A request naming another device is refused
                                    // with an error.
                                    string deviceid = ((IPhoneConnector.IPhone)device.FileSystem.GetProvider()).DeviceId;
                                    if (receiveobj.ContainsKey("Udid"))
                                    {
                                        string udid = receiveobj["Udid"].ToString();
                                        if (deviceid == udid)
                                        {
                                            if (receiveobj.ContainsKey("ServiceName"))
                                            {
                                                Assembly assembly = Assembly.GetExecutingAssembly();
                                                // ServiceName is resolved as a type in the
                                                // MacIosService namespace of this assembly, so
                                                // IpodBaseInfoService becomes
                                                // MacIosService.IpodBaseInfoService. A name with no
                                                // matching type, or a type that is not a
                                                // ServiceBase, gives null and an error reply.
                                                ServiceBase service = assembly.CreateInstance("MacIosService" + "." + receiveobj["ServiceName"].ToString()) as ServiceBase;
                                                if (service != null)
                                                {
                                                    // When the child finishes, it removes itself from
                                                    // ServiceList and closes. Setting service to null
                                                    // clears only the captured local.
                                                    service.ReadDone = new Action(() =>
                                                    {
                                                        ServiceList.Remove(service);
                                                        service.Close();
                                                        service = null;
                                                    });
                                                    long tick = DateTime.Now.Ticks;
                                                    // The seed combines the low and high 32 bits of the
                                                    // current tick count with a bitwise OR.
                                                    Random ran = new Random(((int)(tick & 0xffffffffL)) | ((int)(tick >> 32)));
                                                    int port = 0;
                                                    do
                                                    {
                                                        // Next treats its upper bound as exclusive, so ports
                                                        // fall between 200 and 59999. A new port is drawn
                                                        // until the child's CreateService accepts one, with
                                                        // no limit on tries.
                                                        port = ran.Next(200, 60000);
                                                    } while (!service.CreateService(port));
                                                    
                                                    service.Name = receiveobj["ServiceName"].ToString();
                                                    service.device = this.device;
                                                    Dictionary<object, object> sendobj = new Dictionary<object, object>();
                                                    sendobj.Add("Command", "CreateService");
                                                    sendobj.Add("ServiceName", receiveobj["ServiceName"].ToString());
                                                    sendobj.Add("Udid", udid);
                                                    sendobj.Add("port", port.ToString());
                                                    // Listen(true, false) is called before the reply
                                                    // carrying the port goes out.
                                                    service.Listen(true, false);
                                                    // Only a child whose announcement was sent is
                                                    // tracked. If the send fails, the child is closed at
                                                    // once.
                                                    if (SendData(sendobj))
                                                    {
                                                        ServiceList.Add(service);
                                                    }
                                                    else
                                                    {
                                                        service.Close();
                                                    }
                                                }
                                                else { SendErr("创建服务失败"); }
                                            }
                                            else { SendErr("服务名称为空"); }
                                        }
                                        else { SendErr("此设备未接入"); }
                                    }
                                    else { SendErr("UDID为空"); }
                                }

                            }
                            else { SendErr("命令不能识别"); }
                        }
                        else { SendErr("收到数据为空"); }

                    }
                    catch (SystemException ex)
                    {
                        // Any SystemException during a pass goes back to the client as an error,
                        // and the loop carries on.
                        SendErr(ex.Message);
                    }
                }
            }
            // Reached once IsOffline is set. It shuts down the timer and the tracked children.
            Close();
        }
        public override void Close()
        {
            // The base shutdown runs first. The timer is then closed, disposed and set to null, so
            // a later StartShakeHands would build a new one.
            base.Close();
            if (_timer != null)
            {
                _timer.Close();
                _timer.Dispose();
                _timer = null;
            }
            // Only children that are non-null and report Closable are closed here.
            for (int i = 0; i < ServiceList.Count; i++)
            {
                if (ServiceList[i] != null && ServiceList[i].Closable)
                {
                    ServiceList[i].Close(); 
                }
            }
        }
    }
}
