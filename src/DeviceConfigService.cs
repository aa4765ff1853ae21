using System;
using System.Collections.Generic;
using System.Text;
using VelraLixClass;
using VelraLixTools;
using VelraLixTools.SysLog;
using System.Timers;
using VelraLixEncryptor;

namespace MacIosService
{
    public class DeviceConfigService : ServiceBase
    {
        private enum PEConfigState
        {
            PECS_State_Normal,
            PECS_State_EnableEncrypt,
            PECS_State_DisableEncrypt,
            PECS_State_RemoveEncrypt,
            PECS_State_InitEncrypt,
            PECS_State_SubStatePost,
        }

        public DeviceConfigService()
        {
        }
        public override void ReadMessage()
        {
            lock (this)
            {
                try
                {
                    Dictionary<object, object> dic = Receive() as Dictionary<object, object>;
                    if (dic != null && HasCommand(dic))
                    {
                        string command = dic["Command"].ToString();
                        if (command == "SetDeviceName")
                        {

                            Dictionary<object, object> dicRes = new Dictionary<object, object>();
                            dicRes.Add("Command", "SetDeviceName");
                            dicRes.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            String ExceptName = dic["Name"].ToString();
                            string result = "off";
                            if (String.IsNullOrEmpty(ExceptName))
                            {
                                result = "off";
                            }
                            else
                            {
                                bool b =device.iPhoneObject.SetDeviceNameMethod(ExceptName);
                                if (b)
                                {
                                    result = "ok";
                                }
                                else
                                {
                                    result = "off";
                                }
                            }
                              
                            dicRes.Add("state", result);
                            this.SendData(dicRes);

                            Close();
                        
                        }
                        else if (command == "EncryptConfig")
                        {
                            Dictionary<object, object> dicRes = new Dictionary<object, object>();
                            dicRes.Add("Command", "EncryptConfig");
                            dicRes.Add("Udid", device.DeviceInfo.SerialNumberForHashing);
                            string result ="off";

                            byte[] data1 = null;
                            if (dic.ContainsKey("ProtectPrePem"))
                            {
                                data1  = dic["ProtectPrePem"] as byte[];
                            }

                            byte[] data2 = null;
                            if(dic.ContainsKey("KeybagData"))
                            {
                                 data2  = dic["KeybagData"] as byte[];
                            }

                            byte[] data3 = null;
                            if (dic.ContainsKey("PersistentKey"))
                            {
                                 data3   = dic["PersistentKey"] as byte[];
                            }

                            byte[] data4 = null;
                            string data4s = null;
                            if (dic.ContainsKey("PubString"))
                            {
                                
                                data4  = dic["PubString"] as byte[];
                                data4s = System.Text.UTF8Encoding.ASCII.GetString(data4); 
                            }

                            bool data5 = false;
                            if (dic.ContainsKey("isEncrypt"))
                            {
                                 data5  = (bool)dic["isEncrypt"];
                            }

                            long data6 = 0;
                            if (dic.ContainsKey("SubState"))
                            {
                                Int64.TryParse(dic["SubState"].ToString(),out data6);
                            }

                            PEConfigState configsate =((PEConfigState)dic["ConfigState"]) ;

                            DMEncryDataInitializer filetool = DMEncryDataInitializer.getInstence();
                            switch (configsate) 
                            { 
                                case PEConfigState.PECS_State_Normal:
                                case PEConfigState.PECS_State_EnableEncrypt:       
                                case PEConfigState.PECS_State_InitEncrypt:
                                    {
                                        if (data1 == null || data2 == null || data3 == null || string.IsNullOrEmpty(data4s))
                                        {
                                            result = "off";
                                            filetool.isEncrypt = false;

                                        }
                                        else
                                        {
                                            filetool.ProtectPrePem = data1;
                                            filetool.KeybagData = data2;
                                            filetool.PersistentKey = data3;
                                            filetool.PubString = data4s;
                                            filetool.isEncrypt = data5;
                                            filetool.stateL = (long)data6;
                                            result = "ok";
                                        }
                                    } break;
                                case PEConfigState.PECS_State_DisableEncrypt:
                                case PEConfigState.PECS_State_RemoveEncrypt:
                                    {
                                        filetool.isEncrypt = false;
                                        result = "ok";
                                    } break;
                                case PEConfigState.PECS_State_SubStatePost:
                                    {
                                        filetool.stateL = data6;
                                        result = "ok";
                                    } break;
                                default:
                                    filetool.isEncrypt = false;
                                    result = "ok";
                                    break;

                            }

                            dicRes.Add("state", result);
                            this.SendData(dicRes);

                            Close();
                        }
                       
                    }
                }
                catch (SystemException e)
                {
                    LogMessager.WriteDebug("ReadMessage" + e.Message);
                    SendErr(e.Message);
                    Close();
                }
            }   //lock
        }
    }
}
