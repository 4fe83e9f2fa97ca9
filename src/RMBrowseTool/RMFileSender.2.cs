/*
 * Sends a file to one device over UDP in numbered blocks, each sent only after the device
 * acknowledges the one before. Start reads the whole file, sends an option packet and waits for a
 * packet with opcode 6. When that packet arrives, the socket is reconnected to its sender and
 * block 1 goes out. ReceiveAckCallback then advances block by block, and a 10-second timer resends
 * the current block. Alongside this, a keep-alive timer pings the device, a monitoring RMWAPECHO
 * reports start and completion through UpdateStarted and UpdateCompleted, and a 30-second watchdog
 * gives up after three ticks. The flags m_updating, m_error and m_finished are shared by the
 * socket callbacks and timer threads, and once set they stop later handlers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RMBrowseTool
{
    /// <summary>
    /// Class for Writing FW to RM devices
    /// </summary>
    class RMFileSender : IDisposable
    {
        /// <summary>
        /// ACK States
        /// </summary>
        protected enum ACK_STATE
        {
            /// <summary>
            /// IsAckOK returns ACK_OK when an ack carries the expected block number and ACK_SKIP
            /// when it carries the number just before it (the previous block acknowledged again).
            /// It returns ACK_ERROR for anything else, including a packet of the wrong length or
            /// opcode.
            /// </summary>
            ACK_OK,
            ACK_SKIP,
            ACK_ERROR
        }

        protected IPAddress m_ipAddress; // destination IP
        protected int m_portNumber; // destination port number
        protected string m_filePath; // Send File

        protected byte[] m_sendData;
        /// <summary>
        /// Zero-based index of the block in flight; the number written into the data packet and
        /// expected back in its ack is this index plus one.
        /// </summary>
        protected int m_currentBlockIndex;
        /// <summary>
        /// Bytes per data block: the file is cut at multiples of it, and the last block carries the
        /// remainder, which can be zero bytes.
        /// </summary>
        protected int m_blockSize;

        /// <summary>
        /// Connected first to the configured device port, then reconnected to whichever endpoint
        /// sent the opcode 6 packet; Dispose sets it to null, which makes the receive callbacks
        /// return at their null check.
        /// </summary>
        protected UdpClient m_udp;

        private System.Timers.Timer m_keepAliveTimer;
        /// <summary>
        /// Keep-alive period in milliseconds; each tick sends one echo through a new RMWAPECHO.
        /// </summary>
        private const double m_keepAliveInterval = 2500.0;
        /// <summary>
        /// Timeout handed to each keep-alive RMWAPECHO.
        /// </summary>
        private const int KeepAliveTimeout = 15000; // timeout 15000msec

        /// <summary>
        /// Socket of the monitoring RMWAPECHO, held only so UpdateCompleted and Dispose can close
        /// it.
        /// </summary>
        protected UdpClient m_udpMon;

        /// <summary>
        /// Written and read from socket callbacks and timer threads without a lock. Once m_error or
        /// m_finished is true, each timer handler stops its own timer on its next tick.
        /// </summary>
        protected bool m_updating;
        protected bool m_error;
        protected bool m_finished;

        private System.Timers.Timer m_respTimer;
        /// <summary>
        /// Watchdog period; ElapsedRespTimer gives up on the third tick, so 90 seconds without a
        /// reset ends the update with an error.
        /// </summary>
        private const double m_respInterval = 30000.0; // 30 sec

        /// <summary>
        /// Watchdog ticks since the last reset; UpdateStarted and KeepAlive set it back to zero.
        /// </summary>
        private int m_retry_count = 0;

        /// <summary>
        /// Invoked from timer and socket callback threads, so the receiver cannot assume it runs on
        /// the UI thread.
        /// </summary>
        public delegate void UpdateStatusChanged(IPAddress ipAddress, UpdateStatus status, int percent);
        /// <summary>
        /// Callback function for update status
        /// </summary>
        protected UpdateStatusChanged m_updateStatusChanged;

        private bool m_disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="port">Port number</param>
        /// <param name="filePath">File path of update file</param>
        /// <param name="blockSize">Block size</param>
        /// <param name="updateStatusChanged">Callback function for update status</param>
        public RMFileSender(string ip, int port, string filePath, int blockSize, UpdateStatusChanged updateStatusChanged)
        {
            // IPAddress.Parse throws on text that is not an address, so a bad address fails here,
            // before any socket or timer exists.
            m_ipAddress = IPAddress.Parse(ip);
            m_portNumber = port;
            m_filePath = filePath;
            m_blockSize = blockSize;
            m_updateStatusChanged = updateStatusChanged;
        }

        /// <summary>
        /// Start sender
        /// </summary>
        public void Start()
        {
            m_currentBlockIndex = 0;
            // The whole file is held in memory for the transfer; a read failure throws to the
            // caller of Start before any socket is opened.
            m_sendData = System.IO.File.ReadAllBytes(m_filePath);

            var endPoint = new IPEndPoint(m_ipAddress, m_portNumber);
            m_udp = new UdpClient();
            m_udp.Connect(endPoint);

            var localPoint = (IPEndPoint)(m_udp.Client.LocalEndPoint);
            var localPort = localPoint.Port;

            // BlockSizeOption divides the file length, so m_sendData must be loaded before these
            // options are built.
            var bs = BlockSizeOption();
            var tsize = TransferSizeOption(m_sendData.Length);
            var option = OackBytes(bs, tsize);

            // Set before anything is sent, because UpdateCompleted ignores completions while this
            // flag is false.
            m_updating = true; // Update has started
            m_udp.Send(option, option.Length);

            // Wait update request from target device.
            m_udp.BeginReceive(new AsyncCallback(WaitUpdateRequestCallback), m_udp);

            // Start timer for client that is not surely OS.
            m_keepAliveTimer = new System.Timers.Timer(m_keepAliveInterval);
            // The keep-alive runs from Start, not from the device's request, so the device is
            // pinged even while the first packet is awaited.
            m_keepAliveTimer.Elapsed += new System.Timers.ElapsedEventHandler(KeepAlive);
            m_keepAliveTimer.AutoReset = true;
            m_keepAliveTimer.Start();

            // The monitor's completion and start notices arrive through UpdateCompleted and
            // UpdateStarted; its socket is kept so it can be closed later.
            RMWAPECHO echo = new RMWAPECHO(m_ipAddress, UpdateCompleted, UpdateStarted);
            m_udpMon = echo.GetUpdClient();
            echo.Start();

            // The watchdog counts up unless UpdateStarted or KeepAlive stops it and resets the
            // count.
            m_respTimer = new System.Timers.Timer(m_respInterval); // 30sec
            m_respTimer.Elapsed += new System.Timers.ElapsedEventHandler(ElapsedRespTimer);
            m_respTimer.AutoReset = true;
            m_respTimer.Start();
        }

        /// <summary>
        /// Called when request packet received from client
        /// </summary>
        /// <param name="ar">Async status</param>
        private void WaitUpdateRequestCallback(IAsyncResult ar)
        {
            if (ar == null)
            {
                return;
            }
            // Dispose sets m_udp to null, so a receive completing after disposal does nothing.
            if (m_udp == null)
            {
                return;
            }

            bool error = false;
            try
            {
                IPEndPoint endPoint = null;
                // EndReceive fills endPoint with the sender's address and port, which the
                // reconnect below relies on.
                byte[] requestData = m_udp.EndReceive(ar, ref endPoint);
                if (requestData == null)
                {
                    error = true;
                }
                else
                {
                    RequestPacket packet = new RequestPacket(requestData);

                    // RequestPacket reads the opcode from the first two bytes, high byte first;
                    // opcode 6 is the device accepting the transfer.
                    if (packet.OpCode == 6)
                    {
                        // Later sends, meaning all data blocks, go to the endpoint the request
                        // came from, which can differ from the port the option packet went to.
                        m_udp.Connect(endPoint);

                        // Start timer for update success check.
                        m_timer = new System.Timers.Timer(m_timerInterval);
                        m_timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                        m_timer.AutoReset = true;
                        // m_timer exists only from this point, which is why the other handlers
                        // check it for null or only touch it after a request arrived.
                        m_timer.Start();

                        // Both flags are cleared before the first block, so the timers treat the
                        // transfer as live.
                        m_finished = false;
                        m_error = false;

                        // m_currentBlockIndex is still 0 from Start, so this sends block number 1.
                        if (SendData())
                        {
                            // Wait ack
                            m_udp.BeginReceive(new AsyncCallback(ReceiveAckCallback), m_udp);
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    else
                    {
                        // Any other opcode is ignored and the wait for the request starts again.
                        m_udp.BeginReceive(new AsyncCallback(WaitUpdateRequestCallback), m_udp);
                    }
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch
            {
                // Any exception other than ObjectDisposedException counts as a failure;
                // ObjectDisposedException ends the callback without reporting an error.
                error = true;
            }
            if (error)
            {
                m_error = true;
                m_finished = true;
                m_updating = false;
                try
                {
                    // A throwing status callback is swallowed so the socket below is still closed.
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

        protected System.Timers.Timer m_timer;
        private const double m_timerInterval = 10000.0;

        /// <summary>
        /// Static, so shared by every RMFileSender instance: while one instance's tick is sending,
        /// ticks of the others return without resending.
        /// </summary>
        private static bool m_timerProcessing;
        private static object m_timerLock = new object();

        /// <summary>
        /// TIme out handler
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // A finished or failed transfer stops this timer from its own tick.
            if (m_error == true || m_finished == true)
            {
                m_timer.Stop();
                return;
            }

            // The lock covers only the check-and-set of the flag, so two overlapping ticks cannot
            // both resend.
            lock(m_timerLock)
            {
                if (m_timerProcessing == true)
                {
                    return;
                }
                m_timerProcessing = true;
            }

            bool error = true;
            try
            {
                // Resends the current block unchanged; SendData returns true unless it throws, so
                // only an exception marks the transfer failed.
                SendData();
                error = false;
            }
            catch
            {
            }
            m_timerProcessing = false;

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

        /// <summary>
        /// Called when packet received from client
        /// </summary>
        /// <param name="ar">Async status</param>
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

            bool error = false;
            try
            {
                IPEndPoint endPoint = null;
                byte[] ackData = m_udp.EndReceive(ar, ref endPoint);
                if (ackData == null)
                {
                    // An empty result ends this callback without arming another receive.
                    return;
                }
                // Index n goes out as block n + 1, so that is the number its ack carries.
                var ack = IsAckOK(m_currentBlockIndex + 1, ackData);
                if (ack == ACK_STATE.ACK_OK)
                {
                    // For example, a 2048-byte file with 512-byte blocks gives 2048 / 512 + 1 = 5,
                    // the number of the last (here empty) block.
                    var endOfBlock = (m_sendData.Length / m_blockSize) + 1;
                    if (endOfBlock == m_currentBlockIndex + 1)
                    {
                        // After the last ack, resending stops and SendFinish is reported. No
                        // further receive is armed; the socket stays open until UpdateCompleted or
                        // Dispose closes it.
                        m_timer.Stop();
                        m_finished = true;
                        m_updating = false;
                        m_updateStatusChanged(m_ipAddress, UpdateStatus.SendFinish, 100);
                    }
                    else
                    {
                        m_currentBlockIndex++;
                        // This is reported before the block goes out, whose ack may bring the
                        // final status at once, and even when the send fails, with the Error
                        // status following below. For example, index 1 of 4 reports 25.
                        float percent = ((((float)m_currentBlockIndex) / ((float)endOfBlock)) * 100.0f);
                        m_updateStatusChanged(m_ipAddress, UpdateStatus.Updating, (int)percent);
                        if (SendData())
                        {
                            // Wait Ack
                            m_udp.BeginReceive(new AsyncCallback(ReceiveAckCallback), m_udp);
                        }
                        else
                        {
                            error = true;
                        }
                    }
                }
                else if (ack == ACK_STATE.ACK_SKIP)
                {
                    // The previous block's ack arriving again only re-arms the receive; the
                    // retransmit timer is what resends the current block.
                    m_udp.BeginReceive(new AsyncCallback(ReceiveAckCallback), m_udp);
                }
                else
                {
                    // An ack with any other number, or a malformed packet, fails the whole
                    // transfer.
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

        /// <summary>
        /// Send data at this time
        /// </summary>
        /// <returns>true:sending success, false; sending failure</returns>
        protected bool SendData()
        {
            byte[] sendBytes;
            int length;
            // With 512-byte blocks, index 1 starts at byte 512 and copies bytes 512 to 1023.
            int startIndex = m_currentBlockIndex * m_blockSize;
            if ((startIndex + m_blockSize) > m_sendData.Length)
            {
                // The short last block: for a 2048-byte file at index 4, startIndex is 2048, so
                // length is 0 and only the 4-byte header goes out.
                length = m_sendData.Length - startIndex;
                sendBytes = new byte[length + 4];
                Array.Copy(m_sendData, startIndex, sendBytes, 4, length);
            }
            else
            {
                length = m_blockSize;
                sendBytes = new byte[length + 4];
                Array.Copy(m_sendData, startIndex, sendBytes, 4, m_blockSize);
            }

            byte[] index = BitConverter.GetBytes(m_currentBlockIndex + 1);
            Array.Reverse(index);

            // The header is opcode bytes 0 and 3, then the low two bytes of the big-endian block
            // number. Data starts at offset 4.
            byte[] header = { 0, 3, index[2], index[3] };
            header.CopyTo(sendBytes, 0);

            // Sends exactly the header plus this block's data bytes.
            m_udp.Send(sendBytes, length + 4);

            return true;
        }

        /// <summary>
        /// Create request packet
        /// </summary>
        /// <returns>Created packet</returns>
        byte[] OackBytes(byte[] bs, byte[] tsize)
        {
            // Layout is bytes 0 and 6, then the block-size option, then the transfer-size option;
            // the two bytes after these stay zero.
            byte[] bytes = new byte[4 + bs.Length + tsize.Length];
            byte[] header = { 0, 6 };
            header.CopyTo(bytes, 0);
            bs.CopyTo(bytes, 2);
            tsize.CopyTo(bytes, 2 + bs.Length);
            return bytes;
        }

        /// <summary>
        /// Create block size option
        /// </summary>
        /// <returns>Created block size option packet</returns>
        byte[] BlockSizeOption()
        {
            // This is the file length divided by m_blockSize, e.g. 2048 / 512 = 4, turned into
            // four bytes in BitConverter's host byte order.
            var blockSize = m_sendData.Length / m_blockSize;

            return OptionBytes("blksize", BitConverter.GetBytes(blockSize));
        }

        /// <summary>
        /// Create transfer size option
        /// </summary>
        /// <param name="totalBytes">Send buffer size</param>
        /// <returns>Created transfer size option packet</returns>
        byte[] TransferSizeOption(int totalBytes)
        {
            byte[] result = { 0, 0, 0, 10 };
            return OptionBytes("tsize", result);
        }

        /// <summary>
        /// Create option packet
        /// </summary>
        /// <param name="name">Tag name</param>
        /// <param name="bytes">Size value</param>
        /// <returns>Created option packet</returns>
        byte[] OptionBytes(string name, byte[] bytes)
        {
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(name);
            // Layout is two zero bytes, the value, two zero bytes, then the ASCII name; for
            // "blksize" with a 4-byte value, 2 + 4 + 2 + 7 = 15 bytes.
            var result = new byte[2 + bytes.Length + 2 + nameBytes.Length];

            byte[] preHedder = { 0, 0 };
            preHedder.CopyTo(result, 0);
            bytes.CopyTo(result, 2);
            preHedder.CopyTo(result, 2 + bytes.Length);
            nameBytes.CopyTo(result, 4 + bytes.Length);

            return result;
        }

        /// <summary>
        /// Block correctness check
        /// </summary>
        /// <param name="blockNumber">Block number</param>
        /// <param name="response">Response packet received from client</param>
        /// <returns>true:correct, false:incorrect</returns>
        protected ACK_STATE IsAckOK(int blockNumber, byte[] response)
        {
            // Only 4-byte packets are judged at all; anything longer or shorter is an error.
            if (response.Length != 4)
            {
                return ACK_STATE.ACK_ERROR;
            }
            // Bytes are 0 to 255, so this sum is 4 only for bytes 0 and 4.
            var action = response[0] * 100 + response[1];
            if (action != 4)
            {
                return ACK_STATE.ACK_ERROR;
            }

            // Reading, converting back and reversing swaps the two bytes from host order. On a
            // little-endian host, bytes 0 and 5 give 5.
            var ack = BitConverter.ToInt16(response, 2);
            var ackBytes = BitConverter.GetBytes(ack);
            Array.Reverse(ackBytes);
            var valAck = BitConverter.ToInt16(ackBytes, 0);

            // Expecting block 5: an ack of 5 gives ACK_OK, 4 gives ACK_SKIP, and 3 or 6 gives
            // ACK_ERROR.
            if (valAck == blockNumber)
            {
                return ACK_STATE.ACK_OK;
            }
            else if (valAck == (blockNumber - 1))
            {
                return ACK_STATE.ACK_SKIP;
            }
            else
            {
                return ACK_STATE.ACK_ERROR;
            }
        }

        /// <summary>
        /// Called when update completed
        /// </summary>
        /// <param name="success">true:update success</param>
        private void UpdateCompleted(bool success)
        {
            // m_timer exists only once the device's request came, and none exist after Dispose.
            m_timer?.Stop();
            // Returns when no update is in progress, which includes after the last ack, after an
            // error and after an earlier completion.
            if (m_updating == false)
            {
                return;
            }

            m_respTimer?.Stop();
            try
            {
                // Each close is wrapped separately, so one failure does not keep the others from
                // running.
                m_keepAliveTimer.Stop();
            }
            catch
            {
            }
            try
            {
                m_udpMon.Close();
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
            m_updating = false;

            UpdateStatus status = UpdateStatus.Error;
            if (success == true)
            {
                status = UpdateStatus.Success;
            }
            // The final status always carries 100, for success and failure alike.
            part_UpdateCompleted(status, 100);
        }

        /// <summary>
        /// Called when update started
        /// </summary>
        private void UpdateStarted()
        {
            // The device's start notice counts only while the transfer is still live.
            if (m_error == true || m_finished == true)
            {
                return;
            }
            // The start notice is the sign of life the watchdog waits for, so it is stopped and
            // its count cleared.
            m_respTimer?.Stop();
            m_retry_count = 0;

        }

        /// <summary>
        /// Apply update status notified from client
        /// </summary>
        /// <param name="status">Update status</param>
        /// <param name="percent">Progress percentage (0-100)</param>
        private void part_UpdateCompleted(UpdateStatus status, int percent)
        {
            try
            {
                // Exceptions from the status callback are swallowed so they never reach the
                // monitor's thread.
                m_updateStatusChanged(m_ipAddress, status, percent);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keep alive timer handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void KeepAlive(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Once the transfer has ended, the keep-alive stops itself from its own tick.
            if (m_error == true || m_finished == true)
            {
                m_keepAliveTimer.Stop();
                return;
            }

            try
            {
                RMWAPECHO echo = new RMWAPECHO(m_ipAddress, null, null, KeepAliveTimeout);
                // The echo runs on the thread pool without being awaited, so this tick never waits
                // up to KeepAliveTimeout.
                Task.Run(() => echo.SendSync());
                // This runs whether or not the echo gets an answer; the first tick, after 2.5
                // seconds, already stops the 30-second watchdog.
                m_respTimer.Stop();
                m_retry_count = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Abandon timer handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ElapsedRespTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (m_error == true || m_finished == true)
            {
                m_respTimer.Stop();
                return;
            }

            m_retry_count++;
            // The third tick in a row, about 90 seconds, fails the update.
            if (m_retry_count >= 3)
            {
                m_respTimer.Stop();
                m_error = true;
                m_finished = true;
                m_updating = false;
                // Unlike the other error paths, this one neither guards the callback nor closes
                // the sockets.
                m_updateStatusChanged(m_ipAddress, UpdateStatus.Error, 0);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_keepAliveTimer != null)
                {
                    m_keepAliveTimer.Stop();
                    m_keepAliveTimer.Dispose();
                    m_keepAliveTimer = null;
                }
                if (m_timer != null)
                {
                    m_timer.Stop();
                    m_timer.Dispose();
                    m_timer = null;
                }
                if (m_respTimer != null)
                {
                    m_respTimer.Stop();
                    m_respTimer.Dispose();
                    m_respTimer = null;
                }

                if (m_udp != null)
                {
                    // Setting the socket to null makes late receive callbacks return at their null
                    // check.
                    m_udp.Close();
                    m_udp = null;
                }

                if (m_udpMon != null)
                {
                    m_udpMon.Close();
                    m_udpMon = null;
                }

                if (m_sendData != null)
                {
                    m_sendData = null;
                }
            }
            m_disposed = true;
        }
    }
}
