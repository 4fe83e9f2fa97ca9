/*
 * Keeps a table of found devices keyed by IP address text and tells every registered form about
 * each addition, change or removal. Two detectors feed it through the same DetectedDevice
 * callback: a UDP broadcast detector and a TCP detector. A UDP search drops the broadcast results
 * and marks the other entries Lost, then probes the TCP-found addresses again. A TCP search drops
 * every non-broadcast entry instead. A separate password table, keyed by IP, is filled from a
 * loaded CSV file and from HTTP detections; its keys double as the search list. Forms must be
 * added with AppendForm before a search to receive its results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace RMBrowseTool {
    public class BrowseManager :
        IBrowseManager, IDisposable {
        /// <summary>
        /// Set by Dispose(bool), so later calls return at once.
        /// </summary>
        private bool m_disposed = false;
        /// <summary>
        /// Forms are notified in the order they were added; a form added twice is notified twice.
        /// </summary>
        private List<IForm> m_formList = new List<IForm>();
        /// <summary>
        /// Compared exactly with NetworkInterface.Name; with no match, GetCurrentIP returns "" and
        /// a UDP search sends nothing.
        /// </summary>
        private string m_networkInterfaceName = "";
        /// <summary>
        /// Created on the first UDP search and disposed in Dispose(bool).
        /// </summary>
        private DeviceDetector m_detector = null;
        /// <summary>
        /// Created by whichever TCP start or refresh comes first, then shared by all of them with
        /// one handler attached.
        /// </summary>
        private TcpDeviceDetector m_tcpDetector = null;
        /// <summary>
        /// One entry per address string, whatever search found it; a later detection of the same
        /// address follows the overwrite rule in DetectedDevice.
        /// </summary>
        private Dictionary<string, DeviceInfo> m_devInfoList = new Dictionary<string, DeviceInfo>();
        /// <summary>
        /// Besides passwords, its keys are the search list returned by GetSearchIPAddress.
        /// </summary>
        private Dictionary<string, string> m_passwordDic = new Dictionary<string, string>();
        /// <summary>
        /// Models with a web UI on any firmware; HasWebUI checks RM-TT by version before it reaches
        /// this list.
        /// </summary>
        private static readonly string[] WebUI_List =
            new string[] {"RM-CR", "RM-CG", "RM-WAP", "RM-WAP-8", "RM-WAP-16", "RM-TT"};
        /// <summary>
        /// A detected device is ignored unless its maker name starts with this text.
        /// </summary>
        private const string MakerName = "Ralleria";

        public BrowseManager() {
        }

        /// <summary>
        /// 接続しているネットワークインターフェイスの名称の設定を行います
        /// </summary>
        public void SetNetworkInterfaceName(string name) {
            m_networkInterfaceName = name;
        }

        /// <summary>
        /// 接続しているネットワークインターフェイスの名称を返します
        /// </summary>
        public string GetNetworkInterfaceName() {
            return m_networkInterfaceName;
        }

        /// <summary>
        /// 自機のIPアドレス取得
        /// </summary>
        public string GetCurrentIP() {
            // Placeholders; GetIPAddress replaces them only when it finds an address.
            IPAddress addr = new IPAddress(0);
            IPAddress mask = new IPAddress(0);
            if (!GetIPAddress(m_networkInterfaceName, ref addr, ref mask)) {
                return "";
            }
            return addr.ToString();
        }

        /// <summary>
        /// UDPブロードキャストによるデバイス検出
        /// </summary>
        public void StartDetectDevice() {
            // Keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<string> deleteDeviceList = new List<string>();
            foreach (var dev in m_devInfoList) {
                // Broadcast results are dropped and shown as removed (null), since this broadcast
                // is expected to report them again.
                if (dev.Value.SearchType == DeviceInfo.DeviceSearchType.YSDP) {
                    // 接続が切れていたら除外
                    deleteDeviceList.Add(dev.Key);
                    // 表示上も置き換え
                    foreach (var form in m_formList) {
                        form.ChangeDeviceInfo(dev.Key, null);
                    }
                } else {
                    // 他サーチだったら一覧から消さず消えた状態で見えるようにだけする
                    foreach (var form in m_formList) {
                        // SCP and HTTP entries stay listed with the Lost flag added; a later
                        // detection of the same address replaces the entry, because it is not
                        // YSDP.
                        dev.Value.Status |= DeviceInfo.DeviceStatus.Lost;
                        form.ChangeDeviceInfo(dev.Key, dev.Value);
                    }
                }
            }
            for (int i = 0; i < deleteDeviceList.Count; i++) {
                m_devInfoList.Remove(deleteDeviceList[i]);
            }
            // Created once; later searches reuse the same detector and its single handler.
            if (m_detector == null) {
                m_detector = new DeviceDetector();
                m_detector.DetectedDevice += DetectedDevice;
            }
            IPAddress addr = new IPAddress(0);
            IPAddress mask = new IPAddress(0);
            // With no IPv4 address on the interface, no broadcast is sent, but the TCP re-probe
            // below still runs.
            if (GetIPAddress(m_networkInterfaceName, ref addr, ref mask)) {
                m_detector.SendRequest(addr, mask);
            }
            // Sends the addresses already found over TCP back through the TCP detector, so they
            // can be reported again.
            RefreshTcpDetectedDevice();
        }

        /// <summary>
        /// TCP接続によるデバイス検出開始
        /// </summary>
        public void StartDetectDevice(uint start, uint end) {
            // Unlike the UDP search, a TCP search removes every non-YSDP entry outright and leaves
            // broadcast results untouched.
            List<string> deleteDeviceList = new List<string>();
            foreach (var dev in m_devInfoList) {
                if (dev.Value.SearchType != DeviceInfo.DeviceSearchType.YSDP) {
                    // 接続が切れていたら除外
                    deleteDeviceList.Add(dev.Key);
                    // 表示上も置き換え
                    foreach (var form in m_formList) {
                        form.ChangeDeviceInfo(dev.Key, null);
                    }
                }
            }
            for (int i = 0; i < deleteDeviceList.Count; i++) {
                m_devInfoList.Remove(deleteDeviceList[i]);
            }
            if (m_tcpDetector == null) {
                m_tcpDetector = new TcpDeviceDetector(this);
                m_tcpDetector.DetectedDevice += DetectedDevice;
            }
            // The range bounds are passed to the detector unchanged, as uint addresses.
            m_tcpDetector.StartDetect(start, end);
        }
        /// <summary>
        /// TCP接続によるデバイス検出開始
        /// </summary>
        public void StartDetectDevice(List<uint> ipList) {
            // Same clearing as the range overload; only the call to the detector differs.
            List<string> deleteDeviceList = new List<string>();
            foreach (var dev in m_devInfoList) {
                if (dev.Value.SearchType != DeviceInfo.DeviceSearchType.YSDP) {
                    // 接続が切れていたら除外
                    deleteDeviceList.Add(dev.Key);
                    // 表示上も置き換え
                    foreach (var form in m_formList) {
                        form.ChangeDeviceInfo(dev.Key, null);
                    }
                }
            }
            for (int i = 0; i < deleteDeviceList.Count; i++) {
                m_devInfoList.Remove(deleteDeviceList[i]);
            }
            if (m_tcpDetector == null) {
                m_tcpDetector = new TcpDeviceDetector(this);
                m_tcpDetector.DetectedDevice += DetectedDevice;
            }
            // Passes true here, where RefreshTcpDetectedDevice passes false for the same kind of
            // list.
            m_tcpDetector.StartDetect(ipList, true);
        }

        /// <summary>
        /// Collects the SCP and HTTP addresses from the table and hands them to the TCP detector,
        /// creating it if needed.
        /// </summary>
        private void RefreshTcpDetectedDevice() {
            // 検出済みTCPデバイス検出
            List<uint> ipList = new List<uint>();
            foreach (var dev in m_devInfoList) {
                DeviceInfo info = dev.Value;
                if ((info.SearchType == DeviceInfo.DeviceSearchType.SCP) ||
                    (info.SearchType == DeviceInfo.DeviceSearchType.HTTP)) {
                    // An address that cannot be converted becomes 0 and is still queued.
                    ipList.Add(ToLongIP(info.IPAddress));
                }
            }
            // With nothing found over TCP, no TCP detector is created.
            if (ipList.Count == 0) {
                return;
            }
            if (m_tcpDetector == null) {
                m_tcpDetector = new TcpDeviceDetector(this);
                m_tcpDetector.DetectedDevice += DetectedDevice;
            }
            m_tcpDetector.StartDetect(ipList, false);
        }

        private uint ToLongIP(string addr) {
            string[] nums = addr.Split('.');
            // Text that does not split into exactly four parts gives 0.
            if (nums.Count() != 4) {
                return 0;
            }
            uint ipAddress = 0;
            // A part that is not a number makes uint.Parse throw, and the catch turns that into 0.
            try {
                ipAddress += uint.Parse(nums[0]) * 256 * 256 * 256;
                ipAddress += uint.Parse(nums[1]) * 256 * 256;
                ipAddress += uint.Parse(nums[2]) * 256;
                ipAddress += uint.Parse(nums[3]);
            }
            catch {
                return 0;
            }
            return ipAddress;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from Dispose(), it disposes the UDP detector, and the flag makes repeat
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (m_disposed) {
                return;
            }
            if (disposing) {
                if (m_detector != null) {
                    m_detector.Dispose();
                    m_detector = null;
                }
            }
            m_disposed = true;
        }

        /// <summary>
        /// フォームの追加
        /// </summary>
        public void AppendForm(IForm form) {
            // RemoveForm takes out only the first occurrence of a form.
            m_formList.Add(form);
        }

        /// <summary>
        /// フォームの削除
        /// </summary>
        public void RemoveForm(IForm form) {
            m_formList.Remove(form);
        }

        /// <summary>
        /// 指定したネットワークインターフェイスのIPアドレスとサブネットマスクを取得します
        /// </summary>
        private bool GetIPAddress(string name, ref IPAddress addr, ref IPAddress mask) {
            // The first interface with a matching name and its first non-loopback IPv4 unicast
            // address win; the mask comes from the same address entry.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.Name == name) {
                    foreach (UnicastIPAddressInformation unicastAddress in ni.GetIPProperties().UnicastAddresses) {
                        if ((unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork) &&
                            (IPAddress.IsLoopback(unicastAddress.Address) == false)) {
                            addr = unicastAddress.Address;
                            mask = unicastAddress.IPv4Mask;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// デバイス検出
        /// </summary>
        private void DetectedDevice(DeviceInfo info) {
            // The maker check comes first; the model check below runs only after it passes.
            if (!info.MakerName.StartsWith(MakerName)) {
                return;
            }
            // Accepts any model starting with "RM" plus three exact model names; everything else
            // is ignored.
            if ((info.ModelName.StartsWith("RM")) || 
                (info.ModelName == "VXL1-16P") ||
                (info.ModelName == "VXC2P") ||
                (info.ModelName == "CTL-BN1")) {
               bool append = false;
               bool changed = false;
               // An existing broadcast (YSDP) entry is kept as it is, and forms are not told about
               // the newer detection.
               if (m_devInfoList.ContainsKey(info.IPAddress)) {
                   // 上書き
                   if (m_devInfoList[info.IPAddress].SearchType != DeviceInfo.DeviceSearchType.YSDP) {
                       m_devInfoList[info.IPAddress] = info;
                       changed = true;
                   }
                } else {
                   // 追加
                   m_devInfoList.Add(info.IPAddress, info);
                   append = true;
                }
                // A password is remembered only from an HTTP detection whose Status has no flags
                // set and whose password is not empty; a newer one replaces the old.
                if ((info.SearchType == DeviceInfo.DeviceSearchType.HTTP) && 
                    (info.Status == DeviceInfo.DeviceStatus.None) &&
                    (info.Password != "")) {
                    if (m_passwordDic.ContainsKey(info.IPAddress)) {
                        m_passwordDic[info.IPAddress] = info.Password;
                    } else {
                        m_passwordDic.Add(info.IPAddress, info.Password);
                    }
                }
               // Single | on two bools gives the same result as ||; append and changed are never
               // both true.
               if (append | changed) {
                    // An exception from one form ends the loop, so the remaining forms miss this
                    // update, but detection itself goes on.
                    try {
                        foreach (var form in m_formList) {
                            if (append) {
                                form.AppendDevice(info);
                            } else if (changed) {
                                form.ChangeDeviceInfo(info.IPAddress, info);
                            }
                        }
                    }catch {
                    }
                }
           }
        }

        /// <summary>
        /// ブラウザ起動
        /// </summary>
        public void OpenBrowser(string ipAddress) {
            try {
                Process.Start("http://" + ipAddress);
            } catch (System.ComponentModel.Win32Exception) {
                // Mono cannot open an address by itself; xdg-open opens it there.
                Process.Start("xdg-open", "http://" + ipAddress);
            }
        }
        /// <summary>
        /// Identify送信
        /// </summary>
        public void SendIdentify(string ipAddress) {
            // An address that is not in the table does nothing.
            if (m_devInfoList.ContainsKey(ipAddress)) {
                DeviceInfo info = m_devInfoList[ipAddress];
                // HTTP devices are identified with their stored password; every other search type
                // goes through an SCP sender with argument 5.
                if (info.SearchType == DeviceInfo.DeviceSearchType.HTTP) {
                    HttpIdentify identify = new HttpIdentify(info.IPAddress, info.Password);
                    identify.SendIdentify();
                } else {
                    // IPAddress.Parse throws on malformed text, but the key already matched a
                    // stored address.
                    SCPCommandSender sender = new SCPCommandSender(IPAddress.Parse(ipAddress), null);
                    sender.SendIdentify(5);
                }
            }
        }

        /// <summary>
        /// WebUI対応機種かの確認
        /// </summary>
        /// <param name="modelName">型番</param>
        /// <param name="firmVer">ファームバージョン</param>
        public static bool HasWebUI(string modelName, string firmVer) {
            // For example, firmware "V1.1.9" is under "V1.2.0", so it returns false; "V1.2.0" and
            // above return true.
            if (modelName == "RM-TT") { // V1.2.0からWebUI対応
                if (UnderVersion(firmVer, "V1.2.0")) {
                    return false;
                }
                return true;
            } else {
                foreach (var name in WebUI_List) {
                    if (name == modelName) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares numeric parts left to right, only as many as the shorter string has. "V1.1.9"
        /// against "V1.2.0" gives 1=1, then 1&lt;2, so true. "V1.2" against "V1.2.0" matches in
        /// both parts, so false. A part with no digits makes int.Parse("") throw.
        /// </summary>
        private static bool UnderVersion(string ver1, string ver2) {
            string[] verList1 = ver1.Split('.');
            string[] verList2 = ver2.Split('.');
            int count = (verList1.Count() < verList2.Count()) ? verList1.Count():verList2.Count();
            for (int i = 0; i < count; i++) {
                int ver1Num = int.Parse(GetNumberString(verList1[i]));
                int ver2Num = int.Parse(GetNumberString(verList2[i]));
                if (ver1Num < ver2Num) {
                    return true;
                } else if (ver1Num > ver2Num ){
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps every digit wherever it is in the string: "V1" gives "1", "e246" gives "246".
        /// </summary>
        private static string GetNumberString(string str) {
            string ret = "";
            foreach(char chr in str) {
                if (('0' <= chr) && (chr <= '9')) {
                    ret += chr.ToString();
                }
            }
            return ret;
        }
        /// <summary>
        /// Save入力された内容でデバイスリストをロード
        /// </summary>
        /// <param name="file">Saveしたファイル</param>
        public bool LoadDeviceListFile(string file) {
            if (File.Exists(file) == false) {
                return false;
            }
            try {
                // Splitting on both '\r' and '\n' leaves empty strings between CRLF pairs; the
                // field-count check below skips them.
                string[] lines = File.ReadAllText(file).Split('\n', '\r');
                // Load replaces the whole password and search list once the file is read. A file
                // that cannot be read gives false.
                m_passwordDic.Clear();
                // 読み込み
                for (int i = 1; i < lines.Count(); i++) {
                    string[] devStatus = lines[i].Split(',');
                    // Lines with fewer than six comma-separated fields are ignored.
                    if (devStatus.Count() < 6) {
                        // 情報不足
                        continue;
                    }
                    string ipStr = devStatus[0];
                    IPAddress ipAddress;
                    // Only the first field (IP) and the sixth (password) are used; for a duplicate
                    // IP, the last line wins.
                    if (IPAddress.TryParse(ipStr, out ipAddress)) {
                        // IPアドレスが有効
                        string pass = devStatus[5];
                        if (m_passwordDic.ContainsKey(ipStr)) {
                            m_passwordDic[ipStr] = pass;
                        } else {
                            m_passwordDic.Add(ipStr, pass);
                        }
                    }
                }
            } catch {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a header and then one line per device, with the password field left empty, so
        /// loading this file back stores empty passwords.
        /// </summary>
        public bool SaveDeviceListFile(string file) {
            // 保存
            try {
                // The writer is closed on every path, a failed write included.
                using (StreamWriter writer = File.CreateText(file)) {
                    // Six columns, the layout LoadDeviceListFile reads.
                    writer.WriteLine("IP Address,Model,Label,Version,MAC Address,Password");
                    foreach (var dev in m_devInfoList) {
                        DeviceInfo info = dev.Value;
                        string devStatus = string.Format("{0},{1},{2},{3},{4},",
                            info.IPAddress,
                            info.ModelName,
                            info.Label,
                            info.FirmVer,
                            info.MacAddress);
                        writer.WriteLine(devStatus);
                    }
                }
            } catch {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load入力された検索対象リスト
        /// </summary>
        public List<string> GetSearchIPAddress() {
            // Returns a new list of the password table's keys.
            return m_passwordDic.Keys.ToList();
        }

        /// <summary>
        /// Load入力されたパスワード
        /// </summary>
        public string GetPassword(string ip) {
            // An unknown address gives "".
            if (m_passwordDic.ContainsKey(ip)) {
                return m_passwordDic[ip];
            }
            return "";
        }

        /// <summary>
        /// 現在のデバイスリスト
        /// </summary>
        public List<DeviceInfo> CurrentDeviceList() {
            // Returns a new list of the table's current values.
            return m_devInfoList.Values.ToList();
        }
    }
}
