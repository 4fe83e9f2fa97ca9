/*
 * Scans IPv4 addresses, given as a range or a list, on one worker thread of the lowest priority.
 * Each address is probed first with a line-based text protocol on TCP port 49280, and over HTTP
 * through HttpDeviceDetector only when that fails. Each device found goes into
 * m_detectedDeviceList and into a SearchProgressDialog. The dialog's Cancel button cancels the
 * shared token; its Close button, or the end of a search whose dialog is hidden, runs
 * NotifyDetectDevice. That method filters and de-duplicates the list by serial number and raises
 * DetectedDevice for each remaining entry. m_running keeps a new search from starting while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Windows.Forms;


// message format
// tcp
//  >scpmode encoding utf8
//  <OK scpmode encoding utf8
//  >devinfo deviceid
//  <OK devinfo deviceid "1234-1234-1234-1234-1234"
//  >devinfo devicename
//  <OK devinfo devicename "camera"
//  >devinfo version
//  <OK devinfo version "2.05.04.03"
//  >devinfo serialno
//  <OK devinfo serialno "0123456"
//  >devinfo productname
//  <OK devinfo productname "RM-TT"
//  >devinfo manufacturer
//  <OK devinfo manufacturer "Maker"

namespace RMBrowseTool
{
    internal class TcpDeviceDetector : IDisposable
    {
        /* local variable */
        private IBrowseManager m_manager = null;
        private bool m_disposed = false;
        /// <summary>
        /// One source per search: StartDetect replaces it, and the dialog's Cancel and Dispose
        /// cancel it.
        /// </summary>
        private CancellationTokenSource m_cancellationToken = null;

        /* constants */
        private const int ScpPortNumber = 49280;
        /// <summary>
        /// Milliseconds; this value bounds both the connect wait and each read.
        /// </summary>
        private const int ScpReceiveTimeout = 1000;
        private const int ScpCommandTimeout = 1000;

        /* detected device info */
        private List<uint> m_targetAddressList = new List<uint>();
        /// <summary>
        /// Filled by the worker thread and cleared at each start. UpdateDeviceInfoEvent also edits
        /// it from the dialog's thread after a login.
        /// </summary>
        private List<DeviceInfo> m_detectedDeviceList = new List<DeviceInfo>();
        
        /* scp info */
        internal event DetectedDeviceEventHandler DetectedDevice;
        /// <summary>
        /// Raised once for each device that survives the filtering in NotifyDetectDevice.
        /// </summary>
        internal delegate void DetectedDeviceEventHandler(DeviceInfo info);

        /* for dialog */
        SearchProgressDialog m_progressDialog = null;

        /* message strings */
        private const string CommandScpModeUtf8 = "scpmode encoding utf8\n";
        /// <summary>
        /// Each command is sent with a trailing newline, and its reply counts as valid only if it
        /// starts with "OK " followed by the same command text.
        /// </summary>
        private const string CommandDeviceID = "devinfo deviceid";
        private const string CommandDeviceLabel = "devinfo devicename";
        private const string CommandFirmVersion = "devinfo version";
        private const string CommandSerialNo = "devinfo serialno";
        private const string CommandModelName = "devinfo productname";
        private const string CommandMakerName = "devinfo manufacturer";
        /// <summary>
        /// Set per connection by ReceiveScpModeEncodingUtf8 and read by GetEncoding for every later
        /// command on that connection.
        /// </summary>
        private bool m_useUtf8 = false;
        
        /// <summary>
        /// Set by StartDetect(bool) before the worker starts, and cleared by the worker when its
        /// loop and reporting are done.
        /// </summary>
        private bool m_running = false;

        public TcpDeviceDetector (IBrowseManager manager)
        {
            m_manager = manager;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing. The finalizer path leaves the token source alone, and only an
        /// explicit Dispose cancels a running search.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_cancellationToken != null)
                {
                    m_cancellationToken.Cancel();
                    m_cancellationToken.Dispose();
                }
            }

            m_disposed = true;
        }

        ~TcpDeviceDetector()
        {
            Dispose(false);
        }

        public void StartDetect(uint startIp, uint endIp)
        {
            // The running search's worker reads the target list, so it is left as it is.
            if (m_running)
            {
                return;
            }

            m_targetAddressList.Clear();

            if(startIp <= endIp)
            {
                for (uint ip = startIp; ip <= endIp; ip++)
                {
                    m_targetAddressList.Add(ip);
                }
            }

            StartDetect(true);
        }

        public void StartDetect(List<uint> ipList, bool showDialog)
        {
            if (m_running)
            {
                return;
            }

            // The caller's list object itself becomes the target list; it is not copied, and the
            // worker reads it while scanning.
            m_targetAddressList = ipList;

            StartDetect(showDialog);
        }

        private void StartDetect(bool showDialog)
        {
            // An empty target list returns before m_running is set, so neither a dialog nor a
            // worker is created.
            if(m_targetAddressList.Count == 0)
            {
                return;
            }

            if (m_running)
            {
                return;
            }
            
            // Set before the worker starts, so a second call made before it runs does nothing.
            m_running = true;
            // Cleared so that each search reports only its own devices.
            m_detectedDeviceList.Clear();

            // The first open TcpDeviceSearchDialog, if any, becomes the owner of the visible
            // progress dialog; otherwise the owner stays null.
            TcpDeviceSearchDialog tcpDeviceSearchDialog = null;
            foreach (var form in Application.OpenForms)
            {
                TcpDeviceSearchDialog dlg = form as TcpDeviceSearchDialog;
                if (dlg != null)
                {
                    tcpDeviceSearchDialog = dlg;
                    break;
                }
            }

            // A dialog is created even when it is not shown. It still collects rows, and while it
            // stays hidden the worker reports devices itself when the scan ends.
            m_progressDialog = new SearchProgressDialog();
            m_progressDialog.SetTotal(m_targetAddressList.Count);
            m_progressDialog.CancelClickEvent += ProgressDialogCancelClickEvent;
            m_progressDialog.CloseClickEvent += ProgressDialogCloseClickEvent;
            // Routes login results from the dialog back into m_detectedDeviceList.
            m_progressDialog.UpdateDeviceInfoEvent += UpdateDeviceInfoEvent;

            if (showDialog)
            {
                m_progressDialog.Owner = tcpDeviceSearchDialog;
                m_progressDialog.Show();
            }

            if (m_cancellationToken != null)
            {
                m_cancellationToken.Cancel();
                m_cancellationToken.Dispose();
            }

            m_cancellationToken = new CancellationTokenSource();

            Thread thread = new Thread(ProcSearchDevice);
            thread.Priority = ThreadPriority.Lowest;
            thread.Start();
        }
      
        /// <summary>
        /// Replaces the first entry with the same IP address, which moves it to the end of the
        /// list. The break is needed because changing the list would make the next foreach step
        /// throw. With no match, nothing changes.
        /// </summary>
        private void UpdateDeviceInfoEvent(DeviceInfo info)
        {
            foreach (var device in m_detectedDeviceList)
            {
                if(device.IPAddress == info.IPAddress)
                {
                    m_detectedDeviceList.Remove(device);
                    m_detectedDeviceList.Add(info);
                    break;
                }
            }
        }

        private void ProgressDialogCloseClickEvent()
        {
            NotifyDetectDevice();
        }

        private void NotifyDetectDevice()
        {
            // Keyed by serial number. Only entries whose Status is exactly None are reported.
            Dictionary<string, DeviceInfo> deviceList = new Dictionary<string, DeviceInfo>();

            for (int i = 0; i < m_detectedDeviceList.Count; i++)
            {
                var info = m_detectedDeviceList[i];

                if (info.Status != DeviceInfo.DeviceStatus.None)
                {
                    continue;
                }

                // For RM-CR entries that share a serial number, the one with the numerically
                // smaller MAC address wins; equal addresses keep the entry already stored.
                if (info.ModelName == "RM-CR")
                {
                    if (deviceList.ContainsKey(info.SerialNo))
                    {
                        var existDevice = deviceList[info.SerialNo];
                        var olderDevice = CompareMacAddress(info, existDevice);

                        if (olderDevice != null)
                        {
                            // olderDevice has the same serial number as the key, so this
                            // overwrites the existing slot.
                            deviceList[olderDevice.SerialNo] = olderDevice;
                        }
                    }
                    else
                    {
                        deviceList.Add(info.SerialNo, info);
                    }
                }
                else
                {
                    // Other models keep the last entry found for a serial number.
                    deviceList[info.SerialNo] = info;
                }
            }

            foreach (var info in deviceList)
            {
                DetectedDevice?.Invoke(info.Value);
            }
        }

        /// <summary>
        /// Splits both addresses at ':' and compares the hex groups from left to right, returning
        /// the device whose first differing group is smaller; for example, 00:1A against 00:0F
        /// returns info2, because 0x0F is smaller. Equal addresses return null. A group that is not
        /// hex makes int.Parse throw.
        /// </summary>
        private DeviceInfo CompareMacAddress(DeviceInfo info1, DeviceInfo info2)
        {
            string[] mac1 = info1.MacAddress.Split(':');
            string[] mac2 = info2.MacAddress.Split(':');

            for (int i = 0; i < mac1.Length; i++)
            {
                int m1 = int.Parse(mac1[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                int m2 = int.Parse(mac2[i], System.Globalization.NumberStyles.AllowHexSpecifier);

                if (m1 < m2)
                {
                    return info1;
                }
                else if (m2 < m1)
                {
                    return info2;
                }
            }

            return null;
        }

        private void ProgressDialogCancelClickEvent()
        {
            // The worker checks the token only between addresses, so the probe in progress runs to
            // its end.
            m_cancellationToken.Cancel();
        }

        /// <summary>
        /// The progress calls go through Invoke and block until the UI thread applies them. After
        /// the loop, Finished enables Close. A visible dialog leaves reporting to its Close button,
        /// while a hidden one makes the worker report at once; m_running is cleared last.
        /// </summary>
        private void ProcSearchDevice()
        {
            m_running = true;

            for (int i = 0; i < m_targetAddressList.Count; i++)
            {
                if(m_cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                uint ip = m_targetAddressList[i];
                
                m_progressDialog?.SetTargetAddress(ip);
                m_progressDialog?.SetProgress(i + 1);

                Console.WriteLine("Searching... " + LongIPToString(ip));

                // HTTP is tried only for addresses where the TCP probe found nothing or rejected
                // the device.
                if (!TryScpConnection(ip))
                {
                    TryHttpConnection(ip);
                }
            }

            m_progressDialog?.Finished();

            if(!m_progressDialog.Visible)
            {
                NotifyDetectDevice();
            }

            m_running = false;
        }

        /// <summary>
        /// The queries run in a fixed order: the encoding is negotiated first, then the device ID,
        /// label, version, serial number, model and maker are read. A failed reply stops the chain,
        /// and the MAC address is looked up last. Any exception, including a read timeout, counts
        /// as no device.
        /// </summary>
        private bool TryScpConnection(uint ip)
        {
            bool isDeviceExist = true;

            DeviceInfo info = new DeviceInfo();

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    string target = LongIPToString(ip);

                    info.IPAddress = target;

                    // Wait returns false if the connection has not completed within the timeout; a
                    // refused connection surfaces as an exception and is caught below.
                    bool connectResult = client.ConnectAsync(target, ScpPortNumber).Wait(ScpReceiveTimeout);

                    if (connectResult == false)
                    {
                        isDeviceExist = false;
                    }
                    else
                    {
                        NetworkStream ns = client.GetStream();
                        ns.WriteTimeout = ScpCommandTimeout;
                        ns.ReadTimeout = ScpReceiveTimeout;
                        
                        ReceiveScpModeEncodingUtf8(ns);
                        
                        isDeviceExist = ReceiveDeviceID(ns, info);

                        if (isDeviceExist)
                        {
                            isDeviceExist = ReceiveDeviceLabel(ns, info);
                        }

                        if (isDeviceExist)
                        {
                            isDeviceExist = ReceiveFirmVersion(ns, info);
                        }

                        if (isDeviceExist)
                        {
                            isDeviceExist = ReceiveSerialNo(ns, info);
                        }

                        if (isDeviceExist)
                        {
                            isDeviceExist = ReceiveModelName(ns, info);
                        }

                        if (isDeviceExist)
                        {
                            isDeviceExist = ReceiveMakerName(ns, info);
                        }

                        if (isDeviceExist)
                        {
                            isDeviceExist = WinApiWrapper.GetMacAddress(ip, info);
                        }
                        
                        // for specifying network interface
                        IPEndPoint endpoint = client.Client.LocalEndPoint as IPEndPoint;
                        info.PCAddress = endpoint.Address.ToString();
                    }
                }
            }
            catch
            {
                isDeviceExist = false;
            }

            // An all-zero MAC address rejects these three models here, so the caller goes on to
            // probe them over HTTP.
            if(isDeviceExist && (info.MacAddress == "00:00:00:00:00:00"))
            {
                if(info.ModelName == "RM-CR" || info.ModelName == "RM-CG" || info.ModelName == "RM-TT")
                {
                    isDeviceExist = false;
                }
            }

            if (isDeviceExist)
            {
                // Only devices found over this protocol are tagged SCP; the HTTP path keeps
                // whatever HttpDeviceDetector set.
                info.SearchType = DeviceInfo.DeviceSearchType.SCP;
                m_detectedDeviceList.Add(info);
                m_progressDialog?.AddDevice(info);
            }

            return isDeviceExist;
        }

        private void ReceiveScpModeEncodingUtf8(NetworkStream ns)
        {
            // The command text is plain ASCII, so it encodes the same whichever encoding the
            // previous connection left in place. Any reply starting with "OK" switches this
            // connection to UTF-8, and any other reply uses ASCII.
            string result = SendCommand(CommandScpModeUtf8, ns);

            if (result.StartsWith("OK"))
            {
                m_useUtf8 = true;
            }
            else
            {
                m_useUtf8 = false;
            }
        }

        /// <summary>
        /// All six query methods follow one pattern. For example, the reply OK devinfo deviceid
        /// "1234-1234-1234-1234-1234" passes the prefix check and stores 1234-1234-1234-1234-1234.
        /// </summary>
        private bool ReceiveDeviceID(NetworkStream ns, DeviceInfo info)
        {
            string result = SendCommand(CommandDeviceID + "\n", ns);

            if (!result.StartsWith("OK " + CommandDeviceID))
            {
                return false;
            }

            info.ID = GetDataString(result);

            return true;
        }

        private bool ReceiveDeviceLabel(NetworkStream ns, DeviceInfo info)
        {
            string result = SendCommand(CommandDeviceLabel + "\n", ns);

            if (!result.StartsWith("OK " + CommandDeviceLabel))
            {
                return false;
            }

            info.Label = GetDataString(result);

            return true;
        }

        private bool ReceiveFirmVersion(NetworkStream ns, DeviceInfo info)
        {
            string result = SendCommand(CommandFirmVersion + "\n", ns);

            if (!result.StartsWith("OK " + CommandFirmVersion))
            {
                return false;
            }

            info.FirmVer = GetDataString(result);

            return true;
        }

        private bool ReceiveSerialNo(NetworkStream ns, DeviceInfo info)
        {
            string result = SendCommand(CommandSerialNo + "\n", ns);

            if (!result.StartsWith("OK " + CommandSerialNo))
            {
                return false;
            }

            info.SerialNo = GetDataString(result);

            return true;
        }

        private bool ReceiveModelName(NetworkStream ns, DeviceInfo info)
        {
            string result = SendCommand(CommandModelName + "\n", ns);

            if (!result.StartsWith("OK " + CommandModelName))
            {
                return false;
            }

            info.ModelName = GetDataString(result);

            return true;
        }

        private bool ReceiveMakerName(NetworkStream ns, DeviceInfo info)
        {
            string result = SendCommand(CommandMakerName + "\n", ns);
            
            if (!result.StartsWith("OK " + CommandMakerName))
            {
                return false;
            }

            info.MakerName = GetDataString(result);

            return true;
        }

        private Encoding GetEncoding()
        {
            Encoding encoding = null;

            if (m_useUtf8)
            {
                encoding = new UTF8Encoding();
            }
            else
            {
                encoding = new ASCIIEncoding();
            }

            return encoding;
        }

        /// <summary>
        /// Writes the command, then reads in chunks of up to 1024 bytes until the text ends with a
        /// newline or a read returns 0. The returned reply includes that newline, and a read past
        /// ReadTimeout throws to TryScpConnection.
        /// </summary>
        private string SendCommand(string cmd, NetworkStream ns)
        {
            Encoding encoding = GetEncoding();
            
            // send command
            Byte[] tx_buffer = encoding.GetBytes(cmd);
            ns.Write(tx_buffer, 0, tx_buffer.Length);

            // receive response
            Byte[] rx_buffer = new Byte[1024];

            // Reads go on until the reply ends with \n, so a line split across reads is whole.
            string rx_string = "";
            int length;
            do
            {
                length = ns.Read(rx_buffer, 0, rx_buffer.Length);
                rx_string += encoding.GetString(rx_buffer, 0, length);
            } while (length > 0 && rx_string.EndsWith("\n") == false);

            return rx_string;
        }

        private string GetDataString(string str)
        {
            int start = str.IndexOf("\"");
            if(start == -1)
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

        private bool TryHttpConnection(uint ip)
        {
            string target = LongIPToString(ip);

            // The manager supplies any stored password for this address, so devices that were
            // logged in before can be read over HTTP.
            string password = m_manager.GetPassword(target);

            HttpDeviceDetector httpDeviceDetector = new HttpDeviceDetector(target, password);

            httpDeviceDetector.StartDetect();

            // Any result other than Invalid, including AccessDenied, counts as a found device and
            // is listed.
            if(httpDeviceDetector.GetResult() == HttpDeviceDetector.ResultType.Invalid)
            {
                return false;
            }

            var info = httpDeviceDetector.GetInfo();

            m_detectedDeviceList.Add(info);
            m_progressDialog?.AddDevice(info);

            return true;
        }

        private string LongIPToString(uint ip)
        {
            string target = "";
            target += ((ip & 0xff000000) >> 24).ToString();
            target += ".";
            target += ((ip & 0x00ff0000) >> 16).ToString();
            target += ".";
            target += ((ip & 0x0000ff00) >> 8).ToString();
            target += ".";
            target += (ip & 0x000000ff).ToString();

            return target;
        }
    }
}
