/*
 * Sends a file's bytes to one device over UDP as TFTP-style packets and reports progress and
 * outcome through UpdateStatusChanged. SendStart sends an option packet (opcode 6) and starts an
 * asynchronous receive. Each matching ACK in ReceiveAckCallback moves m_currentBlockIndex on, and
 * SendData sends the next data packet (opcode 3) and listens again, so the transfer is a chain of
 * callbacks. A repeating timer resends the current packet when the index stops moving. After the
 * final block is acknowledged, an SCPReplyReceiver is started with this object, and SetReply turns
 * the device's notification into the final status.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Text;
using System.IO;

namespace RMBrowseTool
{
    class RMFileSender : IDisposable, IReplyReceiver, IFileSender
    {
        /// <summary>
        /// Whole file, read in the constructor; block n (from 1) covers the bytes from
        /// (n-1)*m_blockSize onward.
        /// </summary>
        protected byte[] m_sendData;
        /// <summary>
        /// Index of the packet last sent and awaited: 0 is the option packet, and 1 onward are data
        /// blocks.
        /// </summary>
        protected int m_currentBlockIndex;
        protected UdpClient m_udp;
        /// <summary>
        /// True from SendStart until the transfer finishes or fails; the timer only acts while it
        /// is set.
        /// </summary>
        protected bool m_updating;
        /// <summary>
        /// Set by the first SetReply call or on any error; later replies are then ignored.
        /// </summary>
        protected bool m_finished;
        protected bool m_error;
        protected bool m_skipped = false;
        private bool m_disposed = false;

        private const string OptionTSize = "tsize";
        private const string OptionBlksize = "blksize";
        private const string OptionTimeout = "timeout";
        private const string TimeoutValueString = "6";
        private SCPReplyReceiver m_replyReceiver;
        /// <summary>
        /// A reply must start with this prefix (ignoring case) to be parsed; its status is the text
        /// inside the first pair of double quotes.
        /// </summary>
        private const string ReplyUpdate = @"NOTIFY event RM:FirmwareUpdateFinished";
        private const int UdpReadTimeout = 5000;
        /// <summary>
        /// Index seen by the previous timer tick; m_retryCount counts resends since it last
        /// changed, and both are used only in ElapsedUdpReadTimer.
        /// </summary>
        private int m_oldBlockIndex;
        private int m_retryCount;

        /// <summary>
        /// Invoked from the receive callback and the timer's Elapsed handler, which run on pool
        /// threads, so handlers that touch UI controls must marshal to the UI thread.
        /// </summary>
        public delegate void UpdateStatusChanged(string ip, UpdateStatus status, int progress);
        protected UpdateStatusChanged m_updateStatusChanged;

        protected string m_ipAddress = "";

        protected int m_blockSize = 512;
        protected System.Timers.Timer m_timer = new System.Timers.Timer(UdpReadTimeout);
        /// <summary>
        /// Last ACK block number accepted by IsAckOK, as the 16-bit wire value. It starts at -1,
        /// which no ACK can equal, so the first ACK is never taken as a duplicate.
        /// </summary>
        int m_prevAckBlockIndex = -1;

        protected enum ACK_STATE
        {
            ACK_OK = 0,
            ACK_SKIP = 1,
            ACK_ERROR = 2,
        }

        /// <summary>
        /// If the file read or socket creation fails, m_error is set and the method returns before
        /// the timer is hooked up. m_udp stays null, so SendStart then returns false.
        /// </summary>
        public RMFileSender(string ip, int port, string filePath, int blockSize, UpdateStatusChanged updateStatusChanged)
        {
            m_updateStatusChanged = updateStatusChanged;

            m_ipAddress = ip;
            try
            {
                m_sendData = File.ReadAllBytes(filePath);
                // The client is connected to ip:port, so Send needs no endpoint.
                m_udp = new UdpClient(ip, port);
            }
            catch
            {
                m_error = true;
                return;
            }
            m_blockSize = blockSize;
            m_timer.Elapsed += ElapsedUdpReadTimer;
            m_timer.AutoReset = true;
            System.Console.WriteLine(String.Format("Create Sender:{0} blksize={1}", ip, blockSize));
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed; the socket, reply
        /// receiver and timer are released only by Dispose().
        /// </summary>
        ~RMFileSender()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_udp != null)
                {
                    m_udp.Dispose();
                    m_udp = null;
                }

                if (m_replyReceiver != null)
                {
                    m_replyReceiver.Dispose();
                    m_replyReceiver = null;
                }

                m_timer.Stop();
                m_timer.Dispose();
            }
            m_disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sends the option packet as block 0, so the first ACK expected is block 0. Returns false
        /// if construction failed or the receive cannot be started.
        /// </summary>
        public bool SendStart()
        {
            if (m_udp == null)
            {
                return false;
            }

            byte[] bytes = CreateOptionAckPacket();
            if (bytes == null)
            {
                return false;
            }

            m_udp.Send(bytes, bytes.Length);
            // Set here, so the timer also resends a lost option packet.
            m_updating = true;
            m_timer.Start();
            try
            {
                m_udp.BeginReceive(ReceiveAckCallback, m_udp);
            }
            catch (Exception e)
            {
                m_error = true;
                System.Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the packet for m_currentBlockIndex and arms one asynchronous receive for its ACK.
        /// The callback uses it to advance and the timer uses it to resend the same packet. Returns
        /// false if the socket is gone, an error is already recorded, or the send or receive throws
        /// (these two set m_error).
        /// </summary>
        protected bool SendData()
        {
            if (m_udp == null)
            {
                return false;
            }

            if (m_error)
            {
                return false;
            }

            m_updating = true;

            // Block 0 is the option packet, which the device acknowledges as block 0.
            byte[] bytes = (m_currentBlockIndex == 0) ? CreateOptionAckPacket() : CreateDataPacket(m_currentBlockIndex);
            if (bytes == null)
            {
                return false;
            }

            try
            {
                m_udp.Send(bytes, bytes.Length);
                Thread.Sleep(0);
            }
            catch
            {
                m_error = true;
                return false;
            }

            try
            {
                m_udp.BeginReceive(ReceiveAckCallback, m_udp);
            }
            catch (Exception e)
            {
                m_error = true;
                System.Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs once per received datagram on a pool thread. An ObjectDisposedException from a
        /// socket closed mid-receive ends the chain without a report; other failures report Error
        /// and close the socket.
        /// </summary>
        protected virtual void ReceiveAckCallback(IAsyncResult ar)
        {
            if (ar == null)
            {
                return;
            }

            if (m_udp == null)
            {
                return;
            }

            bool isError = false;

            try
            {
                IPEndPoint endPoint = null;
                byte[] bytes = m_udp.EndReceive(ar, ref endPoint);
                if (bytes == null)
                {
                    return;
                }

                ACK_STATE ack = IsAckOK(m_currentBlockIndex, bytes);
                if (ack == ACK_STATE.ACK_OK)
                {
                    // Example: 1000 bytes at 512 gives 1000/512+1 = 2 blocks of 512 and 488 bytes.
                    // 1024 bytes gives 3, the last carrying 0 bytes, so even an exact multiple
                    // ends with a short packet.
                    int finalBlockIndex = (m_sendData.Length / m_blockSize) + 1;
                    if (finalBlockIndex == m_currentBlockIndex)
                    {
                        // 送信がすべて完了している
                        m_timer.Stop();
                        m_updateStatusChanged(m_ipAddress, UpdateStatus.Updating, 100);
                        // No more data is sent after this point; the final status now comes only
                        // through SetReply.
                        m_replyReceiver = new SCPReplyReceiver(IPAddress.Parse(m_ipAddress), this);
                        m_replyReceiver.StartReceive();
                    }
                    else
                    {
                        // 次のブロックを送信する
                        m_currentBlockIndex++;
                        if (SendData())
                        {
                            // Progress is the index just sent over the final index. Sending block
                            // 1 of 2 reports 50, and sending block 2 of 2 already reports 100.
                            float progress = ((float)m_currentBlockIndex / finalBlockIndex) * 100;
                            m_updateStatusChanged(m_ipAddress, UpdateStatus.Updating, (int)progress);
                        }
                        else
                        {
                            isError = true;
                        }
                    }
                }
                else if (ack == ACK_STATE.ACK_SKIP)
                {
                    // A repeated ACK for the previous block is ignored, and the current block is
                    // still awaited with a fresh receive.
                    m_udp.BeginReceive(ReceiveAckCallback, m_udp);
                }
                else
                {
                    // 送信ブロックとACK番号が正しくないのでエラーにする
                    isError = true;
                }
            }
            catch (System.ObjectDisposedException)
            {
                // 通信中止
            }
            catch
            {
                isError = true;
            }

            if (isError)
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

        public bool IsFinished()
        {
            return m_finished;
        }

        public bool HasError()
        {
            return m_error;
        }

        public bool IsUpdating()
        {
            return m_updating;
        }

        /// <summary>
        /// Returns null for an index past the final block, which SendData treats as failure.
        /// </summary>
        private byte[] CreateDataPacket(int blockNumber)
        {
            int finalBlockIndex = (m_sendData.Length / m_blockSize) + 1;
            if (blockNumber > finalBlockIndex)
            {
                return null;
            }

            // Every block but the last is full; the last carries Length % m_blockSize bytes,
            // possibly zero.
            int sendDataSize = (blockNumber != finalBlockIndex) ? m_blockSize : m_sendData.Length % m_blockSize;
            int packetLength = sendDataSize + 2 + 2;

            byte[] bytes = new byte[packetLength];
            bytes[0] = 0;
            bytes[1] = 3;

            // Block numbers are 16 bits on the wire and wrap: block 65537 goes out as 0x0001,
            // matching the modulo in IsAckOK.
            if (blockNumber > 65535)
            {
                int k = blockNumber % 65536;
                bytes[2] = (byte)(k / 256);
                bytes[3] = (byte)(k % 256);
            }
            else
            {
                bytes[2] = (byte)(blockNumber / 256);
                bytes[3] = (byte)(blockNumber % 256);
            }

            // With 512-byte blocks, block 1 starts at byte 0 and block 3 at 1024.
            int pos = (blockNumber - 1) * m_blockSize;
            for (int i = 0; i < sendDataSize; i++)
            {
                bytes[i + 4] = m_sendData[pos + i];
            }

            return bytes;
        }

        /// <summary>
        /// Accepts only a 4-byte packet with opcode 4 whose block number equals blockNumber modulo
        /// 65536. A mismatching ACK equal to the last accepted one gives SKIP, and any other
        /// mismatch gives ERROR.
        /// </summary>
        protected ACK_STATE IsAckOK(int blockNumber, byte[] bytes)
        {
            if (bytes.Length != 4)
            {
                //ACKパケットのサイズが正しくない
                return ACK_STATE.ACK_ERROR;
            }

            //ACKパケットのOpcodeが正しくない
            if (bytes[0] * 256 + bytes[1] != 4)
            {
                return ACK_STATE.ACK_ERROR;
            }

            int ackBlockIndex = bytes[2] * 256 + bytes[3];
            //送信したブロック番号とは異なる応答が来た
            if (blockNumber % 65536 != ackBlockIndex)
            {
                if (m_prevAckBlockIndex == ackBlockIndex)
                {
                    // 前回の応答が異なるブロック番号で重複して帰ってきた場合はSKIPを返す
                    // これはこの応答が余分に来たものとして判断するため
                    return ACK_STATE.ACK_SKIP;
                }
                return ACK_STATE.ACK_ERROR;
            }
            m_prevAckBlockIndex = ackBlockIndex;

            return ACK_STATE.ACK_OK;
        }

        /// <summary>
        /// Builds opcode 6 followed by ASCII name/value pairs for tsize, blksize and timeout. Each
        /// string ends in a zero byte, left from the new array because start moves one past each
        /// string. For 1000 bytes at 512 the packet is 2+6+5+8+4+8+2 = 35 bytes.
        /// </summary>
        private byte[] CreateOptionAckPacket()
        {
            byte[] opcodeBytes = new byte[2];
            opcodeBytes[0] = 0x00;
            opcodeBytes[1] = 0x06;

            System.Text.Encoding ascii = System.Text.Encoding.ASCII;
            byte[] tSizeBytes = ascii.GetBytes(OptionTSize);
            byte[] tSizeValueBytes = ascii.GetBytes(m_sendData.Length.ToString());
            byte[] blksizeBytes = ascii.GetBytes(OptionBlksize);
            byte[] blksizeValueBytes = ascii.GetBytes(m_blockSize.ToString());
            byte[] timeoutBytes = ascii.GetBytes(OptionTimeout);
            byte[] timeoutValueBytes = ascii.GetBytes(TimeoutValueString);

            byte[] bytes = new byte[opcodeBytes.Length + tSizeBytes.Length + 1 + tSizeValueBytes.Length + 1
                                                + blksizeBytes.Length + 1 + blksizeValueBytes.Length + 1
                                                + timeoutBytes.Length + 1 + timeoutValueBytes.Length + 1];

            int start = 0;
            CopyBytes(ref opcodeBytes, ref bytes, start);
            start += opcodeBytes.Length;
            CopyBytes(ref tSizeBytes, ref bytes, start);
            start += tSizeBytes.Length + 1;
            CopyBytes(ref tSizeValueBytes, ref bytes, start);
            start += tSizeValueBytes.Length + 1;
            CopyBytes(ref blksizeBytes, ref bytes, start);
            start += blksizeBytes.Length + 1;
            CopyBytes(ref blksizeValueBytes, ref bytes, start);
            start += blksizeValueBytes.Length + 1;
            CopyBytes(ref timeoutBytes, ref bytes, start);
            start += timeoutBytes.Length + 1;
            CopyBytes(ref timeoutValueBytes, ref bytes, start);

            return bytes;
        }

        private void CopyBytes(ref byte[] src, ref byte[] dst, int start)
        {
            for (int i = 0; i < src.Length; ++i)
            {
                dst[start + i] = src[i];
            }
        }

        /// <summary>
        /// Only the first call has effect, and it ends the transfer. "succeeded" gives Success,
        /// "failed" gives Failed and sets m_error, "skipped" gives Skip and sets m_skipped. Any
        /// other status, or a reply without the prefix, gives Error.
        /// </summary>
        public void SetReply(string reply)
        {
            if (m_finished)
            {
                return;
            }

            m_finished = true;
            m_updating = false;
            if (reply.StartsWith(ReplyUpdate, StringComparison.CurrentCultureIgnoreCase))
            {
                string status = reply.Split('\"')[1];
                if (status == "succeeded")
                {
                    m_updateStatusChanged(m_ipAddress, UpdateStatus.Success, 0);
                }
                else if (status == "failed")
                {
                    m_error = true;
                    m_updateStatusChanged(m_ipAddress, UpdateStatus.Failed, 0);
                }
                else if (status == "skipped")
                {
                    this.m_skipped = true;
                    m_updateStatusChanged(m_ipAddress, UpdateStatus.Skip, 0);
                }
                else
                {
                    m_error = true;
                    m_updateStatusChanged(m_ipAddress, UpdateStatus.Error, 0);
                }
            }
            else
            {
                m_error = true;
                m_updateStatusChanged(m_ipAddress, UpdateStatus.Error, 0);
            }
        }

        private void ElapsedUdpReadTimer(object sender, ElapsedEventArgs e)
        {
            // m_updating is first set by SendStart, so the option packet is retried as the data
            // blocks are.
            if (m_updating && !m_error)
            {
                // Retry count: a tick that sees a changed index only records it, and each later
                // unchanged tick resends. At 5000 ms per tick, the error comes 20 to 25 s after
                // the last progress, or at once when a resend fails.
                if (m_currentBlockIndex == m_oldBlockIndex)
                {
                    // Each resend goes through SendData, which also arms another receive. A failed
                    // resend, or the fourth tick with no progress, reports Error and closes the
                    // socket.
                    if (m_retryCount < 3 && SendData())
                    {
                        m_retryCount++;
                    }
                    else
                    {
                        m_timer.Stop();
                        m_error = true;
                        m_finished = true;
                        m_updating = false;
                        m_updateStatusChanged(m_ipAddress, UpdateStatus.Error, 0);
                        try
                        {
                            m_udp.Close();
                        }
                        catch
                        {

                        }
                    }
                }
                else
                {
                    // Progress was made since the last tick, so the retry budget starts over.
                    m_oldBlockIndex = m_currentBlockIndex;
                    m_retryCount = 0;
                }
            }
        }

        /// <summary>
        /// Returns false once finished, or as soon as the index reaches the final block (from when
        /// the last block is sent); otherwise true.
        /// </summary>
        public bool IsSending()
        {
            if (m_finished)
            {
                return false;
            }

            int finalBlockIndex = (m_sendData.Length / m_blockSize) + 1;
            if (finalBlockIndex == m_currentBlockIndex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only after a reply whose status was "skipped".
        /// </summary>
        public bool IsSkipped()
        {
            return m_skipped;
        }
    }
}
