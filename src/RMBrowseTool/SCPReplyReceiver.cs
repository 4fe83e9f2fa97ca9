/*
 * Watches one device over a TCP connection for the end of a firmware update. StartReceive connects
 * and starts a 5-second timer. Each tick stops the timer, sends "devstatus runmode" and reads the
 * reply lines. A FirmwareUpdateFinished notice is handed to IReplyReceiver.SetReply and ends the
 * polling. Otherwise the timer is restarted, and after three failed exchanges SetReply gets an
 * empty string and the connection is dropped.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace RMBrowseTool
{
    /// <summary>
    /// Command receiver class with SCP(SRC ASCII/UTF-8)
    /// </summary>
    class SCPReplyReceiver : IDisposable
    {
        /// <summary>
        /// IP address of reply receiver
        /// </summary>
        protected IPAddress m_ipAddress;

        private const int PortNumber = 49280;
        /// <summary>
        /// Applied to each read, so one tick can block for up to 5 seconds waiting for a reply.
        /// </summary>
        private const int ReadTimeout = 5000; // timeout 5000msec

        /// <summary>
        /// Reply Receiver
        /// </summary>
        private IReplyReceiver m_receiver;

        /// <summary>
        /// Sent on every tick; the matching reply counts as "not finished yet".
        /// </summary>
        private const string CommandRunMode = "devstatus runmode\n";
        private const string ReplyRunMode = "OK devstatus runmode";

        /// <summary>
        /// The only reply that ends polling successfully.
        /// </summary>
        private const string ReplyUpdate = "NOTIFY event RM:FirmwareUpdateFinished";

        private const int RunModeInterval = 5000;

        private System.Timers.Timer m_runModeTimer;

        private TcpClient m_tcpClient = null;

        /// <summary>
        /// Only ever increased, so three failures in total, not three in a row, end the polling.
        /// </summary>
        private int m_retryCount;

        private bool m_disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">IP Address</param>
        public SCPReplyReceiver(IPAddress ipAddress, IReplyReceiver receiver)
        {
            m_ipAddress = ipAddress;
            m_receiver = receiver;
        }

        /// <summary>
        /// Start Receiver
        /// </summary>
        public void StartReceive()
        {
            // Calling StartReceive again reuses the existing timer and connection.
            if (m_runModeTimer == null)
            {
                m_runModeTimer = new System.Timers.Timer(RunModeInterval);
                m_runModeTimer.Elapsed += new ElapsedEventHandler(ElapsedRunModeTimer);
                m_runModeTimer.AutoReset = true;
            }

            if (m_tcpClient == null)
            {
                m_tcpClient = new System.Net.Sockets.TcpClient();
                // Connect blocks and throws to the caller if the device cannot be reached, before
                // the timer is started.
                m_tcpClient.Connect(m_ipAddress, PortNumber);
            }

            m_runModeTimer.Start();
        }

        /// <summary>
        /// Send Run Mode Check Command
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event data</param>
        private void ElapsedRunModeTimer(object sender, ElapsedEventArgs e)
        {
            // Stopped first and restarted only when polling goes on, so a slow read never overlaps
            // the next tick.
            m_runModeTimer?.Stop();
            if (m_tcpClient == null)
            {
                return;
            }

            try
            {
                NetworkStream ns = m_tcpClient.GetStream();
                ns.ReadTimeout = ReadTimeout;

                Console.Write("Send:" + m_ipAddress.ToString() + " < devstatus runmode\n");
                SendCommand(CommandRunMode, ns);

                bool find = false;
                string reply = ReadReply(ns);
                // More than one newline means several lines came in one read, so each non-empty
                // line is checked; a lone line is checked with its trailing newline, which
                // StartsWith ignores.
                if (reply.Count(c => c == '\n') > 1)
                {
                    foreach (string line in reply.Split('\n'))
                    {
                        if (line == "")
                        {
                            continue;
                        }
                        if (CheckReply(line) == true)
                        {
                            find = true;
                        }
                    }
                }
                else
                {
                    find = CheckReply(reply);
                }

                // Dropping the client without restarting the timer ends polling; any late tick
                // returns at the null check.
                if (find == true)
                {
                    m_tcpClient?.Dispose();
                    m_tcpClient = null;
                }
                else
                {
                    m_runModeTimer?.Start();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                m_retryCount++;
                if (m_retryCount < 3)
                {
                    m_runModeTimer?.Start();
                }
                else
                {
                    // An empty reply is how failure reaches the receiver.
                    m_receiver.SetReply("");
                    m_tcpClient?.Dispose();
                    m_tcpClient = null;
                }
            }
        }

        /// <summary>
        /// Read reply
        /// </summary>
        /// <param name="ns">network stream</param>
        /// <returns>reply</returns>
        private string ReadReply(NetworkStream ns)
        {
            Encoding enc = new System.Text.ASCIIEncoding();
            byte[] receiveData = new byte[1024];
            string returnString = "";
            int length;
            // A line split across reads is read on until its \n, so it is checked whole.
            do
            {
                // Read returns 0 when the peer closes the connection, which ends the loop with
                // whatever text arrived.
                length = ns.Read(receiveData, 0, receiveData.Length);
                returnString += enc.GetString(receiveData, 0, length);
            } while (length > 0 && returnString.EndsWith("\n") == false);
            return returnString;
        }

        /// <summary>
        /// Send command
        /// </summary>
        /// <param name="cmd">command</param>
        /// <param name="ns">network stream</param>
        private void SendCommand(string cmd, NetworkStream ns)
        {
            Encoding enc = new System.Text.ASCIIEncoding();
            byte[] sendData = enc.GetBytes(cmd);
            ns.Write(sendData, 0, sendData.Length);
        }

        /// <summary>
        /// Check whether string is ok or not
        /// </summary>
        /// <param name="reply">reply</param>
        /// <returns>true:found ok reply, false:not found ok reply</returns>
        private bool CheckReply(string reply)
        {
            bool found = false;
            // Case-insensitive prefix match; the whole line is passed on to the receiver.
            if (reply.StartsWith(ReplyUpdate, StringComparison.CurrentCultureIgnoreCase) == true)
            {
                m_receiver.SetReply(reply);
                found = true;
            }
            else if (reply.StartsWith(ReplyRunMode, StringComparison.CurrentCultureIgnoreCase) == true)
            {
                found = false;
            }
            else
            {
                // Unknown lines are only logged and count as not found.
                Console.WriteLine("Unknown reply:" + m_ipAddress.ToString() + " > " + reply);
            }
            return found;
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
                if (m_tcpClient != null)
                {
                    m_tcpClient.Dispose();
                    m_tcpClient = null;
                }
                if (m_runModeTimer != null)
                {
                    // Disposing a System.Timers.Timer also stops it, so no new ticks start after
                    // this.
                    m_runModeTimer.Dispose();
                    m_runModeTimer = null;
                }
            }
            m_disposed = true;
        }
    }
}
