using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Timers;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RMBrowseTool
{
    /// <summary>
    /// Finds devices by sending one directed-broadcast request and turning each response into a
    /// DeviceInfo raised through DetectedDevice. The socket callback only queues datagrams. A
    /// single worker thread does the per-device TCP queries, so receiving never waits on them.
    /// </summary>
    internal class DeviceDetector : IDisposable 
    {
        private UdpClient m_udpClient = null;
        /// <summary>
        /// The receive callback fills this queue and ProcReceivedData drains it on the worker
        /// thread. It is a concurrent queue because the two run on different threads.
        /// </summary>
        private ConcurrentQueue<byte[]> m_receivedData = new ConcurrentQueue<byte[]>();
        private bool m_disposed = false;

        private const int PortNumber = 54330;
        private Thread m_thread = null;
        private CancellationTokenSource m_cancellationToken = null;

        private System.Timers.Timer m_detectCancelTimer = null;
        /// <summary>
        /// Milliseconds after the last SendRequest before the worker stops and the socket closes. A
        /// SendRequest made while the timer runs restarts the full 5000 ms.
        /// </summary>
        private const int DetectCancelTime = 5000;


        /// <summary>
        /// Keyed by serial number. Slot 0 holds the first RM-CR response for that serial and slot 1
        /// the latest later one.
        /// </summary>
        private Dictionary<string, DeviceInfo[]> m_rmcrDic = new Dictionary<string, DeviceInfo[]>();
        // The worker, the delay timers and SendRequest use m_rmcrDic, so each locks it.

        internal event DetectedDeviceEventHandler DetectedDevice = null;
        internal delegate void DetectedDeviceEventHandler(DeviceInfo info);

        public DeviceDetector()
        {
        }

        /// <summary>
        /// Socket callback that queues the datagram and arms the next receive. A failed EndReceive
        /// is swallowed so the next receive is still started. Once the client is set to null, the
        /// `?.` stops re-arming.
        /// </summary>
        private void Received(IAsyncResult ar)
        {
            if (!ar.IsCompleted)
            {
                return;
            }

            try
            {
                // EndReceive fills this with the sender's endpoint. Only the payload is kept.
                IPEndPoint endPoint = null; // Any
                byte[] data = m_udpClient.EndReceive(ar, ref endPoint);
                m_receivedData.Enqueue(data);
            }
            catch
            {
            }

            try
            {
                m_udpClient?.BeginReceive(Received, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Worker loop that runs until the token is cancelled, polling the queue without waiting.
        /// Only responses that carry an IP address and an accepted model are queried over TCP.
        /// </summary>
        public void ProcReceivedData()
        {
            // This round's token: a SendRequest made while the round ends gives the next round
            // a token of its own.
            CancellationToken token = m_cancellationToken.Token;
            while (true)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                if (!m_receivedData.IsEmpty)
                {
                    byte[] data = null;
                    if (m_receivedData.TryDequeue(out data))
                    {
                        YSDPPacket packet = new YSDPPacket();
                        if (packet.FromData(data))
                        {
                            if (packet.IsResponse())
                            {
                                if (packet.GetIPAddress() != "")
                                {
                                    if (isValidModel(packet.GetModelName()))
                                    {
                                        // The query is synchronous, so devices are queried one at
                                        // a time in queue order.
                                        using (DeviceInfoReceiver receiver = new DeviceInfoReceiver(IPAddress.Parse(packet.GetIPAddress())))
                                        {
                                            receiver.StartReceiveInfo();

                                            if ( receiver.HasError() )
                                            {
                                                // A failed query puts the same packet back at the
                                                // tail of the queue. It is retried after everything
                                                // already queued, and keeps being retried until the
                                                // detect timer cancels the loop.
                                                m_receivedData.Enqueue(data);
                                                Console.WriteLine("Retry:" + packet.GetIPAddress());
                                                continue;
                                            }

                                            DeviceInfo info = new DeviceInfo();
                                            info.MakerName = packet.GetMakerName();
                                            info.ModelName = packet.GetModelName();
                                            info.MacAddress = packet.GetMacAddress();
                                            info.IPAddress = packet.GetIPAddress();

                                            info.ID = receiver.GetDeviceID();
                                            info.Label = receiver.GetDeviceLabel();
                                            info.FirmVer = receiver.GetFirmVersion();
                                            info.SerialNo = receiver.GetSerialNo();
                                            info.SearchType = DeviceInfo.DeviceSearchType.YSDP;

                                            // The PC address is the local address the UDP socket
                                            // is bound to, which is the ip passed to SendRequest.
                                            lock (this)
                                            {
                                                IPEndPoint pcEnd = m_udpClient.Client.LocalEndPoint as IPEndPoint;
                                                info.PCAddress = pcEnd.Address.ToString();
                                            }

                                            // RM-CR check
                                            if (info.ModelName.StartsWith("RM-CR", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // RM-CR devices are not raised here. CheckRMCRDevice
                                                // decides which of the responses sharing a serial
                                                // number is reported.
                                                CheckRMCRDevice(info);
                                                continue;
                                            }

                                            // Copying to a local keeps the null check and the call
                                            // on the same delegate if a handler unsubscribes in
                                            // between.
                                            DetectedDeviceEventHandler detDev = DetectedDevice;
                                            if (detDev == null)
                                            {
                                                continue;
                                            }

                                            detDev(info);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 対象となるモデルかを確認
        /// </summary>
        private bool isValidModel(string model)
        {
            // This prefix match is case-sensitive, unlike the RM-CR check, which ignores case. The
            // other models must match exactly.
            if (model.StartsWith("RM"))
            {
                return true;
            }

            if (model == "VXL1-16P")
            {
                return true;
            }

            if (model == "VXC2P")
            {
                return true;
            }

            if (model == "CTL-BN1") //RMC-D10に検知された際の暫定対応　暫定対応　暫定対応　暫定対応　暫定対応　暫定対応　暫定対応　暫定対応
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The socket, worker thread and cancel timer are created on the first call and reused
        /// while the timer runs. ip must be a local address on the adapter to broadcast from, and
        /// sub is its mask. If the bind fails, nothing is sent. It holds this object's lock, as the
        /// cancel timer handler does while it changes the round and the worker while it reads the
        /// socket.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendRequest(IPAddress ip, IPAddress sub)
        {
            // Restarting the running timer extends the detection window to a full DetectCancelTime
            // from this request.
            if (m_detectCancelTimer != null && m_detectCancelTimer.Enabled)
            {
                m_detectCancelTimer.Stop();
                m_detectCancelTimer.Start();
            }

            // UdpClient
            try
            {
                // A request for another adapter needs a socket bound to that adapter's address;
                // the old socket is closed once the new one is bound.
                if (m_udpClient == null || !ip.Equals((m_udpClient.Client.LocalEndPoint as IPEndPoint).Address))
                {
                    IPEndPoint localEP = new IPEndPoint(ip, PortNumber);
                    UdpClient udpClient = new UdpClient(localEP);
                    m_udpClient?.Close();
                    m_udpClient = udpClient;
                    m_udpClient.EnableBroadcast = true;
                    m_udpClient.BeginReceive(Received, null);
                    m_udpClient.MulticastLoopback = false;
                }
            }
            catch
            {
                return;
            }

            // Cleared before each broadcast so an RM-CR response from an earlier round can't be
            // paired with one from this round.
            lock (m_rmcrDic)
            {
                m_rmcrDic.Clear();
            }

            IPAddress broadcast = GetDirectedBroadcastAddress(ip, sub);
            if ( broadcast == null )
            {
                return;
            }

            try
            {
                YSDPPacket packet = new YSDPPacket(ip);
                byte[] data = packet.ToData();

                IPEndPoint broadcastEndPoint = new IPEndPoint(broadcast, PortNumber);
                m_udpClient.Send(data, data.Length, broadcastEndPoint);

                // timer
                if (m_detectCancelTimer == null)
                {
                    m_detectCancelTimer = new System.Timers.Timer();
                    m_detectCancelTimer.Interval = DetectCancelTime;
                    m_detectCancelTimer.AutoReset = false;
                    m_detectCancelTimer.Elapsed += DetectCancelTimer_Elapsed;
                }
                m_detectCancelTimer.Start();

                // The timer handler disposes and nulls these, so the next SendRequest after a
                // finished round builds new ones. A token already cancelled belongs to a round
                // whose worker is still finishing: this request gets a new token and worker.
                if (m_cancellationToken == null || m_cancellationToken.IsCancellationRequested)
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_thread = null;
                }

                if (m_thread == null)
                {
                    m_thread = new Thread(new ThreadStart(ProcReceivedData));
                    m_thread.Priority = ThreadPriority.Lowest;
                    m_thread.Start();
                }
            }
            catch
            {
                // error
            }
        }

        /// <summary>
        /// Ends a detection round: cancel the worker, wait for it (including a device query in
        /// progress), then close the socket. Everything is nulled so the next SendRequest starts
        /// fresh. A SendRequest made after the timer fired restarts it, and the round goes on; one
        /// made during the wait starts a new round on the same socket, which is then kept.
        /// </summary>
        private void DetectCancelTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CancellationTokenSource token;
            Thread thread;
            lock (this)
            {
                if (m_detectCancelTimer.Enabled)
                {
                    return;
                }
                m_detectCancelTimer.Stop();

                token = m_cancellationToken;
                thread = m_thread;
                token.Cancel();
            }
            // Joined outside the lock: the worker may be waiting on the UI thread, which may be
            // waiting in SendRequest.
            thread.Join();

            lock (this)
            {
                token.Dispose();
                if (m_cancellationToken != token)
                {
                    return;
                }
                m_cancellationToken = null;

                m_thread = null;

                m_udpClient?.Close();
                m_udpClient = null;
            }
        }

        private IPAddress GetDirectedBroadcastAddress(IPAddress ip, IPAddress sub)
        {
            byte[] ipByte = ip.GetAddressBytes();
            byte[] subByte = sub.GetAddressBytes();

            if (ipByte.Length != subByte.Length)
            {
                return null;
            }

            byte[] broadcast = new byte[ipByte.Length];
            for (int index = 0; index < ipByte.Length; ++index)
            {
                // ~ on a byte yields an int with the upper bits set, and the cast keeps only the
                // low 8 bits.
                broadcast[index] = (byte)(ipByte[index] | ~subByte[index]);
            }

            return new IPAddress(broadcast);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The token is cancelled and the worker joined before the socket it reads is closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                // managed
                if (m_cancellationToken != null)
                {
                    m_cancellationToken.Cancel();
                }

                if (m_thread != null)
                {
                    m_thread.Join();
                }

                if (m_cancellationToken != null)
                {
                    m_cancellationToken.Dispose();
                }

                if (m_udpClient != null)
                {
                    m_udpClient.Close();
                }

                if (m_detectCancelTimer != null)
                {
                    m_detectCancelTimer.Dispose();
                }
            }

            // unmanaged
            m_disposed = true;
        }

        ~DeviceDetector()
        {
            Dispose(false);
        }

        /// <summary>
        /// The first response for a serial is stored and starts a one-second DetectDelayTimer. When
        /// another response with that serial arrives, the one with the lower MAC address is raised.
        /// A third response overwrites slot 1 and is compared again. A repeated response from the
        /// first device is not a second device: the delay timer reports it.
        /// </summary>
        private void CheckRMCRDevice(DeviceInfo info)
        {
            DeviceInfo detectInfo = null;
            lock (m_rmcrDic)
            {
                if (m_rmcrDic.ContainsKey(info.SerialNo))
                {
                    DeviceInfo[] devInfos = m_rmcrDic[info.SerialNo];
                    if (devInfos[0].MacAddress == info.MacAddress)
                    {
                        return;
                    }
                    devInfos[1] = info;

                    detectInfo = CompareMacAddress(devInfos[0], devInfos[1]);
                }
                else
                {
                    DeviceInfo[] arr = new DeviceInfo[2];
                    arr[0] = info;
                    m_rmcrDic.Add(info.SerialNo, arr);

                    // The timer is not stored here. DetectDelayTimerElapsed disposes it after it
                    // fires.
                    new DetectDelayTimer(this, info.SerialNo);
                }
            }

            // Raised outside the lock: the handler waits on the UI thread, which may be waiting
            // for the lock in SendRequest.
            if ( detectInfo != null )
            {
                DetectedDevice?.Invoke(detectInfo);
            }
        }

        /// <summary>
        /// 小さいほうのMACアドレス受け取る
        /// </summary>
        private DeviceInfo CompareMacAddress(DeviceInfo info1, DeviceInfo info2)
        {
            // Compares colon-separated hex octets from the left. For example, 00:A0:DE:01:02:03
            // against 00:A0:DE:01:01:FF picks the second at the fifth octet. Equal addresses give
            // null. The second address needs at least as many octets as the first.
            string[] macStr1 = info1.MacAddress.Split(':');
            string[] macStr2 = info2.MacAddress.Split(':');
            for (int i = 0; i < macStr1.Length; ++i)
            {
                int v1 = int.Parse(macStr1[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                int v2 = int.Parse(macStr2[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                if (v1 < v2)
                {
                    return info1;
                }
                else if(v2 < v1)
                {
                    return info2;
                }
            }

            return null;
        }

        // from DetectDelayTimer
        public void DetectDelayTimerElapsed(DetectDelayTimer timer, string serial)
        {
            DeviceInfo detectInfo = null;
            lock (m_rmcrDic)
            {
                if (m_rmcrDic.ContainsKey(serial))
                {
                    DeviceInfo[] devInfos = m_rmcrDic[serial];

                    if (devInfos[1] == null)
                    {
                        detectInfo = devInfos[0];
                    }
                }
            }

            if (detectInfo != null)
            {
                DetectedDevice?.Invoke(detectInfo);
            }

            timer.Dispose();
        }

        /// <summary>
        /// One-shot one-second wait per RM-CR serial. It calls back into the detector, which
        /// disposes it.
        /// </summary>
        public class DetectDelayTimer : IDisposable
        {
            private DeviceDetector m_detector = null;
            private System.Timers.Timer m_delayTimer = null;
            private const int DelayTime = 1000;

            private string m_serialNo = "";

            private bool m_disposed = false;

            public DetectDelayTimer(DeviceDetector detector, string serial)
            {
                m_detector = detector;
                m_serialNo = serial;

                // AutoReset is left true, so the Stop in the handler is what keeps it from firing
                // again.
                m_delayTimer = new System.Timers.Timer(DelayTime);
                m_delayTimer.Elapsed += DelayTimer_Elapsed;
                m_delayTimer.Start();
            }

            private void DelayTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                m_delayTimer.Stop();

                m_detector.DetectDelayTimerElapsed(this, m_serialNo);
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

                // managed object
                if (disposing)
                {
                    if (m_delayTimer != null)
                    {
                        m_delayTimer.Dispose();
                        m_delayTimer = null;
                    }
                }
                m_disposed = true;
            }
        }
    }
}
