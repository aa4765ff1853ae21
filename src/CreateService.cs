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
        List<ServiceBase> ServiceList = new List<ServiceBase>();
        private System.Timers.Timer _timer;
        public CreateService()
        {
        }

        /// <summary>
        /// 与客户端握手
        /// </summary>
        protected void StartShakeHands()
        {
            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
                _timer.Interval = 60000;
                _timer.Elapsed += new ElapsedEventHandler((a, c) =>
                {
                    try
                    {
                        Dictionary<object, object> sendobj = new Dictionary<object, object>();
                        sendobj.Add("Command", "ShakeHands");
                        bool falg = SendData(sendobj);
                        if (!falg) {
                            Ofcount++;
                            Isoffice = true;
                        }
                        if (Ofcount >= 5)
                        {
                            if (NotClient != null) {
                                NotClient();
                            }
                            _timer.Stop();
                        }
                    }
                    catch (SystemException ex)
                    {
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
        public override void RendMessge()
        {
            //与客户端握手
            StartShakeHands();

            while (!Isoffice)
            {
                lock (redobj)
                {
                    try
                    {
                        Dictionary<object, object> receiveobj = Receive() as Dictionary<object, object>;
                        if (receiveobj != null)
                        {
                            if (HastCommand(receiveobj))
                            {
                                string command = receiveobj["Command"].ToString();
                                if ("CreateService" == command)
                                {
                                    string deviceid = ((IPhoneConnector.IPhone)device.FileSystem.GetProvider()).DeviceId;
                                    if (receiveobj.ContainsKey("Udid"))
                                    {
                                        string udid = receiveobj["Udid"].ToString();
                                        if (deviceid == udid)
                                        {
                                            if (receiveobj.ContainsKey("ServiceName"))
                                            {
                                                Assembly assme = Assembly.GetExecutingAssembly();
                                                ServiceBase serivce = assme.CreateInstance("MacIosService" + "." + receiveobj["ServiceName"].ToString()) as ServiceBase;
                                                if (serivce != null)
                                                {
                                                    serivce.RendYes = new Action(() =>
                                                    {
                                                        ServiceList.Remove(serivce);
                                                        serivce.Close();
                                                        serivce = null;
                                                    });
                                                    long tick = DateTime.Now.Ticks;
                                                    Random ran = new Random(((int)(tick & 0xffffffffL)) | ((int)(tick >> 32)));
                                                    int port = 0;
                                                    do
                                                    {
                                                        port = ran.Next(200, 60000);
                                                    } while (!serivce.CreateService(port));
                                                    
                                                    serivce.Name = receiveobj["ServiceName"].ToString();
                                                    serivce.device = this.device;
                                                    Dictionary<object, object> sendobj = new Dictionary<object, object>();
                                                    sendobj.Add("Command", "CreateService");
                                                    sendobj.Add("ServiceName", receiveobj["ServiceName"].ToString());
                                                    sendobj.Add("Udid", udid);
                                                    sendobj.Add("port", port.ToString());
                                                    serivce.Listen(true, false);
                                                    if (SendData(sendobj))
                                                    {
                                                        ServiceList.Add(serivce);
                                                    }
                                                    else
                                                    {
                                                        serivce.Close();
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
                        SendErr(ex.Message);
                    }
                }
            }
            Close();
        }
        public override void Close()
        {
            base.Close();
            if (_timer != null)
            {
                _timer.Close();
                _timer.Dispose();
                _timer = null;
            }
            for (int i = 0; i < ServiceList.Count; i++)
            {
                if (ServiceList[i] != null && ServiceList[i].clo)
                {
                    ServiceList[i].Close(); 
                }
            }
        }
    }
}
