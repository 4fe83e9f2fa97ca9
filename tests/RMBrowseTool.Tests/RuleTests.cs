using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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

            // GetResult is read straight after StartDetect with no wait, so the test relies on
            // StartDetect returning only once the result is set.
            Assert.Equal(HttpDeviceDetector.ResultType.AccessDenied, detector.GetResult());
        }

        [Fact]
        public void AnHttpReplyIsCompleteAtItsLengthInBytesAndCutShortWhenTheDeviceCloses()
        {
            // A device on this machine's side of the test network that closes before the body it
            // announced.
            var listener = new TcpListener(IPAddress.Parse("10.77.0.1"), 80);
            // Started before the detector connects, so its connection waits in the listener's
            // backlog.
            listener.Start();
            try
            {
                listener.AcceptTcpClientAsync().ContinueWith(accepted =>
                {
                    using (TcpClient client = accepted.Result)
                    {
                        client.GetStream().Read(new byte[1024], 0, 1024);
                        // The body sent is 17 bytes against the 100 announced, so the reader meets
                        // the close before the length is reached.
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{\"is-initialized\"");
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                });
                var probe = new HttpDeviceDetector("10.77.0.1", "");
                // The 10-second limit turns a reader that keeps waiting for the missing bytes into
                // a failure instead of a hang.
                Assert.True(Task.Run(() => probe.StartDetect()).Wait(10000));
                Assert.Equal(HttpDeviceDetector.ResultType.Invalid, probe.GetResult());
            }
            finally
            {
                listener.Stop();
            }

            try
            {
                // The é in the label takes two bytes in UTF-8, so the body's byte length is one
                // more than its character count; the reply must be read to its length in bytes for
                // the label to come back whole.
                TestNetwork.Up("10.77.0.17,http,Ralleria,RM-CR,Salle de réunion,V1.5.0,S0100017,00:A0:DE:77:00:17,rmpass,1,succeeded");
                var detector = new HttpDeviceDetector("10.77.0.17", "rmpass");
                detector.StartDetect();

                Assert.Equal(HttpDeviceDetector.ResultType.Valid, detector.GetResult());
                Assert.Equal("Salle de réunion", detector.GetInfo().Label);
            }
            finally
            {
                // Restores the default devices even if an assertion above failed.
                TestNetwork.Up(null);
            }
        }

        [Fact]
        public void ACancelledSearchStopsAndLeavesTheSearchDialogOpen()
        {
            Run(() =>
            {
                Start();
                string message = null;
                bool enabled = false;
                // The range .11 to .60 gives fifty addresses, so the search is still running when
                // Cancel is clicked.
                Ui.When(() => Ui.Open<TcpDeviceSearchDialog>() != null, () =>
                {
                    var dialog = Ui.Open<TcpDeviceSearchDialog>();
                    Ui.Field<TextBox>(dialog, "m_textBoxStart").Text = "10.77.0.11";
                    Ui.Field<TextBox>(dialog, "m_textBoxEnd").Text = "10.77.0.60";
                    Ui.Click(dialog, "m_buttonSearch");
                });
                Ui.When(() => Ui.Open<SearchProgressDialog>()?.Visible == true, () => Ui.Click(Ui.Open<SearchProgressDialog>(), "m_buttonCancel"));
                // Close becomes enabled once the cancelled search has stopped; the message is read
                // at that point.
                Ui.When(() => SearchDone(Ui.Open<SearchProgressDialog>()), () =>
                {
                    var progress = Ui.Open<SearchProgressDialog>();
                    message = Ui.Field<Label>(progress, "m_labelMessage").Text;
                    Ui.Click(progress, "m_buttonClose");
                    // Waits for the progress dialog to be gone, so Enabled is read on the search
                    // dialog it returns to; the search dialog is then cancelled so the modal call
                    // below can return.
                    Ui.When(() => Ui.Open<SearchProgressDialog>() == null, () =>
                    {
                        enabled = Ui.Open<TcpDeviceSearchDialog>().Enabled;
                        Ui.Click(Ui.Open<TcpDeviceSearchDialog>(), "m_buttonCancel");
                    });
                }, 10);
                // Opens the search dialog modally; the actions queued above drive it and close it.
                Ui.Call(m_form, "ToolStripMenuItemTcpDeviceSearch_Click", m_form, EventArgs.Empty);

                Assert.Equal("Device search canceled.", message);
                Assert.True(enabled);
            });
        }

        /// <summary>
        /// An RM-CG bundle in a folder of its own.
        /// </summary>
        private static string RmCgBundle()
        {
            // The archive holds only a model.json naming rm-cg at V1.4.0, enough for the manager
            // to take it as an RM-CG bundle.
            string work = NewFolder();
            BundleExpanderTests.Write(Path.Combine(work, "rm-cg/model.json"), "{\"model\": \"rm-cg\", \"version\": \"V1.4.0\"}");
            BundleExpanderTests.Run("tar", "-czf RM-CG_v140.tar.gz rm-cg", work);
            return Path.Combine(work, "RM-CG_v140.tar.gz");
        }

        [Fact]
        public void ATftpRequestForAFileNotOfferedGetsNoFileAndEndsTheUpdate()
        {
            string bundle = RmCgBundle();
            // The copy sits in the same folder as the offered bundle, so the requested file exists
            // on disk but is not the one being offered.
            File.Copy(bundle, Path.Combine(Path.GetDirectoryName(bundle), "other.tar.gz"));
            bool completed = false;
            var manager = new UpdateManager((ip, status, progress) => { }, () => completed = true);
            try
            {
                // Queued as FirmwareUpdateDialog queues it; with no message loop the program sends
                // no request itself, and the device asks for the other file of the folder.
                manager.SetBundleFilePath(bundle);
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
                // Showing that no transfer happens needs time for one to have started; three
                // seconds are given.
                Thread.Sleep(3000);

                Assert.Equal(0, TestNetwork.Logged("TFTP received"));
                // The refused request still ends the update: the completion callback has run.
                Assert.True(completed);
            }
            finally
            {
                manager.Dispose();
                TestNetwork.Up(null);
            }
        }

        [Fact]
        public void AnUpdateEndsOnlyOnceEachRmDeviceHasItsOutcome()
        {
            // An RM device here that answers the request late and never sends the start notice,
            // so its start fails after the other device's update has ended.
            var listener = new TcpListener(IPAddress.Parse("10.77.0.1"), 49280);
            // This listener acts as a second RM device at the PC's own address. It answers after 4
            // s and never sends the started notice.
            listener.Start();
            listener.AcceptTcpClientAsync().ContinueWith(accepted =>
            {
                NetworkStream ns = accepted.Result.GetStream();
                ns.Read(new byte[1024], 0, 1024);
                Thread.Sleep(4000);
                byte[] reply = Encoding.ASCII.GetBytes("OK event RM:FirmwareUpdate\n");
                ns.Write(reply, 0, reply.Length);
            });
            var statuses = new Dictionary<string, UpdateStatus>();
            string[] completed = null;
            var manager = new UpdateManager((ip, status, progress) => { lock (statuses) statuses[ip] = status; },
                () => { lock (statuses) completed = statuses.Select(s => s.Key + " " + s.Value).OrderBy(s => s).ToArray(); });
            try
            {
                Run(() =>
                {
                    // The update runs in the message loop of the program's window.
                    m_form = new MainForm(m_manager);
                    manager.SetBundleFilePath(RmCgBundle());
                    manager.ExpandBundle();
                    foreach (string ip in new[] { "10.77.0.11", "10.77.0.1" })
                    {
                        var device = new DeviceInfo { IPAddress = ip, ModelName = "RM-CG", FirmVer = "V1.3.0", PCAddress = "10.77.0.1" };
                        manager.AppendDevice(device, manager.GetBundleFileInfos()[0].Path, null);
                    }
                    Assert.True(manager.StartUpdate());

                    Assert.True(Ui.Pump(() => completed != null, 20));
                    Assert.Equal(new[] { "10.77.0.1 StartError", "10.77.0.11 Success" }, completed);
                });
            }
            finally
            {
                manager.Dispose();
                listener.Stop();
                TestNetwork.Up(null);
            }
        }

        [Fact]
        public void AnUpdateRequestWhoseStartNoticeCameWithTheReplyHasStarted()
        {
            // Started before SendUpdateRequest, so the request's connection is queued and then
            // taken by AcceptTcpClientAsync below.
            var listener = new TcpListener(IPAddress.Parse("10.77.0.1"), 49280);
            listener.Start();
            try
            {
                var statuses = new List<UpdateStatus>();
                var manager = new UpdateManager((ip, status, progress) => statuses.Add(status), () => { });
                new SCPCommandSender(IPAddress.Parse("10.77.0.1"), manager).SendUpdateRequest("10.77.0.1", "RM-CG_v140.tar.gz");
                using (TcpClient device = listener.AcceptTcpClientAsync().Result)
                {
                    NetworkStream ns = device.GetStream();
                    ns.Read(new byte[1024], 0, 1024);
                    // The OK reply and the started notice arrive in one write.
                    byte[] reply = Encoding.ASCII.GetBytes("OK event RM:FirmwareUpdate \"tftp://10.77.0.1/RM-CG_v140.tar.gz\"\n" +
                        "NOTIFY event RM:FirmwareUpdateStarted\n");
                    ns.Write(reply, 0, reply.Length);
                    // If the connection stays open, the read below throws after 3 s instead of
                    // returning 0.
                    ns.ReadTimeout = 3000;

                    // The request's connection is closed once the notice is read.
                    Assert.Equal(0, ns.Read(new byte[16], 0, 16));
                }
                // No status is reported for a request whose start notice came with its reply.
                Assert.Empty(statuses);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TransfersThatGetNoAnswerEndInError()
        {
            // An HTTP device without a password, and a TFTP peer here that never answers the
            // option packet.
            var statuses = new List<UpdateStatus>();
            var http = new HttpFileSender("10.77.0.17", "", new byte[100], "rm-cr", (ip, status, progress) => statuses.Add(status));
            http.SendStart();
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Parse("10.77.0.1"), 0)))
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "firmware");
                // Port 0 lets the system pick a free port; the peer socket is never read, so the
                // option packet sent to it gets no answer.
                var tftp = new RMFileSender("10.77.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port, file, 512, (ip, status, progress) => statuses.Add(status));
                Assert.True(tftp.SendStart());

                Assert.True(SpinWait.SpinUntil(() => statuses.Count == 2, 30000));
                // The HTTP sender reports first, so the list reads Failed then Error.
                Assert.Equal(new[] { UpdateStatus.Failed, UpdateStatus.Error }, statuses.ToArray());
                Assert.True(http.IsFinished() && tftp.IsFinished());
                tftp.Dispose();
            }
        }

        [Fact]
        public void DevicesReportingFailedOrSkippedEndInAnErrorMessage()
        {
            Run(() =>
            {
                try
                {
                    // The last field sets what each device reports for its update: one failed, one
                    // skipped.
                    TestNetwork.Up("10.77.0.11,ysdp scp,Ralleria,RM-CG,Ceiling Mic,V1.3.0,S0100011,00:A0:DE:77:00:11,,1,failed",
                        "10.77.0.12,ysdp scp,Ralleria,RM-CG,Second Mic,V1.3.0,S0100012,00:A0:DE:77:00:12,,1,skipped");
                    Start(2);
                    string message = Update(NestedBundle(), out string[] statuses);

                    // Rows are sorted by text, so Failed comes before Skip.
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
                    // Both answers carry serial S0100020; the MAC addresses are crossed so that
                    // the lower one, ending 21, belongs to 10.77.0.22.
                    TestNetwork.Up("10.77.0.21,ysdp scp,Ralleria,RM-CR,Processor,V1.5.0,S0100020,00:A0:DE:77:00:22,,1,succeeded",
                        "10.77.0.22,ysdp scp,Ralleria,RM-CR,Processor,V1.5.0,S0100020,00:A0:DE:77:00:21,,1,succeeded");
                    Start(1);

                    // Pumping 2 s without a second row appearing shows the duplicate is dropped,
                    // not merely late.
                    Assert.False(Ui.Pump(() => Rows.Count > 1, 2));
                    // SubItems[3] is the IP column, the one Row matches on.
                    Assert.Equal("10.77.0.22", Rows[0].SubItems[3].Text);
                }
                finally
                {
                    TestNetwork.Up(null);
                }
            });
        }

        [Fact]
        public void ADeviceThatRefusesItsQueryIsNotListed()
        {
            TextWriter output = Console.Out;
            Run(() =>
            {
                try
                {
                    TestNetwork.Up("10.77.0.11,ysdp scp,Ralleria,RM-CG,Ceiling Mic,V1.3.0,S0100011,00:A0:DE:77:00:11,,1,succeeded",
                        "10.77.0.20,ysdp,Ralleria,RM-CG,No Query,V1.3.0,S0100020,00:A0:DE:77:00:20,,1,succeeded");
                    // The query is retried until the round ends, 5 s after the request; its many
                    // retry lines are dropped.
                    Console.SetOut(TextWriter.Null);
                    Start(1);

                    // Six seconds outlast the 5-second round, so a late row for the refused device
                    // would be caught.
                    Assert.False(Ui.Pump(() => Rows.Count > 1, 6));
                    Assert.Equal("Ceiling Mic", Rows[0].SubItems[1].Text);
                }
                finally
                {
                    // Console output is restored even if an assertion failed.
                    Console.SetOut(output);
                    TestNetwork.Up(null);
                }
            });
        }

        [Fact]
        public void DevicesSharingASerialNumberAreListedOnceBySearch()
        {
            Run(() =>
            {
                try
                {
                    // Devices that answer only SCP are not found by discovery, so Start expects no
                    // rows before the search.
                    TestNetwork.Up("10.77.0.11,scp,Ralleria,RM-CG,Ceiling Mic,V1.3.0,S0100011,00:A0:DE:77:00:11,,1,succeeded",
                        "10.77.0.12,scp,Ralleria,RM-CG,Second Mic,V1.3.0,S0100011,00:A0:DE:77:00:12,,1,succeeded");
                    Start(0);
                    SearchFile("10.77.0.11,,,,,", "10.77.0.12,,,,,");

                    // A successful search closes the search dialog.
                    Assert.Null(Ui.Open<TcpDeviceSearchDialog>());
                    Assert.Equal(1, Rows.Count);
                }
                finally
                {
                    TestNetwork.Up(null);
                }
            });
        }

        [Fact]
        public void AToolThatCannotStartLeavesTheButtonsEnabled()
        {
            // A tool file that may not be run.
            string folder = NewFolder();
            // An empty file named as the tool, found through the working directory set by
            // RunInFolder.
            BundleExpanderTests.Write(Path.Combine(folder, "Tools/PresetRecall.exe"), "");
            RunInFolder(folder, () =>
            {
                m_form = new MainForm(m_manager);
                var item = Ui.Field<ToolStripMenuItem>(m_form, "presetRecallPToolStripMenuItem");
                // Clicked twice, so the second launch is tried after the first one's failure.
                item.PerformClick();
                item.PerformClick();

                Assert.True(m_form.IsRefreshButtonEnabled());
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
                    // Waits for the detector to start; the result is ignored because it may have
                    // finished already.
                    Ui.Pump(() => Ui.Field<bool>(detector, "m_running"), 5);
                    // The gone device's row is kept, so the count stays at seven once detection
                    // has ended.
                    Assert.True(Ui.Pump(() => !Ui.Field<bool>(detector, "m_running") && Rows.Count == 7, 20));

                    // Only the vanished device is greyed; rows for devices still present keep
                    // their color.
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
