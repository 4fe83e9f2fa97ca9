/*
 * Runs each job of the program end to end and checks what it leaves behind: the rows of the device
 * list, files the program writes, counts of lines in the test network's log, and the argument file
 * of a companion tool. Every test works inside Run or RunInFolder from ProgramSession, and most
 * begin with Start. m_form and m_manager carry the form and the manager from step to step. Actions
 * on a form or dialog are set up before the call that opens it, and they keep what they read in
 * locals that the asserts check after that call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RMBrowseTool.Tests
{
    /// <summary>
    /// One test for each job of the program, run through MainForm and its dialogs against the
    /// device stand-in (stubs/Devices/devices.csv) on the test network.
    /// </summary>
    public class JobTests : ProgramSession
    {
        [Fact]
        public void StartListsTheMakersDevicesOnThePickedNetwork()
        {
            Run(() =>
            {
                // rows is filled inside the action that closes the form and is read only once
                // Program.Main has returned.
                string[][] rows = null;
                Ui.When(() => Ui.Open<NetworkDialog>() != null, () => PickTestNetwork(Ui.Open<NetworkDialog>()));
                // m_form is assigned inside the condition, so the action closes the form that
                // Program.Main opened.
                Ui.When(() => (m_form = Ui.Open<MainForm>()) != null && Rows.Count == 6, () =>
                {
                    // Sorting by the first column (the model) puts RM-CG at rows[1] and RM-TT at
                    // rows[2], which the asserts below rely on.
                    rows = Rows.Cast<ListViewItem>().OrderBy(r => r.Text)
                        .Select(r => r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
                    m_form.Close();
                }, 15);

                // Main is static and non-public, so it is found by reflection. Invoke with null
                // arguments works only because Main takes no parameters.
                typeof(MainForm).Assembly.GetType("RMBrowseTool.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

                Assert.Equal(new[] { "CTL-BN1", "RM-CG", "RM-TT", "RM-WAP", "VXC2P", "VXL1-16P" }, rows.Select(r => r[0]));
                // The columns run model, label, version, IP address, MAC address, subnet mask and
                // a last column, which is "1" here and "0" for RM-TT.
                Assert.Equal(new[] { "RM-CG", "Ceiling Mic", "V1.3.0", "10.77.0.11", "00:A0:DE:77:00:11", "255.255.255.0", "1" }, rows[1]);
                Assert.Equal("0", rows[2][6]);
            });
        }

        [Fact]
        public void RefreshListsOnlyTheDevicesThatAnswerAgain()
        {
            Run(() =>
            {
                Start();
                try
                {
                    TestNetwork.Up(DefaultDevices().Where(line => !line.StartsWith("10.77.0.12,")).ToArray());
                    Refresh();

                    // Six devices less the one left out give five rows.
                    Assert.True(Ui.Pump(() => Rows.Count == 5, 15));
                    Assert.Null(Row("10.77.0.12"));
                }
                finally
                {
                    // Up(null) sits in finally, so it runs even when an assertion above throws.
                    TestNetwork.Up(null);
                }
            });
        }

        [Fact]
        public void NetworkButtonRediscoversOnThePickedNetwork()
        {
            Run(() =>
            {
                Start();
                // A baseline is taken before the click, so the answers from the discovery at
                // start-up are not counted as the seven expected below.
                int answers = TestNetwork.Logged("YSDP response");
                Ui.When(() => Ui.Open<NetworkDialog>() != null, () => PickTestNetwork(Ui.Open<NetworkDialog>()));
                Assert.True(Ui.Pump(() => Ui.Field<Button>(m_form, "m_buttonNetwork").Enabled, 10));
                Ui.Click(m_form, "m_buttonNetwork");

                Assert.True(Ui.Pump(() => TestNetwork.Logged("YSDP response") == answers + 7 && Rows.Count == 6, 15));
            });
        }

        [Fact]
        public void IdentifyReachesScpAndHttpDevices()
        {
            Run(() =>
            {
                Start();
                SearchFile("10.77.0.17,,,,,rmpass");

                Row("10.77.0.11").Selected = true;
                Ui.Click(m_form, "m_buttonIdentify");
                Row("10.77.0.17").Selected = true;
                Ui.Click(m_form, "m_buttonIdentify");

                Assert.True(Ui.Pump(() => TestNetwork.Logged("10.77.0.11 IDENTIFY (SCP) 5 s") == 1 &&
                    TestNetwork.Logged("10.77.0.17 IDENTIFY (HTTP)") == 1, 10));
            });
        }

        [Fact]
        public void BrowseOpensTheWebPageOfModelsWithAWebUI()
        {
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            // The stubs/xdg-open folder goes ahead of the rest of PATH, and XDG_OPEN_LOG names the
            // temp file whose lines are read back below as the opened URLs.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestNetwork.Root, "stubs/xdg-open") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Run(() =>
            {
                Start();

                Row("10.77.0.12").Selected = true;
                Assert.False(Ui.Field<Button>(m_form, "m_buttonBrowse").Enabled);
                Ui.Call(m_form, "ListViewDeviceInfo_DoubleClick", m_form, EventArgs.Empty);
                Row("10.77.0.11").Selected = true;
                Ui.Click(m_form, "m_buttonBrowse");

                // GetTempFileName makes an empty file, so any text in it means a URL was opened.
                Assert.True(Ui.Pump(() => File.ReadAllText(log) != "", 10));
                Assert.Equal(new[] { "http://10.77.0.11" }, File.ReadAllLines(log));
            });
        }

        [Fact]
        public void ColumnClickSortsTheIPAddressColumnNumericallyBothWays()
        {
            Run(() =>
            {
                // The form is built without Start, so these three rows are the only ones in the
                // list.
                m_form = new MainForm(m_manager);
                foreach (string ip in new[] { "10.77.0.100", "10.77.0.9", "10.77.0.11" })
                {
                    m_form.AppendDevice(new DeviceInfo { ModelName = "RM-CG", IPAddress = ip });
                }
                var ascending = new[] { "10.77.0.9", "10.77.0.11", "10.77.0.100" };

                // Column 3 holds the IP address, as in the row layout checked in the first test. A
                // second click on it reverses the order.
                Ui.Call(m_form, "ListViewDeviceInfo_ColumnClick", m_form, new ColumnClickEventArgs(3));
                Assert.Equal(ascending, Rows.Cast<ListViewItem>().Select(r => r.SubItems[3].Text));
                Ui.Call(m_form, "ListViewDeviceInfo_ColumnClick", m_form, new ColumnClickEventArgs(3));
                Assert.Equal(ascending.Reverse(), Rows.Cast<ListViewItem>().Select(r => r.SubItems[3].Text));
            });
        }

        [Fact]
        public void CopyPutsTheClickedCellOnTheClipboard()
        {
            Run(() =>
            {
                m_form = new MainForm(m_manager);
                m_form.AppendDevice(new DeviceInfo { ModelName = "RM-CG", Label = "Ceiling Mic", IPAddress = "10.77.0.11" });
                Rows[0].Selected = true;
                // Five pixels past the width of column 0 falls inside column 1, the label, so the
                // copied text is "Ceiling Mic" rather than the model.
                int x = Ui.Field<ListView>(m_form, "m_listViewDeviceInfo").Columns[0].Width + 5;

                Ui.Call(m_form, "ListViewDeviceInfo_MouseClick", m_form, new MouseEventArgs(MouseButtons.Right, 1, x, 5, 0));
                var copy = Ui.Field<ToolStripMenuItem>(m_form, "copyToolStripMenuItem");
                Ui.Call(m_form, "ContextMenuStrip_ItemClicked", m_form, new ToolStripItemClickedEventArgs(copy));

                Assert.Equal("Ceiling Mic", Clipboard.GetText());
            });
        }

        [Fact]
        public void SearchByIPAddressLogsInAndAddsTheFoundDevices()
        {
            Run(() =>
            {
                Start();
                Ui.When(() => Ui.Open<TcpDeviceSearchDialog>() != null, () =>
                {
                    var dialog = Ui.Open<TcpDeviceSearchDialog>();
                    Assert.Equal("10.77.0.1", Ui.Field<TextBox>(dialog, "m_textBoxStart").Text);
                    Ui.Field<TextBox>(dialog, "m_textBoxStart").Text = "10.77.0.16";
                    Ui.Field<TextBox>(dialog, "m_textBoxEnd").Text = "10.77.0.18";
                    Ui.Click(dialog, "m_buttonSearch");
                });
                Ui.When(() => SearchDone(Ui.Open<SearchProgressDialog>()), () =>
                {
                    var progress = Ui.Open<SearchProgressDialog>();
                    var items = Ui.Field<List<ListViewItem>>(progress, "m_items");
                    Assert.Equal(new[] { "10.77.0.16", "10.77.0.17", "10.77.0.18" }, items.Select(i => i.Text));
                    AnswerLogin("rmpass", 1);
                    Ui.Call(progress, "LoginButtonClicked", items[1]);
                    AnswerLogin("newpass", 2);
                    Ui.Call(progress, "LoginButtonClicked", items[2]);
                    Ui.Click(progress, "m_buttonClose");
                });
                // The menu handler is called directly; the actions set up above deal with the
                // search and progress dialogs it opens.
                Ui.Call(m_form, "ToolStripMenuItemTcpDeviceSearch_Click", m_form, EventArgs.Empty);

                Assert.Equal(8, Rows.Count);
                Assert.Equal("Conference Processor", Row("10.77.0.17").SubItems[1].Text);
                Assert.Equal("New Processor", Row("10.77.0.18").SubItems[1].Text);
                Assert.Equal(1, TestNetwork.Logged("10.77.0.18 HTTP POST /api/v0/auth/validate"));
            });
        }

        [Fact]
        public void SearchByFileSearchesItsAddressesWithItsPasswords()
        {
            Run(() =>
            {
                Start();
                SearchFile("10.77.0.11,RM-CG,Ceiling Mic,V1.3.0,00:A0:DE:77:00:11,",
                    "10.77.0.17,RM-CR,Conference Processor,V1.5.0,00:A0:DE:77:00:17,rmpass");

                Assert.Equal(7, Rows.Count);
                var info = (DeviceInfo)Row("10.77.0.17").Tag;
                Assert.Equal(DeviceInfo.DeviceSearchType.HTTP, info.SearchType);
                Assert.Equal(DeviceInfo.DeviceStatus.None, info.Status);
                Assert.Equal("rmpass", info.Password);
            });
        }

        [Fact]
        public void SaveWritesTheListedDevicesAsADeviceFile()
        {
            Run(() =>
            {
                Start();
                string file = Path.GetTempFileName();

                // A failed save returns false rather than throwing.
                Assert.False(m_manager.SaveDeviceListFile(Path.Combine(NewFolder(), "devices.csv")));
                Assert.True(m_manager.SaveDeviceListFile(file));

                string[] lines = File.ReadAllLines(file);
                // Seven lines are the header plus one line for each of the six listed devices.
                Assert.Equal(7, lines.Length);
                Assert.Equal(Header, lines[0]);
                // A saved row runs address, model, label, version, MAC address and password, and
                // the password is empty for a device found by discovery.
                Assert.Contains("10.77.0.11,RM-CG,Ceiling Mic,V1.3.0,00:A0:DE:77:00:11,", lines);
                Assert.True(m_manager.LoadDeviceListFile(file));
                // Reading the saved file back gives all six addresses to search.
                Assert.Equal(6, m_manager.GetSearchIPAddress().Count);
            });
        }

        [Fact]
        public void FirmwareUpdateSendsANestedBundleToEachKindOfDevice()
        {
            Run(() =>
            {
                Start();
                SearchFile("10.77.0.17,,,,,rmpass");
                string message = Update(NestedBundle(), out string[] statuses);

                Assert.Contains("Firmware update completed.", message);
                Assert.Equal(new[] { "CTL-BN1 Firmware sent", "RM-CG Success", "RM-CR Success", "RM-WAP Firmware sent",
                    "VXC2P Firmware sent", "VXL1-16P Firmware sent" }, statuses);
                Assert.Equal(1, TestNetwork.Logged("10.77.0.14 FTP received VXL1_DANTE.dnt"));
            });
        }

        [Fact]
        public void ToolsGetTheInterfaceAndTheListAndCloseEndsThem()
        {
            // Any args file left from an earlier run is deleted first, so it cannot satisfy the
            // wait below.
            string args = Path.Combine(ProgramFolder, "Tools/PresetRecall.exe.args");
            File.Delete(args);
            RunInFolder(ProgramFolder, () =>
            {
                Start();
                Ui.Field<ToolStripMenuItem>(m_form, "presetRecallPToolStripMenuItem").PerformClick();
                int tool = Ui.Field<Process>(m_form, "m_procPresetRecall").Id;

                // The wait ends only once all seven argument lines are in the file.
                Assert.True(Ui.Pump(() => File.Exists(args) && File.ReadAllLines(args).Length == 7, 15));
                // The -N argument carries the IPv4 interface index of rmpc0, the test network's
                // interface.
                int index = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Name == "rmpc0").GetIPProperties().GetIPv4Properties().Index;
                Assert.Equal("-N:" + index, File.ReadAllLines(args)[0]);
                // Device arguments join model, label, version, address, MAC address and search
                // type with '/', and end with a '/'.
                Assert.Contains("-D:RM-CG/Ceiling Mic/V1.3.0/10.77.0.11/00:A0:DE:77:00:11/YSDP/", File.ReadAllLines(args));
                // With PresetRecall running, the Update button is expected to be disabled.
                Assert.False(Ui.Field<Button>(m_form, "m_buttonUpdate").Enabled);

                m_form.Close();
                // Closing the main form must end the tool process within 5 seconds.
                Assert.True(Ui.Pump(() => !Process.GetProcesses().Any(p => p.Id == tool), 5));
            });
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            Run(() =>
            {
                m_form = new MainForm(m_manager);
                string text = null;
                Ui.When(() => Ui.MessageBox("About") != null, () =>
                {
                    text = Ui.MessageText(Ui.MessageBox("About"));
                    Ui.MessageBox("About").DialogResult = DialogResult.OK;
                });
                Ui.Call(m_form, "ToolStripMenuItemAbout_Click", m_form, EventArgs.Empty);

                Assert.Contains("Ver.3.0.0.0", text);
            });
        }

        [Fact]
        public void LegalShowsTheShippedNotices()
        {
            Run(() =>
            {
                m_form = new MainForm(m_manager);
                string text = null;
                Ui.When(() => Ui.Open<LegalDialog>()?.Visible == true, () =>
                {
                    text = Ui.Field<TextBox>(Ui.Open<LegalDialog>(), "m_textBoxLegal").Text;
                    Ui.Click(Ui.Open<LegalDialog>(), "m_buttonOK");
                });
                Ui.Call(m_form, "ToolStripMenuItemLegal_Click", m_form, EventArgs.Empty);

                string legal = File.ReadAllText(Path.Combine(TestNetwork.Root, "src/RMBrowseTool/Legal.txt"));
                // Line endings are made the same on both sides, so CRLF in Legal.txt or in the
                // text box does not fail the check.
                Assert.Equal(legal.Replace("\r\n", "\n"), text.Replace("\r\n", "\n"));
            });
        }

        [Fact]
        public void CloseAndExitEndTheProgram()
        {
            RunInFolder(ProgramFolder, () =>
            {
                Start();
                Ui.Click(m_form, "m_buttonClose");
                Assert.True(m_form.IsDisposed || !m_form.Visible);

                // The first manager is disposed and replaced, so the second Start begins with a
                // fresh one.
                m_manager.Dispose();
                m_manager = new BrowseManager();
                Start();
                Ui.Field<ToolStripMenuItem>(m_form, "presetRecallPToolStripMenuItem").PerformClick();
                int tool = Ui.Field<Process>(m_form, "m_procPresetRecall").Id;
                Ui.Field<ToolStripMenuItem>(m_form, "m_toolStripMenuItemExit").PerformClick();
                Assert.True(Ui.Pump(() => m_form.IsDisposed || !m_form.Visible, 5));
                // Exit, like Close in the earlier test, must also end the PresetRecall process it
                // started.
                Assert.True(Ui.Pump(() => !Process.GetProcesses().Any(p => p.Id == tool), 5));
            });
        }
    }
}
