using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RMBrowseTool.Tests
{
    /// <summary>
    /// The program as Program.Main joins it: a BrowseManager and its MainForm, started with rmpc0
    /// picked in the Network dialog. Only rmpc0 is ever picked.
    /// </summary>
    [Collection("Test network")]
    public abstract class ProgramSession : IDisposable
    {
        internal const string Header = "IP Address,Model,Label,Version,MAC Address,Password";
        internal BrowseManager m_manager = new BrowseManager();
        internal MainForm m_form;

        protected ProgramSession()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        }

        public void Dispose()
        {
            m_manager.Dispose();
        }

        /// <summary>
        /// A temporary folder path of its own for one test.
        /// </summary>
        internal static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "rmbt-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Runs the test body on the UI thread; the main form is disposed after it.
        /// </summary>
        internal void Run(Action body)
        {
            Ui.Run(() =>
            {
                try
                {
                    body();
                }
                finally
                {
                    m_form?.Dispose();
                }
            });
        }

        /// <summary>
        /// Runs the test body as Run does, with the folder as the working directory, where the
        /// Tools menu finds its tools (the program's build folder has them).
        /// </summary>
        internal void RunInFolder(string folder, Action body)
        {
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                Run(body);
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
        }

        internal static string ProgramFolder
        {
            get
            {
                return Path.Combine(TestNetwork.Root, "src/RMBrowseTool/bin",
                    Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "net48");
            }
        }

        internal ListView.ListViewItemCollection Rows
        {
            get { return Ui.Field<ListView>(m_form, "m_listViewDeviceInfo").Items; }
        }

        internal ListViewItem Row(string ip)
        {
            return Rows.Cast<ListViewItem>().FirstOrDefault(item => item.SubItems[3].Text == ip);
        }

        internal static void PickTestNetwork(NetworkDialog dialog)
        {
            dialog.SelectedNICName = "rmpc0";
            Assert.Equal("rmpc0", Ui.Field<ListView>(dialog, "m_listViewNetworkInterface").SelectedItems[0].Text);
            Ui.Click(dialog, "m_buttonOK");
        }

        /// <summary>
        /// Shows the main form, picks rmpc0 and waits for the discovery to list the devices.
        /// </summary>
        internal void Start(int devices = 6)
        {
            m_form = new MainForm(m_manager);
            Ui.When(() => Ui.Open<NetworkDialog>() != null, () => PickTestNetwork(Ui.Open<NetworkDialog>()));
            m_form.Show();
            Assert.True(Ui.Pump(() => Rows.Count == devices, 15), "devices listed: " + Rows.Count);
        }

        /// <summary>
        /// Refresh, once the detection wait after the last discovery has enabled it.
        /// </summary>
        internal void Refresh()
        {
            Assert.True(Ui.Pump(() => Ui.Field<Button>(m_form, "m_buttonRefresh").Enabled, 10));
            Ui.Click(m_form, "m_buttonRefresh");
        }

        internal static bool SearchDone(SearchProgressDialog progress)
        {
            return progress != null && Ui.Field<Button>(progress, "m_buttonClose").Enabled;
        }

        /// <summary>
        /// Search Options > Search by file after the file dialog: the search dialog on the loaded
        /// list, Search, and Close once the search is done.
        /// </summary>
        internal void SearchFile(params string[] rows)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { Header }.Concat(rows));
            Assert.True(m_manager.LoadDeviceListFile(file));
            var dialog = new TcpDeviceSearchDialog(m_manager);
            dialog.ShowDetailSetting();
            Ui.When(() => dialog.Visible, () => Ui.Click(dialog, "m_buttonSearch"));
            Ui.When(() => SearchDone(Ui.Open<SearchProgressDialog>()), () => Ui.Click(Ui.Open<SearchProgressDialog>(), "m_buttonClose"));
            dialog.ShowDialog(m_form);
        }

        internal static string[] DefaultDevices()
        {
            return File.ReadAllLines(Path.Combine(TestNetwork.Root, "stubs/Devices/devices.csv"));
        }

        /// <summary>
        /// Answers the next login dialogs (the initial password one included) with the password.
        /// </summary>
        internal static void AnswerLogin(string password, int dialogs)
        {
            Ui.When(() => Ui.Open<LoginDialog>()?.Visible == true, () =>
            {
                var dialog = Ui.Open<LoginDialog>();
                Ui.Field<TextBox>(dialog, "m_textBoxPassword").Text = password;
                Ui.Click(dialog, "m_buttonSubmit");
                if (dialogs > 1)
                {
                    AnswerLogin(password, dialogs - 1);
                }
            });
        }

        /// <summary>
        /// A nested bundle: a Firmware folder with a .bundle for each updatable model here.
        /// </summary>
        internal static string NestedBundle()
        {
            string work = NewFolder();
            foreach (var (name, model, version) in new[] { ("rm-cg", "rm-cg", "V1.4.0"), ("rm-cr", "rm-cr", "V1.6.0"),
                ("vxc2p", "vxc2p", "1.2.0"), ("ctl-bn1", "ctl-bn1", "1.1.0"), ("vxl1", "vxl1-16p", "2.5.1") })
            {
                string folder = Path.Combine(work, name, name);
                BundleExpanderTests.Write(Path.Combine(folder, "model.json"), "{\"model\": \"" + model + "\", \"version\": \"" + version + "\"}");
                BundleExpanderTests.Write(Path.Combine(folder, "firmware.img"), new string('f', 5000));
                if (name == "vxl1")
                {
                    var image = new byte[1900600];
                    Encoding.ASCII.GetBytes("VXL1_PROG").CopyTo(image, 1900511);
                    Encoding.ASCII.GetBytes("V251").CopyTo(image, 1900528);
                    File.WriteAllBytes(Path.Combine(folder, "program.bin"), image);
                    File.WriteAllText(Path.Combine(folder, "module.dnt"), "dante");
                }
                Directory.CreateDirectory(Path.Combine(work, "Update/Firmware"));
                BundleExpanderTests.Run("tar", "-czf ../Update/Firmware/" + name + ".bundle " + name, Path.Combine(work, name));
            }
            BundleExpanderTests.Write(Path.Combine(work, "wap/model.json"), "{\"model\": \"rm-wap\", \"version\": \"3.3.0\"}");
            BundleExpanderTests.Write(Path.Combine(work, "wap/rootfs.img"), new string('w', 300000));
            BundleExpanderTests.Run("mksquashfs", "wap Update/Firmware/rm-wap.bundle -noappend -quiet", work);
            BundleExpanderTests.Run("tar", "-czf ../Update.tar.gz Firmware", Path.Combine(work, "Update"));
            return Path.Combine(work, "Update.tar.gz");
        }

        /// <summary>
        /// Firmware Update with the file, Update, and Close after the closing message once no row
        /// is still updating; gives each row's model and status and the message.
        /// </summary>
        internal string Update(string file, out string[] statuses)
        {
            string message = null;
            string[] shown = null;
            FirmwareUpdateDialog dialog = null;
            Func<string[]> rows = () => Ui.Field<ListView>(dialog, "m_listViewDevice").Items.Cast<CustomListView.CustomListViewItem>()
                .Select(i => i.Text + " " + i.DeviceStatusInfo.ToStatusString()).OrderBy(s => s).ToArray();
            Ui.When(() => Ui.Open<FirmwareUpdateDialog>()?.Visible == true, () =>
            {
                dialog = Ui.Open<FirmwareUpdateDialog>();
                dialog.LoadFirmware(file);
                Ui.Click(dialog, "m_buttonUpdate");
            });
            Ui.When(() => Ui.MessageBox("Firmware Update") != null, () =>
            {
                Form box = Ui.MessageBox("Firmware Update");
                message = Ui.MessageText(box);
                box.DialogResult = DialogResult.OK;
                Ui.When(() => Ui.MessageBox("Firmware Update") == null && !rows().Any(r => r.EndsWith("Updating...")), () =>
                {
                    shown = rows();
                    Ui.Click(dialog, "m_buttonClose");
                });
            }, 90);
            Ui.Call(m_form, "OpenUpdateDialog");
            Assert.True(Ui.Field<ListView>(dialog, "m_listViewDevice").IsDisposed);
            statuses = shown;
            return message;
        }
    }
}
