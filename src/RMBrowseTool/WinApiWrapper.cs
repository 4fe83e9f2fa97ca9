/*
 * Looks up a device's MAC address with the Windows SendARP call and stores it on the DeviceInfo as
 * upper-case hex pairs joined by colons.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RMBrowseTool
{
  class WinApiWrapper
  {
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    static extern int SendARP(int DestIP, int SrcIp, byte[] pMacAddr, ref int PhyAddrLen);

    public static bool GetMacAddress(uint ip, DeviceInfo info)
    {
      // The byte order is reversed so the integer handed to SendARP is in network order.
      var destIp = BitConverter.ToInt32(BitConverter.GetBytes(ip).Reverse().ToArray(), 0);
      byte[] macAddr = new byte[6];
      int macAddrLen = macAddr.Length;
      int res = SendARP(destIp, 0, macAddr, ref macAddrLen);
      // Any nonzero result leaves info unchanged.
      if (res != 0)
      {
        return false;
      }
      string sMacAddr = String.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}", macAddr[0], macAddr[1], macAddr[2], macAddr[3], macAddr[4], macAddr[5]).ToUpper();
      info.MacAddress = sMacAddr;
      return true;
    }
  }
}
