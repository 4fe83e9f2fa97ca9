using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;

namespace RMBrowseTool
{
  /// <summary>
  /// Runs one batch update: devices are queued in m_devList, a timer starts them one at a time, and
  /// m_completeUpdate fires once every device is done, rejected or skipped.
  /// </summary>
  internal class UpdateManager : IDisposable
  {
    // Information of target device
    private class TargetDeviceInfo
    {
      // IP address
      public string IPAddress { get; set; }

      // Firmware update path ([dir]\XXXXXXXX.bin)
      public string FirmwarePath { get; set; }

      // Model name
      public string Model { get; set; }

      // Firmware version
      public string Version { get; set; }

      // DANTE module file path [dir]\XXXXXXXX.dnt
      public string DantePath { get; set; }

      // Sender class for update
      public IFileSender Sender { get; set; }

      // Are there a error of the receiving RRQ?
      public bool RRQError { get; set; }

      // Firmware updating is skipped because already sent or other reasons
      public bool SentCommand { get; set; }

      // RM device command sender
      public SCPCommandSender CommandSender { get; set; }

      // device search type
      public DeviceInfo.DeviceSearchType SearchType { get;set; }

      // device password
      public string Password { get; set; }

      /// <summary>
      /// Passed to SendUpdateRequest for RM models, together with the firmware path.
      /// </summary>
      public string PCAddress { get; set; }
    }

    // Interface for a callback to update devlist
    public delegate void SetUpdateStatus(string ip, UpdateStatus status, int progress);

    // Interface for a callback when complete update
    public delegate void CompleteUpdate();

    // target device information
    private List<TargetDeviceInfo> m_devList = new List<TargetDeviceInfo>();

    // update bundle path
    private string m_bundleFilePath = "";

    // for UDPREQUET
    private UdpClient m_udpRequest = null;

    // update tftp path
    private string m_tftpPath = "";

    // expanded bundle fileinfos
    private BundleExpander.BundleFileInfo[] m_bundleFileInfos = null;

    // Callback to update device info
    protected SetUpdateStatus m_setUpdateStatus = null;

    // Callback when complete update
    protected CompleteUpdate m_completeUpdate = null;

    // port number for tftp request
    private readonly int UDP_REQUEST_PORT = 69;

    // number of device for sending update simultaneously
    private readonly int MAX_UPDATE_DEV = 8;

    // for dispose
    private bool m_disposed = false;

    // for update next device
    private System.Windows.Forms.Timer m_commandTimer = null;

    public UpdateManager(
        SetUpdateStatus setUpdateStatus,
        CompleteUpdate completeUpdate)
    {
      // record the callback
      m_setUpdateStatus = setUpdateStatus;
      m_completeUpdate = completeUpdate;
    }

    // Please use Dispose() if possible
    ~UpdateManager()
    {
      // Finalizer calls Dispose(false)
      Dispose(false);
    }

    /// <summary>
    /// Repeat calls do nothing. The finalizer path (disposing false) releases nothing, because the
    /// socket, timer and senders are all managed objects.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (m_disposed)
        return;

      if (disposing)
      {
        if (m_udpRequest != null)
        {
          m_udpRequest.Dispose();
          m_udpRequest = null;
        }
        if (m_commandTimer != null)
        {
          m_commandTimer.Dispose();
          m_commandTimer = null;
        }
        // Senders and command senders are released before the list is cleared, so their sockets
        // are not left open.
        foreach (var device in m_devList)
        {
          (device.Sender as IDisposable)?.Dispose();
          device.CommandSender?.Dispose();
        }
        m_devList.Clear();
      }
      m_disposed = true;
    }

    // Implement IDisposable.
    // Do not make this method virtual.
    // A derived class should not be able to override this method.
    public void Dispose()
    {
      // Dispose of unmanaged resources.
      Dispose(true);
      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    // set bundle file path
    public void SetBundleFilePath(string path)
    {
      m_bundleFilePath = path;
    }

    // expand bundle file
    public void ExpandBundle()
    {
      // check bundle file
      if (File.Exists(m_bundleFilePath) == false)
        return;

      // Bundle infos are read before the model checks, so HasVXL1_Update20to25 can use them for
      // any bundle kind.
      BundleExpander be = new BundleExpander(m_bundleFilePath);
      m_bundleFileInfos = be.GetBundleFileInfos();

      // Adecia and VXL1 bundles are served from the expanded folder. Any other bundle is served
      // from the folder that holds the bundle file. GetFullPath and RM requests resolve firmware
      // paths against m_tftpPath.
      if (be.IsAdecia())
      {
        m_tftpPath = be.GetExpandPath();
        return;
      }

      FileInfo fi = new FileInfo(m_bundleFilePath);
      // The match ignores case, so "vxl1..." also counts.
      if (fi.Name.StartsWith("VXL1", StringComparison.CurrentCultureIgnoreCase))
      {
        m_tftpPath = be.GetExpandPath();
      }
      else
      {
        m_tftpPath = fi.Directory.FullName;
      }
    }

    // clear tftp path
    public void ClearTFTPPath()
    {
      // With an empty path, GetFullPath uses firmware paths as given.
      m_tftpPath = "";
    }

    // Get bundle infos
    public BundleExpander.BundleFileInfo[] GetBundleFileInfos()
    {
      return m_bundleFileInfos;
    }

    // clear target deive list
    public void ClearDeviceList()
    {
      foreach (var device in m_devList)
      {
        (device.Sender as IDisposable)?.Dispose();
        device.CommandSender?.Dispose();
      }
      m_devList.Clear();
    }

    // append device info
    public void AppendDevice(DeviceInfo dev, string path, string dantePath)
    {
      // check already added
      if (ContainsDevList(dev.IPAddress))
        return;

      // append td dev info
      TargetDeviceInfo tdi = new TargetDeviceInfo();
      tdi.IPAddress = dev.IPAddress;
      tdi.Model = dev.ModelName;
      tdi.Version = dev.FirmVer;
      tdi.SearchType = dev.SearchType;
      tdi.Password = dev.Password;
      tdi.PCAddress = dev.PCAddress;
      tdi.FirmwarePath = path;
      tdi.DantePath = dantePath;
      m_devList.Add(tdi);
    }

    // check already added device ip
    private bool ContainsDevList(string ip)
    {
      foreach (var td in m_devList)
      {
        // is already added?
        if (td.IPAddress == ip)
          return true;
      }
      return false;
    }

    // start update
    public bool StartUpdate()
    {
      // Returns false with nothing started when the list is empty or UDP port 69 cannot be bound.
      if (m_devList.Count == 0)
        return false;

      if (m_commandTimer == null)
      {
        m_commandTimer = new System.Windows.Forms.Timer();
        // This WinForms timer ticks on the UI thread. Each 100 ms tick starts at most one more
        // device, so starts are spaced out.
        m_commandTimer.Interval = 100;
        m_commandTimer.Tick += new EventHandler(CommandTimer_Tick);
      }

      // start tftp request receiver
      if (m_udpRequest == null)
      {
        try
        {
          m_udpRequest = new UdpClient(UDP_REQUEST_PORT);
        }
        catch (Exception e)
        {
          MessageBox.Show(e.Message);
          return false;
        }
      }
      // A socket left open by an earlier run is reused here and its receive loop is armed again.
      m_udpRequest.BeginReceive(new AsyncCallback(ReceiveRequestCallback), m_udpRequest);

      // start update
      foreach (var td in m_devList)
      {
        m_setUpdateStatus(td.IPAddress, UpdateStatus.UpdateWait, -1);
      }

      m_commandTimer.Start();
      return true;
    }

    private void CommandTimer_Tick(object sender, EventArgs e)
    {
      // start next updating device
      StartUpdateNextDevice();
    }

    // start next updating device
    private void StartUpdateNextDevice()
    {
      // number of current updating
      int num_sending = 0;
      // Only devices with a live sender count toward the limit. An RM device that got its command
      // but has no RRQ yet has no Sender, so it is not counted.
      foreach (var dev in m_devList)
      {
        // is under update?
        if (dev.Sender != null && dev.Sender.IsSending())
        {
          num_sending++;
        }
      }

      // over the communication limit?
      if (num_sending >= MAX_UPDATE_DEV)
        return;

      // find update device
      foreach (var dev in m_devList)
      {
        // Each device is started once: HTTP devices always get a Sender, and the other devices are
        // marked SentCommand.
        if (dev.Sender != null)
          continue;
        if (dev.SentCommand)
          continue;

        if(dev.SearchType == DeviceInfo.DeviceSearchType.HTTP)
        {
          StartUpdateByHttp(dev);
        }
        else
        {
          StartUpdateByScp(dev);
        }
        // One device per tick. The timer keeps running after all devices have started, until
        // CheckComplete stops it.
        break;
      }
    }

    // start update
    private void StartUpdateByScp(TargetDeviceInfo dev)
    {
      if (dev.SentCommand)
        return;

      // Set before any work, so the device is never retried, even when the model matches no branch
      // or a file read throws. A device with SentCommand and no Sender counts as finished in
      // IsCompleted, unless it is an RM device waiting for its transfer request.
      dev.SentCommand = true;
      if (dev.Model.StartsWith("RM"))
      {
        SCPCommandSender sender = new SCPCommandSender(IPAddress.Parse(dev.IPAddress), this);
        dev.CommandSender = sender;

        // The RRQ file name is turned back into backslashes and compared with FirmwarePath, so
        // both forms must stay in step.
        string path = dev.FirmwarePath.Replace('\\', '/');
        sender.SendUpdateRequest(dev.PCAddress, path);
      }
      else if (dev.Model.StartsWith("VXL1") ||
        dev.Model == "VXC2P" || dev.Model == "CTL-BN1")
      {

        // The whole image is read into memory. A missing file throws out of the timer tick.
        byte[] firmData = File.ReadAllBytes(GetFullPath(dev.FirmwarePath));

        if (dev.Model == "VXC2P")
        {
          // VXC2P and CTL-BN1 share the VXC2P FTP sequence and differ only in the password and
          // target file name.
          string commandPass = "PASS <VXC2P_FTP_PASSWORD>\r\n";
          string commandStor = "STOR vxc2p.bundle\r\n";
          dev.Sender = new VXC2PFileSender(
            dev.IPAddress, firmData, commandPass, commandStor, OnUpdateStatusChanged);
        }
        else if (dev.Model == "CTL-BN1")
        {
          string commandStor = "STOR ctl-bn1.bundle\r\n";
          dev.Sender = new VXC2PFileSender(
            dev.IPAddress, firmData, "PASS <CTL_BN1_FTP_PASSWORD>\r\n", commandStor, OnUpdateStatusChanged);
        }
        else
        {
          // 2.5以上への更新の場合には DANTEファイルの送信を行います
          if (Utility.IsSendDante(dev.Version) && dev.DantePath != null)
          {
            // The Dante module is sent only when the version the device reports parses as 2.5 or
            // later and a .dnt path was given.
            byte[] danteData = File.ReadAllBytes(GetFullPath(dev.DantePath));
            dev.Sender = new VXLFileSender(dev.IPAddress, firmData, danteData, OnUpdateStatusChanged);
          }
          else
          {
            dev.Sender = new VXLFileSender(dev.IPAddress, firmData, OnUpdateStatusChanged);
          }
        }
        dev.Sender.SendStart();
      }
    }

    private void StartUpdateByHttp(TargetDeviceInfo dev)
    {
      string path = GetFullPath(dev.FirmwarePath);
      // The whole file is read into memory; the sender gets the bare name with no folder or
      // extension.
      byte[] firmData = File.ReadAllBytes(path);
      string filename = GetFileName(path);
      dev.Sender = new HttpFileSender(dev.IPAddress, dev.Password, firmData, filename, OnUpdateStatusChanged);
      dev.Sender.SendStart();
    }

    // return full path
    private string GetFullPath(string path)
    {
      string fullpath = "";
      if (m_tftpPath != "")
      {
        fullpath = m_tftpPath + "\\" + path;
      }
      else
      {
        fullpath = path;
      }
      return fullpath;
    }

    // return filename
    private string GetFileName(string path)
    {
      // get filename
      var data = path.Split('\\');
      // Only backslash separates folders. The name is cut at its first dot: "a\fw.v2.bin" gives
      // "fw". A name with no dot makes index -1, and Substring throws.
      var filename = data[data.Length - 1];

      // remove extention
      var index = filename.IndexOf('.');
      return filename.Substring(0, index);
    }

    // receiving a request packet from rm
    private void ReceiveRequestCallback(IAsyncResult ar)
    {
      // Runs on a thread-pool thread. Any exception skips the re-arm at the end and stops
      // listening, including EndReceive on the socket that CheckComplete disposes.
      try
      {
        IPEndPoint endpoint = null;
        byte[] rcvBytes;
        rcvBytes = m_udpRequest.EndReceive(ar, ref endpoint);
        RequestPacket packet = new RequestPacket(rcvBytes);

        // Starts true and each failed check clears it, so true here means the request passed every
        // check.
        bool isValid = true;
        // check opecode
        if (packet.OpCode != RequestPacket.Opecode.RRQ) isValid = false;

        // check mode
        if (packet.Mode != "octet") isValid = false;

        // check filepath
        if (packet.FileName == string.Empty) isValid = false;
        string ip = endpoint.Address.ToString();
        string path = packet.FileName.Replace('/', '\\');
        // The requested name must equal the firmware path given for that source IP.
        if (CheckFilePath(ip, path) == false) isValid = false;

        TargetDeviceInfo info = FindInfo(ip);
        if (info == null) isValid = false;

        if (isValid)
        {
          // write log
          Console.WriteLine(string.Format("RRQ:{0}({1})", info.Model, info.IPAddress));

          //RM only
          if (info.Sender == null && info.Model.StartsWith("RM"))
          {
            string filepath = m_tftpPath + "\\" + path;
            if (info.Model.StartsWith("RM-WAP"))
            {
              // The reply goes to the RRQ's source port, and the block size from the request is
              // passed on.
              info.Sender = new RMWAPFileSender(ip, endpoint.Port, filepath, packet.BlockSize, OnUpdateStatusChanged);
            }
            else
            {
              info.Sender = new RMFileSender(ip, endpoint.Port, filepath, packet.BlockSize, OnUpdateStatusChanged);
            }
            info.Sender.SendStart();
          }
        }
        else
        {
          // A rejected request from a listed device marks it RRQError, which IsCompleted counts as
          // finished; it may have been the last one outstanding.
          if (info!=null)
          {
            info.RRQError = true;
            CheckComplete();
          }
        }

        // waiting the next request, unless that completed the update
        m_udpRequest?.BeginReceive(new AsyncCallback(ReceiveRequestCallback), m_udpRequest);
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
      }
    }

    // changing status by sending of update
    public void UpdateStarted(string ipAddress, bool start)
    {
      // forcing an update communication error callback
      if (start)
        return;

      // Any false start is reported as StartError with progress 0, then completion is rechecked.
      // No transfer request will come, so the device counts as finished like a rejected one.
      TargetDeviceInfo info = FindInfo(ipAddress);
      if (info != null)
        info.RRQError = true;
      m_setUpdateStatus(ipAddress, UpdateStatus.StartError, 0);

      // check complete
      CheckComplete();
    }

    // check requested file name
    private bool CheckFilePath(string ip, string path)
    {
      foreach (var info in m_devList)
      {
        // Only the first entry with this IP is checked; AppendDevice keeps IPs unique.
        if (info.IPAddress == ip)
        {
          if (info.FirmwarePath == path)
            return true;
          else
            return false;
        }
      }

      return false;
    }

    // find device information
    private TargetDeviceInfo FindInfo(string ip)
    {
      foreach (var info in m_devList)
      {
        if (info.IPAddress == ip)
        {
          return info;
        }
      }
      return null;
    }

    /// <summary>
    /// Called from sender threads, not the UI thread. Every status except Updating triggers a
    /// completion check.
    /// </summary>
    private void OnUpdateStatusChanged(string ip, UpdateStatus status, int progress)
    {
      // update device status
      m_setUpdateStatus(ip, status, progress);

      // is completed?
      if (status == UpdateStatus.Updating)
        return;

      // check all device
      CheckComplete();
    }

    // check all device is finished
    // Senders finish on their own threads, so one check runs at a time, and once the update has
    // completed (the socket is gone) a late status completes nothing again.
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void CheckComplete()
    {
      // check complete
      if (m_udpRequest != null && IsCompleted())
      {
        // Closing the socket ends the pending receive. Stopping the timer lets IsUpdating depend
        // only on the senders.
        m_udpRequest.Dispose();
        m_udpRequest = null;
        m_commandTimer?.Stop();

        // call back method
        m_completeUpdate();
      }
    }

    // is under updating?
    public bool IsUpdating()
    {
      // send command is updating?
      if (m_commandTimer != null && m_commandTimer.Enabled)
        return true;

      // Also true while the timer runs, even if no sender is active yet.
      bool isSending = false;
      foreach (var td in m_devList)
      {
        if (td.Sender != null && td.Sender.IsUpdating())
        {
          isSending = true;
          break;
        }
      }
      return isSending;
    }

    // has error in updating except skipped
    public bool HasError()
    {
      // Devices without a sender, whether skipped or rejected, never count as errors here.
      bool hasError = false;
      foreach (var td in m_devList)
      {
        if (td.Sender != null)
        {
          // has error other than skipping?
          if (td.Sender.HasError())
          {
            hasError = true;
            break;
          }
        }
      }
      return hasError;
    }

    // is completed?
    private bool IsCompleted()
    {
      int n = 0;
      foreach (var td in m_devList)
      {
        if (td.RRQError)
        {
          n++;
        }
        else if (td.SentCommand && td.Sender == null && td.CommandSender == null)
        {
          n++;
        }
        else
        if (td.Sender != null && td.Sender.IsFinished())
        {
          n++;
        }
      }
      // An empty list counts as completed.
      if (n == m_devList.Count)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// True only when every device is done and each one was skipped. A device with RRQError adds to
    /// n but not to sn, so it makes the result false.
    /// </summary>
    public bool IsAllSkipped()
    {
      int n = 0;
      int sn = 0;
      foreach (var td in m_devList)
      {
        if (td.RRQError)
        {
          n++;
        }
        else if (td.SentCommand && td.Sender == null)
        {
          n++;
          sn++;
        }
        else
        if (td.Sender != null)
        {
          if (td.Sender.IsFinished())
            n++;
          if (td.Sender.IsSkipped())
            sn++;
        }
      }
      if (n == m_devList.Count && n == sn)
      {
        return true;
      }
      return false;
    }

    // Does update data have mixed of firm2.5 and firm2.5-?
    public bool HasVXL1_Update20to25()
    {
      // contains firm 2.5-
      bool containsUnder = false;
      // Needs ExpandBundle to have set m_bundleFileInfos first. True only when a queued VXL1
      // device is below 2.5 and the bundle holds a VXL1 image at 2.5 or later.
      for (int i = 0; i < m_devList.Count; i++)
      {
        var device = m_devList[i];
        if (device.Model.StartsWith("VXL1"))
        {
          if (Utility.IsUnder2_5(device.Version))
          {
            containsUnder = true;
            break;
          }
        }
      }
      if (containsUnder == false)
        return false;

      // contains firm2.5+
      bool containsOver = false;
      for (int i = 0; i < m_bundleFileInfos.Length; i++)
      {
        var bundle = m_bundleFileInfos[i];
        if (bundle.Model.StartsWith("VXL1"))
        {
          if (Utility.IsOver2_5(bundle.Version))
          {
            containsOver = true;
            break;
          }
        }
      }
      if (containsOver == false)
        return false;

      return true;
    }
  }

  class Utility
  {
    // is sending DANTE module file from version
    public static bool IsSendDante(string version)
    {
      // Only the first two dot parts matter: "2.5" and "3.0" give true, "2.4.9" gives false,
      // "V2.10" is 2.10 and gives true. An empty string or a single part gives false, so
      // IsUnder2_5 of those is true.
      if (version.Length == 0)
        return false;
      string[] vers = version.Split('.');
      if (vers.Length < 2)
        return false;

      int major = ToIntVersion(vers[0]);
      int minor = ToIntVersion(vers[1]);
      if (major > 2)
        return true;
      if (major == 2)
      {
        if (minor >= 5)
          return true;
      }
      return false;
    }

    // is fifm version >= 2.5?
    public static bool IsOver2_5(string version)
    {
      return IsSendDante(version);
    }

    // is firm version < 2.5
    public static bool IsUnder2_5(string version)
    {
      return !IsSendDante(version);
    }

    // change to int from string
    public static int ToIntVersion(string version)
    {
      // convert to integer version
      while (version.Length > 0)
      {
        // Leading non-digits are dropped and the rest must parse whole: "V2" gives 2, "5b" gives
        // 0, and all non-digits give 0.
        if (char.IsDigit(version[0]))
        {
          int n = 0;
          int.TryParse(version, out n);
          return n;
        }
        version = version.Remove(0, 1);
      }
      return 0;
    }
  }
}
