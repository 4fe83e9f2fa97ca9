using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RMBrowseTool
{
  // file sender for VXL
  class VXLFileSender : IDisposable, IFileSender
  {
    // The state of control or data connection
    public enum ResultType
    {
      None,
      Error_Timeout,
      Error_Command,
      Completed
    };

    // controll data
    protected IPAddress m_ipAddress = null;

    private TcpClient m_controlTcp = null;
    protected NetworkStream m_controlStream = null;

    // data data
    private TcpClient m_dataTcp = null;

    // disposed flag
    bool m_disposed = false;

    /// <summary>
    /// Stays None until a step fails or SITE succeeds. HasError treats None as no error.
    /// </summary>
    protected ResultType m_resultType = ResultType.None;

    // file data
    byte[] m_firmData = null;
    byte[] m_danteData = null;

    // Size of data arrays
    const int BufferSize = 1024;

    // Port numbers used in different modes
    const int FtpPortNumber = 21;   // For VXL-1

    const int ScpPortNumber = 49280; // For RM

    // Timeout values in units of milliseconds
    const int UpdateModeWaitTime = 60 * 1000; // 60 seconds for restart

    const int WriteCommandTimeout = 5000;   // 5 seconds for sending command.
    protected const int ReadCommandTimeout = 5000;   // 5 seconds for receiving reply.

    const int SendFirmFileTimeout = 120 * 1000; // 120 seconds for sending firm file

    const int ReadReplyWriteFileTimeout = 120 * 1000; // 120 seconds for receiving reply after sending file

    // VXL1 FTP Command names
    const string CommandUser = "USER ralleria\r\n";
    const string CommandPass = "PASS <VXL1_FTP_PASSWORD>\r\n";
    const string CommandType = "TYPE I\r\n";
    const string CommandPasv = "PASV\r\n";
    const string CommandStor = "STOR VXL1_PROG.BIN\r\n";
    const string CommandDanteStor = "STOR VXL1_DANTE.dnt\r\n";
    const string CommandSite = "SITE apply prog\r\n";

    bool m_updating = false;
    bool m_finished = false;

    public delegate void UpdateStatusChanged(
        string ip, UpdateStatus status, int progress);

    protected UpdateStatusChanged m_updateStatusChanged = null;

    // constructor
    public VXLFileSender(
        string ipAddress,
        byte[] firmData,
        UpdateStatusChanged updateStatusChanged)
    {
      m_updateStatusChanged = updateStatusChanged;
      m_ipAddress = IPAddress.Parse(ipAddress);
      m_firmData = firmData;
    }

    // constructor
    public VXLFileSender(
        string ipAddress,
        byte[] firmData,
        byte[] danteData,
        UpdateStatusChanged updateStatusChanged)
    {
      m_updateStatusChanged = updateStatusChanged;
      m_ipAddress = IPAddress.Parse(ipAddress);
      m_firmData = firmData;
      m_danteData = danteData;
    }

    // start
    public bool SendStart()
    {
      // A second call returns false once the sequence has opened its control connection.
      if (m_controlTcp != null)
      {
        return false;
      }

      if (m_firmData == null)
        return false;

      // create thread to update
      Task task = new Task(SeqUpdate);
      // Runs on the thread pool, so status callbacks arrive on that thread.
      task.Start();
      return true;
    }

    /// <summary>
    /// Each step needs its FTP reply: greeting 220, USER 331, PASS 230, TYPE 200, PASV 227 plus a
    /// data connection, STOR 150, and 226 after the file. The Dante file repeats TYPE, PASV and
    /// STOR, then SITE needs 200. The first failure skips the rest, and m_resultType keeps its
    /// cause.
    /// </summary>
    private void SeqUpdate()
    {
      // fail summary flag
      bool succeed = false;

      // start sender
      m_updating = true;
      m_updateStatusChanged(m_ipAddress.ToString(), UpdateStatus.Updating, -1);

      // transfer sequence
      succeed = StartFTP();

      if (succeed == true)
      {
        succeed = SendUser();
      }

      if (succeed == true)
      {
        succeed = SendPass();
      }

      if (succeed == true)
      {
        succeed = SendType();
      }

      if (succeed == true)
      {
        succeed = SendPasv();
      }

      if (succeed == true)
      {
        succeed = SendStor();
      }

      if (succeed == true)
      {
        succeed = SendFirmFile();
      }

      // 2.5以上への更新の場合には DANTEファイルの送信を行います
      if (m_danteData != null)
      {
        // SendFile closes the data connection after each file, so a new PASV connection is needed
        // for the second file.
        if (succeed == true)
        {
          succeed = SendType();
        }
        if (succeed == true)
        {
          succeed = SendPasv();
        }
        if (succeed == true)
        {
          succeed = SendDanteStor();
        }
        if (succeed == true)
        {
          succeed = SendDanteFile();
        }
      }

      if (succeed == true)
      {
        succeed = SendSite();
      }

      // end sender
      m_finished = true;
      m_updating = false;

      NotifyComplete();
    }

    private bool StartFTP()
    {
      bool succeed = true;

      try
      {
        m_controlTcp = new TcpClient();
        m_controlTcp.Connect(m_ipAddress, FtpPortNumber);
        m_controlStream = m_controlTcp.GetStream();
        // The greeting must be read before USER is sent.
        string response = ReadResponse(m_controlStream, ReadCommandTimeout);

        // check response
        if (!response.StartsWith("220"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send USER and check response
    private bool SendUser()
    {
      bool succeed = true;
      try
      {
        SendData(CommandUser);
        string response = ReadResponse(m_controlStream, ReadCommandTimeout);
        // check response
        if (!response.StartsWith("331"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send PASS and check response
    protected virtual bool SendPass()
    {
      bool succeed = true;
      try
      {
        SendData(CommandPass);

        string response = ReadResponse(m_controlStream, ReadCommandTimeout);
        // check response
        if (!response.StartsWith("230"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send TYPE and check response
    private bool SendType()
    {
      bool succeed = true;
      try
      {
        SendData(CommandType);
        string response = ReadResponse(m_controlStream, ReadCommandTimeout);
        // check response
        if (!response.StartsWith("200"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send PASV and check response
    private bool SendPasv()
    {
      bool succeed = true;
      try
      {
        SendData(CommandPasv);
        string response = ReadResponse(m_controlStream, ReadCommandTimeout);
        if (!response.StartsWith("227"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
        else
        {
          // get data port number
          int n = GetPortNumber(response);
          if (n == -1)
          {
            m_resultType = ResultType.Error_Command;
            succeed = false;
          }
          else
          {
            m_dataTcp = new TcpClient();
            m_dataTcp.Connect(m_ipAddress, n);
          }
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send STOR and check response
    protected virtual bool SendStor()
    {
      bool succeed = true;
      try
      {
        SendData(CommandStor);
        string response = ReadResponse(m_controlStream, ReadCommandTimeout);

        // check response
        if (!response.StartsWith("150"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send sending DANTE.dnt command and check response
    private bool SendDanteStor()
    {
      bool succeed = true;
      try
      {
        SendData(CommandDanteStor);
        string response = ReadResponse(m_controlStream, ReadCommandTimeout);

        // check response
        if (!response.StartsWith("150"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send firm file to vxl
    bool SendFirmFile()
    {
      bool succeed = SendFile(m_firmData);
      if (!succeed)
        return false;

      try
      {
        // The longer timeout covers the wait for the transfer result after the data connection
        // closes.
        string response = ReadResponse(m_controlStream, ReadReplyWriteFileTimeout);

        // check response
        if (!response.StartsWith("226"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send file data
    bool SendFile(byte[] file)
    {
      bool succeed = true;
      try
      {
        // A write failure is recorded as Error_Command and a close failure as Error_Timeout.
        // Closing the data connection marks the end of the file for the server.
        try
        {
          // open data communication
          using (var stream = m_dataTcp.GetStream())
          {
            // 送信時のタイムアウト値をセットします
            stream.WriteTimeout = SendFirmFileTimeout;
            // send file data
            stream.Write(file, 0, file.Length);
          }
        }
        catch
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }

        m_dataTcp.Close();
        m_dataTcp = null;
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send DANTE.dnt file to vxl
    bool SendDanteFile()
    {
      bool succeed = SendFile(m_danteData);
      if (!succeed)
        return false;

      try
      {
        string response = ReadResponse(m_controlStream, ReadReplyWriteFileTimeout);

        // check response
        if (!response.StartsWith("226"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // send SITE and check response
    protected virtual bool SendSite()
    {
      bool succeed = true;
      try
      {
        SendData(CommandSite);

        string response = ReadResponse(m_controlStream, ReadCommandTimeout);
        // check response
        if (!response.StartsWith("200"))
        {
          m_resultType = ResultType.Error_Command;
          succeed = false;
        }
        else
        {
          m_resultType = ResultType.Completed;
        }
      }
      catch
      {
        m_resultType = ResultType.Error_Timeout;
        succeed = false;
      }
      return succeed;
    }

    // notify completion of sending
    protected virtual void NotifyComplete()
    {
      switch (m_resultType)
      {
        case ResultType.Completed:
          // With a Dante file, success is reported as Sending_DANTE instead of SendFinish.
          m_updateStatusChanged(m_ipAddress.ToString(), (m_danteData == null) ? UpdateStatus.SendFinish : UpdateStatus.Sending_DANTE, 0);
          break;

        default:
          m_updateStatusChanged(m_ipAddress.ToString(), UpdateStatus.Failed, 0);
          break;
      }
    }

    // read response
    protected string ReadResponse(NetworkStream stream, int timeout = ReadCommandTimeout)
    {
      string response_all = "";

      // Reads until the text ends in a newline. Replies that arrive together come back as one
      // string, and callers check only its start. A closed connection throws, and callers record
      // that as Error_Timeout.
      while (!response_all.EndsWith("\n"))
      {
        byte[] responseByte = new byte[BufferSize];
        stream.ReadTimeout = timeout;
        int bytesRead = stream.Read(responseByte, 0, responseByte.Length);
        if (bytesRead > 0)
        {
          string response = new ASCIIEncoding().GetString(responseByte, 0, bytesRead);
          response_all += response;
        }
        else
        {
          // connection closed by the device
          throw new IOException("Connection closed.");
        }
      }

      return response_all;
    }

    // send string data to stream
    private void SendData(NetworkStream stream, string data)
    {
      byte[] b = new ASCIIEncoding().GetBytes(data);
      stream.Write(b, 0, b.Length);
    }

    // send string data
    protected void SendData(string data)
    {
      // Set on every send, so each command gets its own 5-second write limit.
      m_controlStream.WriteTimeout = WriteCommandTimeout;
      SendData(m_controlStream, data);
    }

    // get data port number from string
    private int GetPortNumber(string data)
    {
      // Example: "227 (192,168,0,10,195,80)" gives the fields "(192","168","0","10","195","80", so
      // the port is 195*256+80=50000. The host fields are ignored, and the data connection goes to
      // the control address.
      int start = data.IndexOf('(');
      if (start == -1)
        return -1;
      int end = data.IndexOf(')');
      if (end == -1)
        return -1;
      string[] pasv = data.Substring(start, end - start).Split(',');
      if (pasv.Length != 6)
        return -1;
      int p1, p2;
      if (!int.TryParse(pasv[4], out p1))
        return -1;
      if (!int.TryParse(pasv[5], out p2))
        return -1;
      return p1 * 256 + p2;
    }

    // Implement IDisposable.
    // Do not make this method virtual.
    // A derived class should not be able to override this method.
    public void Dispose()
    {
      Dispose(true);
      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    // dispose
    protected virtual void Dispose(bool disposing)
    {
      // If you need thread safety, use a lock around these  
      // operations, as well as in your methods that use the resource.
      if (m_disposed)
        return;

      // Closing the sockets while the sequence runs makes its next read or write throw, and the
      // step records Error_Timeout.
      if (disposing)
      {
        // Dispose managed resources.
        if (m_controlTcp != null)
        {
          m_controlTcp.Close();
        }
        if (m_dataTcp != null)
        {
          m_dataTcp.Close();
        }
      }
      // Indicate that the instance has been disposed.
      m_disposed = true;
    }

    // Finalizer for this class.
    // Do not provide finalizers in types derived from this class.
    ~VXLFileSender()
    {
      // Do not re-create Dispose clean-up code here.
      // Calling Dispose(false) is optimal in terms of
      // readability and maintainability.
      Dispose(false);
    }

    // finished?
    public bool IsFinished()
    {
      return m_finished;
    }

    // is under updating?
    public bool IsUpdating()
    {
      return m_updating;
    }

    /// <summary>
    /// None counts as no error, so a sender that has not finished any step reports no error.
    /// </summary>
    public bool HasError()
    {
      bool hasError = false;
      switch (m_resultType)
      {
        case ResultType.Error_Timeout:
        case ResultType.Error_Command:
          hasError = true;
          break;

        case ResultType.Completed:
          break;
      }
      return hasError;
    }

    /// <summary>
    /// True from construction until the sequence ends, so a new sender counts toward the manager's
    /// limit before its task runs.
    /// </summary>
    public bool IsSending()
    {
      return !m_finished;
    }

    public bool IsSkipped()
    {
      return false;
    }
  }
}
