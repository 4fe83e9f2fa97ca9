/*
 * Asks one device to identify itself, using the same login chain as the other HTTP classes.
 * SendIdentify returns at once and runs the work on a lowest-priority thread. That thread requests
 * the status, gets a token, authenticates, calls the identification endpoint and invalidates the
 * token. Each step runs only while the earlier ones succeeded. A connect timeout, a failed step or
 * an exception simply ends the thread, and no result is exposed to the caller.
 */
using System;
using System.Net.Sockets;

namespace RMBrowseTool
{
    internal class HttpIdentify : BaseHttpReadWrite
    {
        public HttpIdentify(string host, string password)
            : base(host, password)
        {
        }

        public void SendIdentify()
        {
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(ProcSendIdentify));
            thread.Priority = System.Threading.ThreadPriority.Lowest;
            thread.Start();
        }

        private void ProcSendIdentify()
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    // The connect waits at most HttpConnectTimeout. The using block closes the
                    // client on every path out.
                    if (!client.ConnectAsync(m_host, HttpPortNumber).Wait(HttpConnectTimeout))
                    {
                        return;
                    }

                    m_stream = client.GetStream();
                    bool result = SendGetStatus();

                    if (result)
                    {
                        result = SendGetToken();
                    }

                    if (result)
                    {
                        result = SendPostAuthenticate();
                    }

                    if (result)
                    {
                        result = SendGetIdentify();
                    }
                    if (result)
                    {
                        result = SendPostInvalidate();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Any non-empty reply counts as success. The status line and the body are not checked, so
        /// the invalidation step runs even after an error response.
        /// </summary>
        private bool SendGetIdentify()
        {
            string GetIdentifyCommand = string.Format("GET http://{0}/api/v0/identification/self HTTP/1.1\r\n", m_host);
            GetIdentifyCommand += "Accept: application/json, text/plain\r\n";
            GetIdentifyCommand += string.Format("authorization: bearer {0}\r\n", m_token);
            GetIdentifyCommand += "Content-Type: text/plain;charset=utf-8\r\n";
            GetIdentifyCommand += "Connection: keep-alive\r\n";
            GetIdentifyCommand += "\r\n";
            string received = Send(GetIdentifyCommand);

            if (received == "")
            {
                return false;
            }

            return true;
        }
    }
}
