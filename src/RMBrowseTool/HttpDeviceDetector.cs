/*
 * Probes one host over HTTP and, when a password is given, logs in to read its settings into a
 * DeviceInfo. StartDetect runs synchronously and chains the requests. These are: the status
 * request, a token, validation if the device is uninitialised, authentication, the settings read,
 * and invalidation. Each step runs only while the earlier ones have succeeded. The overridden
 * status check and the settings check write m_result and m_info as they go. As a result, GetResult
 * and GetInfo show how far the chain got: Invalid, NeedPassword, AccessDenied or Valid.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace RMBrowseTool
{
    internal class HttpDeviceDetector : BaseHttpReadWrite
    {
        public enum ResultType
        {
            Invalid = -1,
            NeedPassword = 0,
            Valid = 1,
            AccessDenied = 2,
        }

        /// <summary>
        /// The starting value Invalid remains if the connection times out or the status reply is
        /// rejected.
        /// </summary>
        private ResultType m_result = ResultType.Invalid;
        private DeviceInfo m_info = new DeviceInfo();

        public HttpDeviceDetector(string host, string password)
            :base(host, password)
        {
        }

        /// <summary>
        /// No thread is started here, so the caller blocks for the connect timeout and every
        /// request in the chain.
        /// </summary>
        public void StartDetect()
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    if( !client.ConnectAsync(m_host, HttpPortNumber).Wait(HttpConnectTimeout))
                    {
                        return;
                    }

                    m_stream = client.GetStream();
                    bool result = SendGetStatus();
                    if (!result)
                    {
                        return;
                    }

                    // Without a password, the probe stops after the status check. m_result stays
                    // NeedPassword, and the info holds only the IP address and the NeedLogin
                    // status flags.
                    if ( m_password == "" )
                    {
                        return;
                    }

                    if (result)
                    {
                        result = SendGetToken();
                    }

                    // Validation is sent only for a device whose status reply reported
                    // "is-initialized" as "0" or left it out.
                    if (result && m_info.Status.HasFlag(DeviceInfo.DeviceStatus.NeedValidate))
                    {
                        result = SendPostValidate();
                    }

                    if (result)
                    {
                        result = SendPostAuthenticate();
                        // Only a failed authentication is marked AccessDenied. If the token or
                        // settings step fails, m_result stays at NeedPassword.
                        if (!result)
                        {
                            m_result = ResultType.AccessDenied;
                        }
                    }

                    if (result)
                    {
                        result = SendGetSettings();
                    }

                    if (result)
                    {
                        result = SendPostInvalidate();
                    }

                    // The local address of the connection is recorded once the chain has run,
                    // whatever its result. It is skipped when an exception is thrown or the
                    // no-password case returns early.
                    IPEndPoint pcEnd = client.Client.LocalEndPoint as IPEndPoint;
                    m_info.PCAddress = pcEnd.Address.ToString();
                }
                catch
                {
                }
            }
        }

        public ResultType GetResult()
        {
            return m_result;
        }

        public DeviceInfo GetInfo()
        {
            return m_info;
        }

        /// <summary>
        /// The status reply must be an HTTP 200 with a non-empty body that parses as JSON. Only
        /// then are m_result and the login flags set.
        /// </summary>
        protected override bool CheckGetStatus(string response)
        {
            if (!response.StartsWith("HTTP/1.1 200 OK"))
            {
                return false;
            }

            string data = SplitBody(response);
            if ( data == "" )
            {
                return false;
            }

            JsonParser parser = new JsonParser(data);
            if (parser.HasError)
            {
                return false;
            }

            bool isInitialized = false;
            if (parser.JsonDic.ContainsKey("is-initialized"))
            {
                // Any value other than "0" counts as initialised. A missing key counts as
                // uninitialised, which adds NeedValidate.
                isInitialized = (parser.JsonDic["is-initialized"] == "0" ? false : true);
            }

            m_info.IPAddress = m_host;
            m_result = ResultType.NeedPassword;
            m_info.Status = DeviceInfo.DeviceStatus.NeedLogin;
            if (!isInitialized)
            {
                m_info.Status |= DeviceInfo.DeviceStatus.NeedValidate;
            }

            return true;
        }

        /// <summary>
        /// This uses the bearer token obtained earlier in the chain. It asks for the system and net
        /// categories, and an empty reply counts as a failure.
        /// </summary>
        private bool SendGetSettings()
        {
            string GetSettingsCommand = string.Format("GET http://{0}/api/v0/settings/self?categories=system,net&network-id=0&type=0 HTTP/1.1\r\n", m_host);
            GetSettingsCommand += "Accept: application/json, text/plain\r\n";
            GetSettingsCommand += string.Format("authorization: bearer {0}\r\n", m_token);
            GetSettingsCommand += "Content-Type: application/json;charset=utf-8\r\n";
            GetSettingsCommand += "Connection: keep-alive\r\n";
            GetSettingsCommand += "\r\n";
            string received = Send(GetSettingsCommand);

            if (received == "")
            {
                return false;
            }

            return CheckGetSettings(received);
        }

        /// <summary>
        /// Keys missing from the reply leave the matching DeviceInfo fields unchanged. Once the
        /// body parses, the method returns true and sets Valid even if no field was found.
        /// </summary>
        private bool CheckGetSettings(string response)
        {
            if (!response.StartsWith("HTTP/1.1 200 OK"))
            {
                return false;
            }

            string data = SplitBody(response);

            if (data == "")
            {
                return false;
            }

            JsonParser parser = new JsonParser(data);
            if (parser.HasError)
            {
                return false;
            }

            #region Net
            if (parser.JsonDic.ContainsKey("net"))
            {
                JsonParser netParser = new JsonParser(parser.JsonDic["net"]);

                if (netParser.JsonDic.ContainsKey("unit-id"))
                {
                    m_info.ID = netParser.JsonDic["unit-id"];
                }
            }
            #endregion Net

            #region System
            if (parser.JsonDic.ContainsKey("system"))
            {
                JsonParser sysParser = new JsonParser(parser.JsonDic["system"]);
                
                if ( sysParser.JsonDic.ContainsKey("model-name") )
                {
                    m_info.ModelName = sysParser.JsonDic["model-name"];
                }

                if (sysParser.JsonDic.ContainsKey("host-name"))
                {
                    m_info.Label = sysParser.JsonDic["host-name"];
                }

                if (sysParser.JsonDic.ContainsKey("serial-number"))
                {
                    m_info.SerialNo = sysParser.JsonDic["serial-number"];
                }

                if (sysParser.JsonDic.ContainsKey("firmware-version"))
                {
                    m_info.FirmVer = sysParser.JsonDic["firmware-version"];
                }

                if (sysParser.JsonDic.ContainsKey("ip"))
                {
                    JsonArrayParser ipArrParser = new JsonArrayParser(sysParser.JsonDic["ip"]);
                    if (ipArrParser.JsonArray.Count > 0)
                    {
                        // Only the first entry of the "ip" array is read. Its MAC address and
                        // subnet mask describe the device.
                        JsonParser ipParser = new JsonParser(ipArrParser.JsonArray[0]);
                        if (ipParser.JsonDic.ContainsKey("mac-address"))
                        {
                            JsonArrayParser macParser = new JsonArrayParser(ipParser.JsonDic["mac-address"]);
                            // A MAC address is taken only when the array has exactly six elements.
                            // The elements are joined with colons and upper-cased, so "ab" becomes
                            // "AB". Any other count leaves MacAddress unchanged.
                            if (macParser.JsonArray.Count == 6)
                            {
                                string mac = string.Join(":", macParser.JsonArray).ToUpper();
                                m_info.MacAddress = mac;
                            }
                        }

                        if (ipParser.JsonDic.ContainsKey("subnet-mask"))
                        {
                            m_info.SubnetMask = ipParser.JsonDic["subnet-mask"];
                        }
                    }
                }
            }
            #endregion System


            m_info.MakerName = "Ralleria";
            // Clearing Status drops the NeedLogin and NeedValidate flags set by the status check.
            // This marks the device as logged in, and the password that worked is stored with the
            // info.
            m_info.Status = DeviceInfo.DeviceStatus.None;
            m_info.Password = m_password;
            m_info.SearchType = DeviceInfo.DeviceSearchType.HTTP;

            m_result = ResultType.Valid;

            return true;
        }
    }
}
