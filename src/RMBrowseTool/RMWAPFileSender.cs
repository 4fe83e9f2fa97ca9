using System;
using System.Net;

namespace RMBrowseTool
{
    /// <summary>
    /// Class for Writing FW to RM-WAP
    /// </summary>
    class RMWAPFileSender : RMFileSender
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="port">Port number</param>
        /// <param name="filePath">File path of update file</param>
        /// <param name="blockSize">Block size</param>
        /// <param name="updateStatusChanged">Callback function for update status</param>
        public RMWAPFileSender(string ip, int port, string filePath, int blockSize, UpdateStatusChanged updateStatusChanged)
            : base(ip, port, filePath, blockSize, updateStatusChanged)
        {
        }

        /// <summary>
        /// Called when packet received from client
        /// </summary>
        /// <param name="ar">Async status</param>
        protected override void ReceiveAckCallback(IAsyncResult ar)
        {
            if (ar == null)
            {
                return;
            }
            if (m_udp == null)
            {
                return;
            }

            // An ObjectDisposedException means the socket was closed elsewhere, and the callback
            // then ends without reporting an error.
            bool error = false;
            try
            {
                IPEndPoint endPoint = null;
                byte[] ackData = m_udp.EndReceive(ar, ref endPoint);
                if (ackData == null)
                {
                    return;
                }
                var ack = IsAckOK(m_currentBlockIndex, ackData);
                if (ack == ACK_STATE.ACK_OK)
                {
                    // For example, a 1000-byte file with 512-byte blocks gives 1000 / 512 + 1 = 2.
                    var endOfBlock = (m_sendData.Length / m_blockSize) + 1;
                    if (endOfBlock == m_currentBlockIndex)
                    {
                        m_timer.Stop();
                        m_finished = true;
                        m_updating = false;
                        m_updateStatusChanged(m_ipAddress, UpdateStatus.SendFinish, 100);
                    }
                    else
                    {
                        m_currentBlockIndex++;
                        // Progress is reported before the next block is sent: the block's ack,
                        // and with the last one the final status, can come on another thread as
                        // soon as it goes out. For example, index 1 of an end count of 2 reports 50.
                        float percent = ((float)m_currentBlockIndex / endOfBlock) * 100.0f;
                        m_updateStatusChanged(m_ipAddress, UpdateStatus.Updating, (int)percent);
                        if (!SendData())
                        {
                            error = true;
                        }
                    }
                }
                else if (ack == ACK_STATE.ACK_SKIP)
                {
                    // An ack for the previous block is a duplicate. It is passed over by listening
                    // again without resending.
                    m_udp.BeginReceive(new AsyncCallback(ReceiveAckCallback), m_udp);
                }
                else
                {
                    error = true;
                }

            }
            catch (System.ObjectDisposedException)
            {
            }
            catch
            {
                error = true;
            }

            // The timer is stopped and finished is set so the timer handlers stop too. The
            // callback and the close are guarded separately, so a throwing status handler cannot
            // keep the socket open.
            if (error)
            {
                m_timer.Stop();
                m_error = true;
                m_finished = true;
                m_updating = false;
                try
                {
                    m_updateStatusChanged(m_ipAddress, UpdateStatus.Error, 0);
                }
                catch
                {
                }
                try
                {
                    m_udp.Close();
                }
                catch
                {
                }
            }
        }
    }
}
