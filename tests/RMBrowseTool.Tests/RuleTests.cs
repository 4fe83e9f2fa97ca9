using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RMBrowseTool.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on, against the device stand-in.
    /// </summary>
    public class RuleTests : ProgramSession
    {
        [Fact]
        public void AWrongPasswordIsAccessDenied()
        {
            var detector = new HttpDeviceDetector("10.77.0.17", "wrong");

            detector.StartDetect();

            Assert.Equal(HttpDeviceDetector.ResultType.AccessDenied, detector.GetResult());
        }

        [Fact]
        public void ACancelledSearchStopsAndLeavesTheSearchDialogOpen()
        {
            Run(() =>
            {
                Start();
                string message = null;
                bool enabled = false;
                Ui.When(() => Ui.Open<TcpDeviceSearchDialog>() != null, () =>
                {
                    var dialog = Ui.Open<TcpDeviceSearchDialog>();
                    Ui.Field<TextBox>(dialog, "m_textBoxStart").Text = "10.77.0.11";
                    Ui.Field<TextBox>(dialog, "m_textBoxEnd").Text = "10.77.0.60";
                    Ui.Click(dialog, "m_buttonSearch");
                });
                Ui.When(() => Ui.Open<SearchProgressDialog>()?.Visible == true, () => Ui.Click(Ui.Open<SearchProgressDialog>(), "m_buttonCancel"));
                Ui.When(() => SearchDone(Ui.Open<SearchProgressDialog>()), () =>
                {
                    var progress = Ui.Open<SearchProgressDialog>();
                    message = Ui.Field<Label>(progress, "m_labelMessage").Text;
                    Ui.Click(progress, "m_buttonClose");
                    Ui.When(() => Ui.Open<SearchProgressDialog>() == null, () =>
                    {
                        enabled = Ui.Open<TcpDeviceSearchDialog>().Enabled;
                        Ui.Click(Ui.Open<TcpDeviceSearchDialog>(), "m_buttonCancel");
                    });
                }, 10);
                Ui.Call(m_form, "ToolStripMenuItemTcpDeviceSearch_Click", m_form, EventArgs.Empty);

                Assert.Equal("Device search canceled.", message);
                Assert.True(enabled);
            });
        }

        [Fact]
        public void ATftpRequestForAFileNotOfferedGetsNoFile()
        {
            string work = NewFolder();
            BundleExpanderTests.Write(Path.Combine(work, "rm-cg/model.json"), "{\"model\": \"rm-cg\", \"version\": \"V1.4.0\"}");
            BundleExpanderTests.Run("tar", "-czf RM-CG_v140.tar.gz rm-cg", work);
            File.Copy(Path.Combine(work, "RM-CG_v140.tar.gz"), Path.Combine(work, "other.tar.gz"));
            var manager = new UpdateManager((ip, status, progress) => { }, () => { });
            try
            {
                // Queued as FirmwareUpdateDialog queues it; with no message loop the program sends
                // no request itself, and the device asks for the other file of the folder.
                manager.SetBundleFilePath(Path.Combine(work, "RM-CG_v140.tar.gz"));
                manager.ExpandBundle();
                var device = new DeviceInfo { IPAddress = "10.77.0.11", ModelName = "RM-CG", FirmVer = "V1.3.0", PCAddress = "10.77.0.1" };
                manager.AppendDevice(device, manager.GetBundleFileInfos()[0].Path, null);
                Assert.True(manager.StartUpdate());
                using (var scp = new TcpClient("10.77.0.11", 49280))
                {
                    byte[] request = Encoding.ASCII.GetBytes("event RM:FirmwareUpdate \"tftp://10.77.0.1/other.tar.gz\"\n");
                    scp.GetStream().Write(request, 0, request.Length);
                    Assert.True(Ui.Pump(() => TestNetwork.Logged("10.77.0.11 TFTP RRQ other.tar.gz") == 1, 5));
                }
                Thread.Sleep(3000);

                Assert.Equal(0, TestNetwork.Logged("TFTP received"));
            }
            finally
            {
                manager.Dispose();
                TestNetwork.Up(null);
            }
        }

        [Fact]
        public void DevicesReportingFailedOrSkippedEndInAnErrorMessage()
        {
            Run(() =>
            {
                try
                {
                    TestNetwork.Up("10.77.0.11,ysdp scp,Ralleria,RM-CG,Ceiling Mic,V1.3.0,S0100011,00:A0:DE:77:00:11,,1,failed",
                        "10.77.0.12,ysdp scp,Ralleria,RM-CG,Second Mic,V1.3.0,S0100012,00:A0:DE:77:00:12,,1,skipped");
                    Start(2);
                    string message = Update(NestedBundle(), out string[] statuses);

                    Assert.Equal(new[] { "RM-CG Failed", "RM-CG Skip" }, statuses);
                    Assert.Contains("Firmware update failed on some devices.", message);
                }
                finally
                {
                    TestNetwork.Up(null);
                }
            });
        }

        [Fact]
        public void TwoRmcrAnswersSharingASerialListTheLowerMacAddress()
        {
            Run(() =>
            {
                try
                {
                    TestNetwork.Up("10.77.0.21,ysdp scp,Ralleria,RM-CR,Processor,V1.5.0,S0100020,00:A0:DE:77:00:22,,1,succeeded",
                        "10.77.0.22,ysdp scp,Ralleria,RM-CR,Processor,V1.5.0,S0100020,00:A0:DE:77:00:21,,1,succeeded");
                    Start(1);

                    Assert.False(Ui.Pump(() => Rows.Count > 1, 2));
                    Assert.Equal("10.77.0.22", Rows[0].SubItems[3].Text);
                }
                finally
                {
                    TestNetwork.Up(null);
                }
            });
        }

        [Fact]
        public void RowsFoundBySearchTurnLostAfterARefreshWhenTheDeviceIsGone()
        {
            Run(() =>
            {
                try
                {
                    Start();
                    SearchFile("10.77.0.17,,,,,rmpass");
                    TestNetwork.Up(DefaultDevices().Where(line => !line.StartsWith("10.77.0.17,")).ToArray());
                    Refresh();
                    object detector = Ui.Field<object>(m_manager, "m_tcpDetector");
                    Ui.Pump(() => Ui.Field<bool>(detector, "m_running"), 5);
                    Assert.True(Ui.Pump(() => !Ui.Field<bool>(detector, "m_running") && Rows.Count == 7, 20));

                    Assert.Equal(Color.LightGray, Row("10.77.0.17").SubItems[1].ForeColor);
                    Assert.NotEqual(Color.LightGray, Row("10.77.0.11").SubItems[1].ForeColor);
                }
                finally
                {
                    TestNetwork.Up(null);
                }
            });
        }
    }
}
