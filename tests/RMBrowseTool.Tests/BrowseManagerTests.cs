using System.IO;
using System.Reflection;
using Xunit;

namespace RMBrowseTool.Tests
{
    public class BrowseManagerTests
    {
        private const string Header = "IP Address,Model,Label,Version,MAC Address,Password";

        /// <summary>
        /// Hands a device to the manager the way the detectors' DetectedDevice event does.
        /// </summary>
        private static void Detected(BrowseManager manager, string maker, string model, string ip)
        {
            var info = new DeviceInfo
            {
                MakerName = maker, ModelName = model, Label = "Room-1", FirmVer = "V1.0.0",
                IPAddress = ip, MacAddress = "00:A0:DE:00:00:01", SearchType = DeviceInfo.DeviceSearchType.YSDP,
            };
            typeof(BrowseManager).GetMethod("DetectedDevice", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(manager, new object[] { info });
        }

        [Fact]
        public void SaveWritesListedDevicesAndLoadReadsThemBack()
        {
            var manager = new BrowseManager();
            Detected(manager, "Ralleria", "RM-CG", "10.77.0.11");
            Detected(manager, "Other Maker", "RM-CG", "10.77.0.19");
            string file = Path.GetTempFileName();

            manager.SaveDeviceListFile(file);

            Assert.Equal(new[] { Header, "10.77.0.11,RM-CG,Room-1,V1.0.0,00:A0:DE:00:00:01," }, File.ReadAllLines(file));
            Assert.True(manager.LoadDeviceListFile(file));
            Assert.Equal(new[] { "10.77.0.11" }, manager.GetSearchIPAddress());
        }

        [Fact]
        public void LoadTakesAddressesAndPasswordsAndSkipsShortOrBadRows()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Header + "\r\n" +
                "10.77.0.17,,,,,secret\r\n" +
                "10.77.0.18,RM-TT\r\n" +
                "not-an-address,RM-CG,a,b,c,d\r\n");
            var manager = new BrowseManager();

            Assert.True(manager.LoadDeviceListFile(file));
            Assert.Equal(new[] { "10.77.0.17" }, manager.GetSearchIPAddress());
            Assert.Equal("secret", manager.GetPassword("10.77.0.17"));
            Assert.False(manager.LoadDeviceListFile(file + ".missing"));
        }
    }
}
