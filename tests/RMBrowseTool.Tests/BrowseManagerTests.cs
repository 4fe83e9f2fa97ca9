/*
 * Checks that loading a device list file keeps only rows with a valid address and enough columns,
 * takes the password from the sixth column, and returns false for a file that does not exist.
 */
using System.IO;
using Xunit;

namespace RMBrowseTool.Tests
{
    public class BrowseManagerTests
    {
        [Fact]
        public void LoadTakesAddressesAndPasswordsAndSkipsShortOrBadRows()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ProgramSession.Header + "\r\n" +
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
