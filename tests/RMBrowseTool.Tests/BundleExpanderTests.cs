/*
 * Builds firmware bundles at test time with tar, mksquashfs and ZipFile, then checks what
 * BundleExpander reports for each one. Models come back upper-cased, and versions lose trailing
 * parts such as /beta or .e246. Path names the bundle file itself, the program image inside the
 * expand folder, or the sub-bundle under a Firmware folder. Write and Run lay out the source
 * folders and call the tools. The constructor and Dispose give each test its own work folder and
 * remove it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RMBrowseTool.Tests
{
    /// <summary>
    /// Bundles are made at test time with tar, mksquashfs and ZipFile. Each test expands into a
    /// fresh application-data folder, so bundles opened in the same second do not share one.
    /// </summary>
    public class BundleExpanderTests : IDisposable
    {
        private readonly string m_work = ProgramSession.NewFolder();

        public BundleExpanderTests()
        {
            Directory.CreateDirectory(m_work);
            // On Linux, .NET takes the application-data folder from XDG_CONFIG_HOME, so pointing
            // it under m_work keeps what the expander writes inside the folder that Dispose
            // deletes.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_work, "appdata"));
        }

        public void Dispose()
        {
            // The delete is recursive, so it removes the sources, the built bundles and the
            // appdata folder together.
            Directory.Delete(m_work, true);
        }

        internal static void Write(string path, string text)
        {
            // Parent folders are made first, so one call can write a deep path such as
            // src/rm-cg/model.json.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        internal static void Run(string file, string arguments, string directory)
        {
            // With UseShellExecute off, the tool starts directly in the given working directory;
            // the relative paths in the tar and mksquashfs arguments depend on that folder.
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, UseShellExecute = false };
            using (var p = Process.Start(info))
            {
                p.WaitForExit();
                // A tool that exits non-zero stops the test here, before the expander can be
                // handed a missing or partial bundle.
                Assert.Equal(0, p.ExitCode);
            }
        }

        private static string ModelJson(string model, string version)
        {
            // Values are pasted in without escaping, so they must not contain quotes or
            // backslashes.
            return "{\"model\": \"" + model + "\", \"version\": \"" + version + "\"}";
        }

        [Fact]
        public void TarGzBundleGivesTheBundleFileForAnRmModel()
        {
            // A pair with an unquoted value comes before the model.
            Write(Path.Combine(m_work, "src/rm-cg/model.json"), "{\"build\": 1203, " + ModelJson("rm-cg", "V1.2.3/beta").Substring(1));
            Run("tar", "-czf ../RM-CG_v123.tar.gz rm-cg", Path.Combine(m_work, "src"));

            var expander = new BundleExpander(Path.Combine(m_work, "RM-CG_v123.tar.gz"));

            var info = Assert.Single(expander.GetBundleFileInfos());
            Assert.Equal("RM-CG", info.Model);
            // V1.2.3/beta is cut to V1.2.3, and Path is only the bundle's file name, not a path
            // inside it.
            Assert.Equal("V1.2.3", info.Version);
            Assert.Equal("RM-CG_v123.tar.gz", info.Path);
            Assert.False(expander.IsAdecia());
        }

        [Fact]
        public void SquashFsBundleGivesItsModelJson()
        {
            Write(Path.Combine(m_work, "src/model.json"), ModelJson("rm-wap-16", "3.2.0.e246"));
            // At mksquashfs's default 128 KiB block size, 300000 bytes make two whole blocks
            // (262144 bytes) plus a 37856-byte tail, so the image holds more than small files.
            Write(Path.Combine(m_work, "src/rootfs.img"), new string('x', 300000));
            // -noappend makes a new image instead of adding to an existing file, and -quiet stops
            // the progress output.
            Run("mksquashfs", "src RM-WAP_v320.bundle -noappend -quiet", m_work);

            var expander = new BundleExpander(Path.Combine(m_work, "RM-WAP_v320.bundle"));

            var info = Assert.Single(expander.GetBundleFileInfos());
            Assert.Equal("RM-WAP-16", info.Model);
            Assert.Equal("3.2.0", info.Version);
            Assert.Equal("RM-WAP_v320.bundle", info.Path);
        }

        [Fact]
        public void ZipBundleGivesVxl1ImageAndDantePathsInTheExpandFolder()
        {
            Write(Path.Combine(m_work, "src/vxl1/model.json"), ModelJson("vxl1-16p", "2.5.1"));
            Write(Path.Combine(m_work, "src/vxl1/prog.bin"), "program");
            Write(Path.Combine(m_work, "src/vxl1/module.dnt"), "dante");
            string bundle = Path.Combine(m_work, "VXL1_v251.zip");
            // No base-folder flag is passed, so the entries start at vxl1/ rather than src/.
            ZipFile.CreateFromDirectory(Path.Combine(m_work, "src"), bundle);

            var expander = new BundleExpander(bundle);

            var info = Assert.Single(expander.GetBundleFileInfos());
            Assert.Equal("VXL1-16P", info.Model);
            Assert.Equal("2.5.1", info.Version);
            // Path and DantePath are relative to the expand folder and use backslashes; the read
            // below joins Path to GetExpandPath to check the expanded program image.
            Assert.Equal(@"vxl1\prog.bin", info.Path);
            Assert.Equal(@"vxl1\module.dnt", info.DantePath);
            Assert.Equal("program", File.ReadAllText(expander.GetExpandPath() + @"\" + info.Path));
        }

        [Fact]
        public void TarBundlesWithManyEntriesExpand()
        {
            // tar lists each entry it expands: 3000 of these names, outside and inside the
            // sub-bundle, fill more than a pipe holds.
            string cg = Path.Combine(m_work, "cg");
            Write(Path.Combine(cg, "rm-cg/model.json"), ModelJson("rm-cg", "V1.3.0"));
            for (int i = 0; i < 3000; i++)
            {
                // Each name, such as rm-cg/page-00042-of-the-release-notes.txt, is 41 characters
                // plus a newline, so one listing runs to about 126000 bytes.
                File.WriteAllText(Path.Combine(cg, "rm-cg", "page-" + i.ToString("D5") + "-of-the-release-notes.txt"), "");
            }
            Directory.CreateDirectory(Path.Combine(m_work, "src/Firmware"));
            Run("tar", "-czf ../src/Firmware/rm-cg.bundle rm-cg", cg);
            // The outer archive holds Firmware/rm-cg.bundle and, because of -C ../cg, the same
            // rm-cg folder again at its top level.
            Run("tar", "-czf ../Update.tar.gz Firmware -C ../cg rm-cg", Path.Combine(m_work, "src"));

            // The expander runs on a task and is given 60 seconds, so an expansion that hangs
            // fails the test instead of stalling the run.
            var expanding = Task.Run(() => new BundleExpander(Path.Combine(m_work, "Update.tar.gz")));

            Assert.True(expanding.Wait(60000));
            var info = Assert.Single(expanding.Result.GetBundleFileInfos());
            // Only the sub-bundle is reported, even though rm-cg/model.json also sits loose in the
            // outer archive.
            Assert.Equal(@"Firmware\rm-cg.bundle", info.Path);
            Assert.Equal("V1.3.0", info.Version);
        }

        [Fact]
        public void NestedFirmwareFolderExpandsEachSubBundle()
        {
            Write(Path.Combine(m_work, "cg/rm-cg/model.json"), ModelJson("rm-cg", "V1.3.0"));
            Write(Path.Combine(m_work, "wap/model.json"), ModelJson("rm-wap-8", "3.3.1"));
            Directory.CreateDirectory(Path.Combine(m_work, "src/Firmware"));
            Run("tar", "-czf ../src/Firmware/rm-cg.bundle rm-cg", Path.Combine(m_work, "cg"));
            // The contents of wap become the root of the image, so model.json sits at the top of
            // the sub-bundle.
            Run("mksquashfs", "wap src/Firmware/rm-wap.bundle -noappend -quiet", m_work);
            Run("tar", "-czf ../Update.tar.gz Firmware", Path.Combine(m_work, "src"));

            var expander = new BundleExpander(Path.Combine(m_work, "Update.tar.gz"));

            // The infos are sorted by model, so the checks below do not depend on the order the
            // expander returns them in.
            var infos = expander.GetBundleFileInfos().OrderBy(i => i.Model).ToArray();
            // Unlike the single bundle in the first test, a bundle with a Firmware folder of
            // sub-bundles counts as Adecia.
            Assert.True(expander.IsAdecia());
            Assert.Equal(new[] { "RM-CG", "RM-WAP-8" }, infos.Select(i => i.Model));
            Assert.Equal(new[] { @"Firmware\rm-cg.bundle", @"Firmware\rm-wap.bundle" }, infos.Select(i => i.Path));
            Assert.Equal("3.3.1", infos[1].Version);
        }
    }
}
