using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RMBrowseTool
{
    /// <summary>
    /// Command sender class using SCP (SRC ASCII/UTF-8)
    /// </summary>
    class SCPCommandSender : IDisposable
    {
        /// <summary>
        /// IP address of reply sender
        /// </summary>
        protected IPAddress m_ipAddress;

        /// <summary>
        /// This is the same port SCPReplyReceiver uses. Each command here opens its own connection
        /// to it.
        /// </summary>
        protected const int PortNumber = 49280;
        protected const int CommandTimeout = 5000; // timeout 5000msec

        /// <summary>
        /// Each command is a single text line terminated by \n. For example, a duration of 10 sends
        /// "identify 10\n".
        /// </summary>
        private const string CommandIdentify = "identify {0}\n";

        private const string CommandUpdateRequest = "event RM:FirmwareUpdate \"tftp://{0}/{1}\"\n";
        private const string ReplyUpdateRequest = "OK event RM:FirmwareUpdate";
        private const string NotifyUpdateStart = "NOTIFY event RM:FirmwareUpdateStarted";

        /// <summary>
        /// This is created on demand, then closed and cleared by each connect callback, so every
        /// command uses a fresh connection.
        /// </summary>
        private TcpClient m_tcpClient;

        private UpdateManager m_updateManager;
        protected bool m_useUtf8;

        private bool m_disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">IP Address</param>
        /// <param name="updateManager">UpdateManager</param>
        public SCPCommandSender(IPAddress ipAddress, UpdateManager updateManager)
        {
            m_ipAddress = ipAddress;
            m_updateManager = updateManager;
        }

        /// <summary>
        /// Send Identify Command
        /// </summary>
        /// <param name="duration">time limit</param>
        public void SendIdentify(int duration)
        {

            string command = String.Format(CommandIdentify, duration);

            if (m_tcpClient == null)
            {
                m_tcpClient = new TcpClient();
            }

            try
            {
                m_tcpClient.BeginConnect(m_ipAddress, PortNumber, new AsyncCallback(ConnectCallbackIdentify), command);
            }
            catch
            {
                // A synchronous connect failure only discards the client. Identify has no status
                // to report.
                m_tcpClient.Dispose();
                m_tcpClient = null;
                return;
            }
        }


        /// <summary>
        /// Called when sending command to client
        /// </summary>
        /// <param name="ar">Async status</param>
        private void ConnectCallbackIdentify(IAsyncResult ar)
        {
            // Dispose clears m_tcpClient, so a callback arriving afterwards returns here without
            // reporting. The client is taken once, so a Dispose during the callback cannot null it
            // under the callback.
            TcpClient client = m_tcpClient;
            if (client == null)
            {
                return;
            }
            // Success is judged by Connected rather than by calling EndConnect, so a failed
            // connect ends here without an exception.
            if (client.Connected == false)
            {
                client.Dispose();
                m_tcpClient = null;
                return;
            }
            string cmdString = ar.AsyncState as string;
            try
            {
                NetworkStream ns = client.GetStream();
                // If the device is silent for 5000 ms, Read throws IOException, and the catch
                // below absorbs it.
                ns.WriteTimeout = CommandTimeout;
                ns.ReadTimeout = CommandTimeout;

                SendCommand(cmdString, ns);

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                // This runs on both the success and failure paths, so the next command starts with
                // a new client.
                client.Close();
                m_tcpClient = null;
            }
        }

        /// <summary>
        /// Send update request to rm-wap
        /// </summary>
        /// <param name="ip">IP address of rm-pi</param>
        /// <param name="path">path and file name of update firmware</param>
        public void SendUpdateRequest(string ip, string path)
        {
            string command = String.Format(CommandUpdateRequest, ip, path);

            if (m_tcpClient == null)
            {
                m_tcpClient = new TcpClient();
            }

            try
            {
                m_tcpClient.BeginConnect(m_ipAddress, PortNumber, new AsyncCallback(ConnectCallbackUpdateRequest), command);
            }
            catch
            {
                if (m_updateManager != null)
                {
                    // The update manager hears of failure on every path, including synchronous
                    // connect errors.
                    m_updateManager.UpdateStarted(m_ipAddress.ToString(), false);

                }
                m_tcpClient.Dispose();
                m_tcpClient = null;
                Console.WriteLine("" + m_ipAddress + ": Connection error.");
                return;
            }
        }

        /// <summary>
        /// Called when sending update request
        /// </summary>
        /// <param name="ar">Async status</param>
        private void ConnectCallbackUpdateRequest(IAsyncResult ar)
        {
            TcpClient client = m_tcpClient;
            if (client == null)
            {
                return;
            }
            if (client.Connected == false)
            {
                client.Dispose();
                m_tcpClient = null;
                if (m_updateManager != null)
                {
                    m_updateManager.UpdateStarted(m_ipAddress.ToString(), false);

                }
                Console.WriteLine("" + m_ipAddress + ": Disconnect.");
                return;
            }
            string cmdString = ar.AsyncState as string;
            try
            {
                NetworkStream ns = client.GetStream();
                ns.WriteTimeout = CommandTimeout;
                ns.ReadTimeout = CommandTimeout;

                bool ok = true;
                string reply = SendCommand(cmdString, ns);
                // This is a case-insensitive prefix match on the reply.
                if (reply.StartsWith(ReplyUpdateRequest, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    ok = false;
                    Console.WriteLine("" + m_ipAddress + ": Reply error.");
                }

                if (ok)
                {
                    // The start notice may have come in the same read as the reply; otherwise a
                    // second read waits up to the read timeout for it. Any line that begins with
                    // NotifyUpdateStart counts as success.
                    string notify = reply.IndexOf(NotifyUpdateStart, StringComparison.CurrentCultureIgnoreCase) >= 0 ? reply : ReadNotify(ns);
                    Console.WriteLine(notify);
                    string[] notify_lines = notify.Split('\n');
                    ok = false;
                    foreach (string notify_line in notify_lines)
                    {
                        if (notify_line.StartsWith(NotifyUpdateStart, StringComparison.CurrentCultureIgnoreCase) == true)
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (ok == false)
                    {
                        Console.WriteLine("" + m_ipAddress + ": Reply error.(2)");
                    }
                }

                if (m_updateManager != null)
                {
                    // The result is reported exactly once per request on the non-throwing path.
                    // The catch below reports failure otherwise.
                    m_updateManager.UpdateStarted(m_ipAddress.ToString(), ok);
                }
                return;
            }
            catch
            {
                if (m_updateManager != null)
                {
                    m_updateManager.UpdateStarted(m_ipAddress.ToString(), false);

                }
                Console.WriteLine("" + m_ipAddress + ": ???.");
                return;
            }
            finally
            {
                client.Close();
                m_tcpClient = null;
            }
        }

        /// <summary>
        /// Get encoding
        /// </summary>
        /// <returns>Encoding</returns>
        protected Encoding GetEncoding()
        {
            Encoding enc = null;
            if (m_useUtf8)
            {
                // m_useUtf8 is never set in this class, so ASCII is used unless a derived class
                // sets it. ASCIIEncoding turns non-ASCII characters into '?'.
                enc = new System.Text.UTF8Encoding();
            }
            else
            {
                enc = new System.Text.ASCIIEncoding();
            }
            return enc;
        }

        /// <summary>
        /// Send command
        /// </summary>
        /// <param name="cmd">command</param>
        /// <param name="ns">network stream</param>
        /// <returns>reply</returns>
        protected string SendCommand(string cmd, NetworkStream ns)
        {
            Encoding enc = GetEncoding();

            byte[] sendData = enc.GetBytes(cmd);
            ns.Write(sendData, 0, sendData.Length);

            // The reply is read as a notice is.
            return ReadNotify(ns);
        }

        /// <summary>
        /// Read notice
        /// </summary>
        /// <param name="ns">network stream</param>
        /// <returns>notice</returns>
        protected string ReadNotify(NetworkStream ns)
        {
            Encoding enc = GetEncoding();
            byte[] receiveData = new byte[1024];
            string returnString = "";
            int length;
            // Reads go on until the text ends with \n, so a line split across reads is whole; a
            // closed peer ends them.
            do
            {
                length = ns.Read(receiveData, 0, receiveData.Length);
                returnString += enc.GetString(receiveData, 0, length);
            } while (length > 0 && returnString.EndsWith("\n") == false);
            return returnString;
        }

        /// <summary>
        /// Get data from string
        /// </summary>
        /// <param name="str">Source String</param>
        /// <returns>Result</returns>
        protected string GetDataString(string str)
        {
            // This returns the text between the first two double quotes. For example, OK x "abc" y
            // gives "abc". It returns empty when there are fewer than two quotes.
            int start = str.IndexOf("\"");
            if (start == -1)
            {
                return "";
            }

            int end = str.IndexOf("\"", start + 1);
            if (end == -1)
            {
                return "";
            }

            return str.Substring(start + 1, end - start - 1);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Clearing m_tcpClient makes a pending connect callback return at its null check.
                if (m_tcpClient != null)
                {
                    m_updateManager = null;
                    m_tcpClient.Dispose();
                    m_tcpClient = null;
                }
            }
            m_disposed = true;
        }
    }
}
