/*
 * Holds one found device's details as strings that default to empty, plus how it was found and its
 * state. SearchType is YSDP when DeviceDetector filled it and HTTP when HttpDeviceDetector did.
 * Status is a flag set, so an uninitialised device found over HTTP carries NeedLogin |
 * NeedValidate, value 3.
 */
using System;

namespace RMBrowseTool
{
    public class DeviceInfo
    {
        public string MakerName { get; set; } = "";
        public string ModelName { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string IPAddress { get; set; } = "";
        public string ID { get; set; } = "";
        public string Label { get; set; } = "";
        public string FirmVer { get; set; } = "";
        public string SerialNo { get; set; } = "";

        public string SubnetMask { get; set; } = "";
        public string Password { get; set; } = "";

        public DeviceSearchType SearchType { get; set; }
        public DeviceStatus Status { get; set; }

        public string PCAddress { get; set; } = "";

        public DeviceInfo()
        {
        }

        public enum DeviceSearchType
        {
            None = 0,
            YSDP = 1,
            SCP = 2,
            HTTP = 3,
        }

        [Flags]
        public enum DeviceStatus
        {
            None = 0,
            NeedLogin = 1,
            NeedValidate = 2,
            Lost = 4
        }
    }
}
