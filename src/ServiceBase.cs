/*
 * Runs one loopback TCP listener that serves a single client at a time and exchanges messages
 * framed as eight ASCII hex digits giving the body length, followed by a property-list body.
 * CreateService binds the port, and one of the Listen overloads accepts clients and hands each to
 * the subclass's ReadMessage. SendData, SendDataRead and Receive frame the traffic over the shared
 * _client socket. A socket failure sets IsOffline, and from then on the send methods refuse to
 * write until a host reconnection in Listen clears it. Sends are serialized on SendObj.
 */
using VelraLixTools.SysLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net;
using VelraLixClass;
namespace MacIosService
{
    public abstract class ServiceBase 
    {
        public bool Closable = true;
        protected Socket _serviceSocket;
        /// <summary>
        /// True once the client is treated as unreachable. SendData and SendDataRead return
        /// without writing while it is set; Receive, SendData and the subclass heartbeat set it on
        /// failure.
        /// </summary>
        protected Boolean IsOffline = false;
        /// <summary>
        /// The one connected client: each accepted socket replaces it, and every send and receive
        /// goes through it.
        /// </summary>
        protected Socket _client;
        /// <summary>
        /// Lock that keeps the length prefix and body of one message from interleaving with another
        /// thread's message.
        /// </summary>
        protected object SendObj = new object();
        protected object ReadObj = new object();
        public string Name;
        /// <summary>
        /// Called on each accept before the new socket replaces _client, so it still works against
        /// the previous client.
        /// </summary>
        protected Action NewListen;
        /// <summary>
        /// 是否是关键设备
        /// </summary>
        public Boolean IsHost=false;
        /// <summary>
        /// Raised by the subclass heartbeat once its failure count reaches five.
        /// </summary>
        public Action NotClient;
        /// <summary>
        /// Count of failed heartbeat sends, raised by the subclass timer and reset to zero when a
        /// host service takes over a new client.
        /// </summary>
        protected int OfflineCount;
        /// <summary>
        /// Invoked after an accepted client has been sent the CreateSerivce reply in Listen(true,
        /// ...).
        /// </summary>
        public Action ReadDone;
        /// <summary>
        /// Device this service belongs to; HasUDID and the CreateSerivce reply read it, so it must
        /// be set before either runs.
        /// </summary>
        public IPod device;


        public ServiceBase()
        {

        }
        public bool CreateService(int port)
        {
           
            try
            {
                if (_serviceSocket != null)
                {
                    _serviceSocket.Close();
                }
                _serviceSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                //绑定IP地址 
                IPAddress address = IPAddress.Parse("127.0.0.1");
                IPEndPoint point = new IPEndPoint(address, port);
                _serviceSocket.Bind(point);
                //设置监听数量 
                _serviceSocket.Listen(10);
                LogMessager.WriteDebug("开启服务成功");
            }
            catch (SystemException)
            {
                return false;
            }
           
            return true;

        }

        /// <summary>
        /// Blocking accept loop in which each accepted socket becomes the client and ReadMessage
        /// runs on the accepting thread, so the next Accept waits until ReadMessage returns. The
        /// loop ends only through an exception, such as Accept failing after the listener is
        /// closed.
        /// </summary>
        public void Listen()
        {
            if (_client != null) _client.Close();
            try
            {
                while (true)
                {
                    Socket sock = this._serviceSocket.Accept();
                    if (NewListen != null)
                    {
                        NewListen();

                    }
                    // In this overload the host branch only resets the offline state and failure
                    // count; the assignment below makes every accepted socket the client either
                    // way.
                    if (IsHost)
                    {
                        if (_client != null)
                        {
                            if (IsOffline)
                            {
                                IsOffline = false;
                                OfflineCount = 0;
                                _client = sock;
                            }
                        }

                    }
                    this._client = sock;
                    LogMessager.WriteDebug("客户端接入 ");
                    this.ReadMessage();
                }

            }
            catch (SystemException e)
            {
                if (e.Message != string.Empty)
                {
                }
            }
        }

        /// <summary>
        /// 开始处理连接
        /// </summary>
        /// <param name="flg">是否是主控连接</param>
        public void Listen(Boolean flg, Boolean flg1)
        {
            try
            {
                // Arms one asynchronous accept. The callback re-arms it by calling Listen again at
                // its end, so connections are taken one after another on thread-pool threads.
                this._serviceSocket.BeginAccept(delegate(IAsyncResult o)
                {
                    try
                    {
                        Socket sock = this._serviceSocket.EndAccept(o);
                        if (NewListen != null)
                        {

                            NewListen();
                        }
                        // A host service keeps a live client. If one exists and is not offline,
                        // the new socket is closed and the accept re-armed. If the old client is
                        // offline, the new socket takes over and the failure count restarts.
                        if (IsHost)
                        {
                            if (_client != null)
                            {
                                if (IsOffline)
                                {
                                    IsOffline = false;
                                    OfflineCount = 0;
                                    _client = sock;
                                }
                                else
                                {
                                    sock.Close();
                                    Listen(flg, flg1);
                                    return;
                                }
                            }
                        }

                        this._client = sock;
                        LogMessager.WriteDebug("客户端接入 ");

                        // With flg set, the client first gets a CreateSerivce reply carrying the
                        // device's hashing serial number, and pending messages are replayed
                        // through ReadMessage only if that reply was written.
                        if (flg)
                        {
                            //发送创建成功
                            Dictionary<object, object> dic = new Dictionary<object, object>();
                            dic.Add("Command", "CreateSerivce");
                            dic.Add("Udid", this.device.DeviceInfo.SerialNumberForHashing);
                            dic.Add("state", "ok");
                            if (SendData(dic))
                            {
                                this.ReadMessage();
                            }
                            if (ReadDone != null)
                            {

                                ReadDone();
                            }
                        }
                        else
                        {
                            this.ReadMessage();
                        }
                        // Re-arms the accept for the next client once this one has been handled.
                        Listen(flg, flg1);
                    }
                    catch (SystemException e)
                    {
                        if (e != null)
                        {

                        }
                    }
                }, _serviceSocket);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Writes one framed message: the object is turned into plist bytes, an eight-digit
        /// uppercase hex length is sent, then the body goes out in pieces of at most 1024 bytes.
        /// For a 2500-byte body the prefix is 000009C4 and the pieces are 1024, 1024 and 452.
        /// Returns true only when the whole body was handed to the socket; false when offline, when
        /// no client is set, or on any system exception, and a SocketException also marks the
        /// client offline.
        /// </summary>
        public bool SendData(object _msg)
        {
            lock (SendObj)
            {
                if (!IsOffline)
                {
                    try
                    {
                        if (_client != null)
                        {
                            // A blocked send gives up after 20 seconds and throws, which lands in
                            // the SocketException branch below.
                            _client.SendTimeout = 20000;
                           
                           byte[] sendArray = IPhoneConnector.IPhoneConnectionListener.CreatePlistStringdata(_msg);
                           _msg = null;

                            string sendLengStr = sendArray.Length.ToString("X");

                            // Left-pads with zeros. An int length never needs more than eight hex
                            // digits, so the prefix is always exactly eight bytes.
                            for (int i = sendLengStr.Length; i < 8; i++)
                                sendLengStr = "0" + sendLengStr;

                            byte[] sendLeng = Encoding.Default.GetBytes(sendLengStr);

                            _client.Send(sendLeng);

                            byte[] data = new byte[1024];
                            if (sendArray.Length < 1024)
                            {
                                data = new byte[sendArray.Length];
                                Array.Copy(sendArray, 0, data, 0, sendArray.Length);
                            }
                            else
                            {
                                Array.Copy(sendArray, 0, data, 0, 1024);
                            }
                            int Length2Send = sendArray.Length;
                            int SendLength = 0;
                            // Each pass sends the current piece, adds the count the socket
                            // actually took, and cuts the next piece from sendArray at that
                            // offset, so a partial send is resumed rather than skipped.
                            while (SendLength < Length2Send)
                            {
                                SendLength += _client.Send(data, 0, data.Length, SocketFlags.None);
                                data = null;
                                if (SendLength < Length2Send)
                                {
                                    if (Length2Send - SendLength >= 1024)
                                    {
                                        data = new byte[1024];
                                        Array.Copy(sendArray, SendLength, data, 0, 1024);
                                    }
                                    else
                                    {
                                        data = new byte[Length2Send - SendLength];
                                        Array.Copy(sendArray, SendLength, data, 0, Length2Send - SendLength);
                                    }
                                }

                            }
                            sendArray = null;

                            return true;
                        }
                    }
                    catch (SystemException e)
                    {
                        if (e is SocketException)
                        {
                            IsOffline = true;
                            return false;
                        }
                    }
                    finally
                    {
                    }
                    return false;
                }

                return false;
            }
        }


        /// <summary>
        /// Request-reply exchange. It sends one framed message as UTF-8 text with a one-second send
        /// timeout, then reads an eight-hex-digit length and that many body bytes and returns them
        /// as UTF-8 text. Returns sendnot for a socket error, not for other system exceptions, and
        /// an empty string when offline. It does not change IsOffline itself, so callers decide what
        /// a failure means.
        /// </summary>
        public string SendDataRead(object _msg)
        {

            lock (SendObj)
            {
                if (!IsOffline)
                {
                    try
                    {
                        if (_client != null)
                        {
                            _client.SendTimeout = 1000;

                            string SendString = IPhoneConnector.IPhoneConnectionListener.CreatePlistString(_msg);
                            byte[] sendArray = Encoding.UTF8.GetBytes(SendString);

                            string sendLengStr = sendArray.Length.ToString("X");
                            for (int i = sendLengStr.Length; i < 8; i++)
                                sendLengStr = "0" + sendLengStr;
                            byte[] sendLeng = Encoding.Default.GetBytes(sendLengStr);

                            _client.Send(sendLeng);

                            int Length2Send = sendArray.Length;
                            int SendLength = 0;
                            // Loops until the whole body is written, each send starting where the
                            // previous one stopped.
                            while (SendLength != Length2Send)
                            {
                                SendLength += _client.Send(sendArray, SendLength, Length2Send - SendLength, SocketFlags.None);
                            }
                            byte[] bR = new byte[8];
                            _client.Receive(bR);
                            string sLen = Encoding.Default.GetString(bR);
                            // The reply header is read as hex text, so 0000001A means a 26-byte
                            // body; non-hex text throws FormatException, which makes the method
                            // return not.
                            int length = int.Parse(sLen, System.Globalization.NumberStyles.HexNumber);
                            bR = ReceiveBody(length);
                            string returnValue = Encoding.UTF8.GetString(bR);
                            return returnValue;
                        }
                    }
                    catch (SystemException e)
                    {
                        if (e is SocketException)
                        {
                            return "sendnot";
                        }
                        else
                        {
                            return "not";
                        }
                    }
                    return string.Empty;
                }

                return string.Empty;
            }
        }
        /// <summary>
        /// Reads one framed message from the client and parses its body as an XML property list.
        /// Returns the parsed object, or null when parsing or reading fails. Socket and
        /// disposed-socket errors also mark the client offline, so the send methods stop writing.
        /// </summary>
        protected object Receive()
        {
            try
            {
                byte[] buffer = ReceiveBody(8);
                string strBegin = Encoding.Default.GetString(buffer);
                if (strBegin != string.Empty)
                {
                    // The header holds the body length in hex, for example 00000400 for 1024
                    // bytes.
                    int length = int.Parse(strBegin, System.Globalization.NumberStyles.HexNumber);
                    int re = 0;
                    buffer = ReceiveBody(length);
                    re = buffer.Length;

                    object doc = IPhoneConnector.IPhoneConnectionListener.ManagedPropertyListFromXMLData(buffer);

                    if (doc != null)
                    {
                        return doc;
                    }
                    else
                    {
                        
                        LogMessager.WriteDebug("读取错误" + length + "实际：" + re);
                        return null;
                    }


                }
            }
            catch (SystemException ex)
            {
                LogMessager.WriteDebug("读取消息出错"+ex.Message);
                if (ex is SocketException || ex is ObjectDisposedException)
                {
                    IsOffline = true;
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects exactly length bytes, asking for at most 64 KiB per call because Receive may
        /// return fewer bytes than requested. For 150000 bytes, full reads ask for 65536, 65536 and
        /// 18928. A length of zero returns an empty array without reading.
        /// </summary>
        private byte[] ReceiveBody(int length)
        {
            if (length < 0)
            {
                // A header of FFFFFFFF parses to -1; negative lengths are rejected here before
                // they can size the buffer.
                throw new OverflowException();
            }
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] chunk = new byte[Math.Min(length, 65536)];
                while (ms.Length < length)
                {
                    int want = (int)Math.Min(chunk.Length, length - ms.Length);
                    int reg = _client.Receive(chunk, 0, want, SocketFlags.None);
                    // Zero bytes means the peer closed the connection. Raising ConnectionReset
                    // lets callers treat this like any other socket failure.
                    if (reg <= 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    ms.Write(chunk, 0, reg);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reports an error to the client as a message with Command err and the given text; the
        /// send result is ignored.
        /// </summary>
        protected void SendErr(string cmdtext)
        {
            Dictionary<object, object> dic = new Dictionary<object, object>();
            dic.Add("Command", "err");
            dic.Add("Text", cmdtext);
            LogMessager.WriteDebug("发送错误" + cmdtext);
            SendData(dic);
        }
        /// <summary>
        /// True only for a dictionary that has a Command key and a Udid equal to this service's
        /// device id.
        /// </summary>
        protected bool HasCommand(object o)
        {
            if (o != null)
            {
                Dictionary<object, object> dic = o as Dictionary<object, object>;
                if (dic != null && dic.ContainsKey("Command"))
                {
                    if (dic.ContainsKey("Udid") && HasUDID(dic["Udid"].ToString()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public abstract void ReadMessage();

        /// <summary>
        /// Closes the client and then the listener, swallowing any error. Closing the listener
        /// makes a pending accept in either Listen overload fail into its exception handler, which
        /// ends accepting.
        /// </summary>
        public virtual void Close()
        {

            try
            {
                if (_client != null) _client.Close();
                _serviceSocket.Close();
            }
            catch
            { }
        }
        /// <summary>
        /// Compares the given udid with the device id of this service's device, so device must be
        /// set before this is called.
        /// </summary>
        public Boolean HasUDID(String udid)
        {
            string uuid = ((IPhoneConnector.IPhone)device.FileSystem.GetProvider()).DeviceId;
            if (udid == uuid)
            {
                return true;
            }
            return false;
        }
       
    }
}
