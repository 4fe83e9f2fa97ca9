/*
 * Runs the base VXL FTP upload sequence with a caller-supplied password and STOR line, then
 * finishes with SITE apply bundle. The base sequence calls these overrides at its PASS, STOR and
 * SITE steps and stops at the first failure. Each override records its outcome in m_resultType,
 * which NotifyComplete reads once the sequence ends. The base constructor used here leaves the
 * DANTE data unset, so no second file is sent.
 */
using System.Net.Sockets;

namespace RMBrowseTool
{
  // file sender for VXC2P
  // This file sender requests installing to SDCard after updating firmware bundle
  class VXC2PFileSender : VXLFileSender
  {
    /// <summary>
    /// A 200 reply to this command is the only path to Completed.
    /// </summary>
    const string CommandSite = "SITE apply bundle\r\n";
    string m_commandPass = "";
    string m_commandStor = "";

    /// <summary>
    /// cmdPass and cmdStor are written exactly as given, so each must end with its own \r\n.
    /// </summary>
    public VXC2PFileSender(
        string ipAddress, 
        byte[] firmData,
        string cmdPass,
        string cmdStor,
        UpdateStatusChanged updateStatusChanged) : base(ipAddress, firmData, updateStatusChanged)
    {
      m_commandPass = cmdPass;
      m_commandStor = cmdStor;
    }

    // send PASS and check response
    protected override bool SendPass()
    {
      bool succeed = true;
      try
      {
        SendData(m_commandPass);
        // A reply not starting with 230 is a command error. Any exception, such as a read timeout
        // or the device closing the connection, is recorded as a timeout.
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

    // send STOR and check response
    protected override bool SendStor()
    {
      bool succeed = true;
      try
      {
        SendData(m_commandStor);
        // A 150 reply lets the base class write the firmware over the data connection opened by
        // PASV.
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

    // send SITE apply bundle and check response
    protected override bool SendSite()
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
    protected override void NotifyComplete()
    {
      // On Completed this always reports SendFinish, never Sending_DANTE. Any other result, None
      // included, reports Failed with progress 0.
      switch(m_resultType)
      {
        case ResultType.Completed:
          m_updateStatusChanged(m_ipAddress.ToString(), UpdateStatus.SendFinish, 0);
          break;

        default:
          m_updateStatusChanged(m_ipAddress.ToString(), UpdateStatus.Failed, 0);
          break;
      }
    }
  }
}
