/*
 * Applies device configuration requests: renaming the device, or writing encryption settings onto
 * the object returned by DMEncryDataInitializer.getInstence. ReadMessage receives one dictionary,
 * dispatches on "Command", and replies with the command, the device's SerialNumberForHashing as
 * "Udid" and a "state" of "ok" or "off". It then closes whatever SendData returned. For
 * "EncryptConfig", optional byte arrays, a flag and a sub-state are read when present, and the
 * required "ConfigState" value decides which of them are stored. Work is serialized by locking the
 * instance, and any SystemException is logged, returned through SendErr and followed by Close.
 */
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
        /// <summary>
        /// Members are numbered from 0 in declaration order, so Normal is 0 and SubStatePost is 5.
        /// The incoming ConfigState is unboxed straight into this type, so it must arrive as a
        /// boxed int or as this enum. A boxed long or a string throws InvalidCastException, which
        /// is handled by the outer catch.
        /// </summary>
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
                    // A message that is null, lacks a command, or carries an unknown command gets
                    // no reply, and the service is not closed here.
                    if (dic != null && HasCommand(dic))
                    {
                        string command = dic["Command"].ToString();
                        if (command == "SetDeviceName")
                        {

                            Dictionary<object, object> dicRes = new Dictionary<object, object>();
                            dicRes.Add("Command", "SetDeviceName");
                            dicRes.Add("Udid", device.DeviceInfo.SerialNumberForHashing);

                            String newName = dic["Name"].ToString();
                            // "off" is the failure state for both an empty name and a false return
                            // from SetDeviceNameMethod.
                            string result = "off";
                            if (String.IsNullOrEmpty(newName))
                            {
                                result = "off";
                            }
                            else
                            {
                                bool b =device.iPhoneObject.SetDeviceNameMethod(newName);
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

                            // Each optional field stays null when its key is absent. "as byte[]"
                            // also gives null when the value has another type, and a null later
                            // leads to the "off" result.
                            byte[] protectPrePem = null;
                            if (dic.ContainsKey("ProtectPrePem"))
                            {
                                protectPrePem  = dic["ProtectPrePem"] as byte[];
                            }

                            byte[] keybagData = null;
                            if(dic.ContainsKey("KeybagData"))
                            {
                                 keybagData  = dic["KeybagData"] as byte[];
                            }

                            byte[] persistentKey = null;
                            if (dic.ContainsKey("PersistentKey"))
                            {
                                 persistentKey   = dic["PersistentKey"] as byte[];
                            }

                            byte[] pubBytes = null;
                            string pubString = null;
                            if (dic.ContainsKey("PubString"))
                            {
                                
                                pubBytes  = dic["PubString"] as byte[];
                                // ASCII decoding turns any byte above 0x7F into '?'. A PubString
                                // value that is not a byte array leaves pubBytes null, and
                                // GetString then throws into the outer handler.
                                pubString = System.Text.UTF8Encoding.ASCII.GetString(pubBytes); 
                            }

                            bool isEncrypt = false;
                            if (dic.ContainsKey("isEncrypt"))
                            {
                                 isEncrypt  = (bool)dic["isEncrypt"];
                            }

                            long subState = 0;
                            if (dic.ContainsKey("SubState"))
                            {
                                // If parsing fails, subState stays 0: for example "12" stores 12,
                                // while "abc" stores 0.
                                Int64.TryParse(dic["SubState"].ToString(),out subState);
                            }

                            PEConfigState configState =((PEConfigState)dic["ConfigState"]) ;

                            // The settings below are written onto the object returned by
                            // getInstence, not onto a local object created for this request.
                            DMEncryDataInitializer filetool = DMEncryDataInitializer.getInstence();
                            switch (configState) 
                            { 
                                case PEConfigState.PECS_State_Normal:
                                case PEConfigState.PECS_State_EnableEncrypt:       
                                case PEConfigState.PECS_State_InitEncrypt:
                                    {
                                        // All four values are required. If any one is missing,
                                        // encryption is switched off and the reply is "off", while
                                        // the previously stored key fields are left unchanged.
                                        if (protectPrePem == null || keybagData == null || persistentKey == null || string.IsNullOrEmpty(pubString))
                                        {
                                            result = "off";
                                            filetool.isEncrypt = false;

                                        }
                                        else
                                        {
                                            filetool.ProtectPrePem = protectPrePem;
                                            filetool.KeybagData = keybagData;
                                            filetool.PersistentKey = persistentKey;
                                            filetool.PubString = pubString;
                                            // isEncrypt comes from the request and defaults to
                                            // false when absent, so a complete set of keys can
                                            // still leave encryption off.
                                            filetool.isEncrypt = isEncrypt;
                                            filetool.stateL = subState;
                                            result = "ok";
                                        }
                                    } break;
                                // Disable and Remove only clear the flag; the stored key material
                                // is not touched.
                                case PEConfigState.PECS_State_DisableEncrypt:
                                case PEConfigState.PECS_State_RemoveEncrypt:
                                    {
                                        filetool.isEncrypt = false;
                                        result = "ok";
                                    } break;
                                case PEConfigState.PECS_State_SubStatePost:
                                    {
                                        // SubStatePost updates only stateL, and a missing or
                                        // unparsable SubState stores 0.
                                        filetool.stateL = subState;
                                        result = "ok";
                                    } break;
                                // Numbers outside the six named members, for example 7, land here:
                                // encryption is turned off and the reply is still "ok".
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
