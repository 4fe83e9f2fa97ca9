/*
 * Unpacks a firmware archive into a fresh folder under roaming application data as soon as the
 * object is built. It then records, for each subfolder holding model.json, the model, a trimmed
 * version and the path or paths of the file to send. Expand tries tar first, then SquashFS, which
 * copies out only model.json, then ZIP. If a Firmware folder results, each .bundle inside it is
 * unpacked the same way, read with the Firmware layout and the package is flagged. Callers read
 * the results afterwards through GetBundleFileInfos, GetExpandPath and IsAdecia.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace RMBrowseTool {
    /// <summary>
    /// アーカイブ圧縮の展開処理
    /// </summary>
    internal class BundleExpander {
        /// <summary>
        /// One entry per model.json found. Path and DantePath are relative to the expand folder, or
        /// Path is just the archive's file name.
        /// </summary>
        public class BundleFileInfo {
            public string Model { get; set; }
            public string Version { get; set; }
            public string Path { get; set; }
            public string DantePath { get; set; }
        }
        /// <summary>
        /// True only when a Firmware folder was found after expansion.
        /// </summary>
        private bool m_adecia = false;
        private string m_fileName = "";
        private List<BundleFileInfo> m_bundleFileInfo = new List<BundleFileInfo>();
        private string m_expandPath = "";
        /// <summary>
        /// Appended to the application-data path; every path here is joined with backslashes.
        /// </summary>
        private readonly string EXPAND_PATH = @"\Yamaha\RM Device Finder\temp\";
        private readonly string APP_NAME_TAR = "tar";
        private readonly string TAR_EXPAND_OPTION = "-xzvf";
        /// <summary>
        /// All expansion happens in the constructor, so the results are ready as soon as it
        /// returns.
        /// </summary>
        public BundleExpander(string fileName)
        {
            m_fileName = fileName;
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // A timestamped subfolder, to the millisecond, keeps each expansion separate.
            m_expandPath = basePath + EXPAND_PATH + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            
            Expand();
        }

        private void Expand() {
            if (Directory.Exists(m_expandPath) == false) {
                Directory.CreateDirectory(m_expandPath);
            }
            // tar圧縮を展開
            if (!ExpandTar()) {
                // squashfs圧縮を展開
                if (ExpandSquashFS(m_fileName, m_expandPath)) {
                    // json(bundle)読み込み
                    LoadModelJson(m_expandPath, false);
                    m_adecia = false;
                } else {
                    if (ExpandZip(m_fileName, m_expandPath)) {
                        // zipを展開
                        // json(bundle)読み込み
                        LoadModelJson(m_expandPath, false);
                        m_adecia = false;
                    } else {
                        // Reached when all three attempts report failure; the folder is still
                        // checked for a Firmware subfolder and scanned for model.json.
                        if (Directory.Exists(m_expandPath + @"\Firmware")) {
                            // Firmwareフォルダ内に.bundle
                            ExpandSubBundle();
                            // json(bundle)読み込み
                            LoadModelJson(m_expandPath + @"\Firmware", true);
                            m_adecia = true;
                        } else {
                            // json(bundle)読み込み
                            LoadModelJson(m_expandPath, false);
                            m_adecia = false;
                        }
                    }
                }
            } else {
                if (Directory.Exists(m_expandPath + @"\Firmware")) {
                    // Firmwareフォルダ内に.bundle
                    ExpandSubBundle();
                    // json(bundle)読み込み
                    LoadModelJson(m_expandPath + @"\Firmware", true);
                    m_adecia = true;
                } else {
                    // json(bundle)読み込み
                    LoadModelJson(m_expandPath, false);
                    m_adecia = false;
                }
            }
        }

        /// <summary>
        /// tarを利用した圧縮ファイルの展開
        /// .tar.gzと.bundleで使用しているのでm_fileNameを利用
        /// </summary>
        private bool ExpandTar() {
            // Runs the external tar inside the expand folder, so the extracted files land there.
            using(Process p = new Process()) {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = APP_NAME_TAR;
                p.StartInfo.Arguments = TAR_EXPAND_OPTION + " \"" + m_fileName + "\"";
                p.StartInfo.WorkingDirectory = m_expandPath;
                // A missing tar program or a failed start is swallowed; success is judged only
                // from the folder contents below.
                try {
                    p.Start();
                    // The -v listing is read to its end, so it cannot fill the pipe and stop tar.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                } catch {
                }
            }
            DirectoryInfo parentDir = new DirectoryInfo(m_expandPath);
            // Any directory or file left in the expand folder counts as success, whatever tar's
            // exit code was.
            if (parentDir.GetDirectories().Count() != 0) {
                return true;
            }
            if (parentDir.GetFiles().Count() != 0) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Firmwareフォルダ内に存在するフォルダの.bundle圧縮されたファイルを展開
        /// </summary>
        private void ExpandSubBundle() {
            DirectoryInfo directory = new DirectoryInfo(m_expandPath + @"\Firmware");
            // Each bundle is unpacked into the Firmware folder itself, next to the bundle file.
            foreach(FileInfo fi in directory.EnumerateFiles("*.bundle")) {
                // TAR圧縮ではなさそうならSquashFS圧縮を試す
                if (!ExpandTar(fi.FullName, fi.DirectoryName)) {
                    // SquashFS圧縮を展開
                    if (!ExpandSquashFS(fi.FullName, fi.DirectoryName)) {
                        // SquashFS圧縮ではなさそうならZIP圧縮を試す
                        ExpandZip(fi.FullName, fi.DirectoryName);
                    }
                }
            }
        }

        /// <summary>
        /// tarを利用した圧縮ファイルの展開
        /// </summary>
        /// <param name="filePath">アーカイブ圧縮パス</param>
        /// <param name="expandPath">展開先パス</param>
        private bool ExpandTar(string filePath, string expandPath) {
            using(Process p = new Process()) {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = APP_NAME_TAR;
                p.StartInfo.Arguments = TAR_EXPAND_OPTION + " \"" + filePath + "\"";
                p.StartInfo.WorkingDirectory = expandPath;
                try {
                    p.Start();
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                } catch {
                }
            }
            FileInfo archiveFile = new FileInfo(filePath);
            // Success means a subfolder named after the archive's name up to the first dot, for
            // example "vxl1.fw.bundle" gives "vxl1". Files here come from a "*.bundle" search, so
            // a dot is present.
            int idx = archiveFile.Name.IndexOf('.');
            string expandedDir = archiveFile.Name.Substring(0, idx);
            DirectoryInfo dirInfo = new DirectoryInfo(expandPath);
            foreach (var dir in dirInfo.GetDirectories()) {
                if (dir.Name == expandedDir) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// SquashFS 圧縮されたファイルを展開する　Unity用
        /// </summary>
        /// <param name="filePath">アーカイブ圧縮パス</param>
        /// <param name="expandPath">展開先パス</param>
        private bool ExpandSquashFS(string filePath, string expandPath)
        {
            bool bRet = false;
            try
            {
                // Copies only model.json from the image root; returns false if that file is
                // missing or anything throws.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var reader = new DiscUtils.SquashFs.SquashFileSystemReader(fs);
                    const string targetPath = @"\model.json";
                    if (reader.FileExists(targetPath))
                    {
                        byte[] buf;
                        using (var stream = reader.OpenFile(targetPath, FileMode.Open))
                        {
                            buf = new byte[stream.Length];
                            // A Read may return fewer bytes than asked for, so it is repeated.
                            int read = 0, count;
                            while (read < buf.Length && (count = stream.Read(buf, read, buf.Length - read)) > 0)
                            {
                                read += count;
                            }
                        }

                        // .bundleという付属子は不要なために設定
                        Directory.CreateDirectory(expandPath + @"\rm-wap");
                        
                        using (var extractTargetStream = new FileStream(expandPath + @"\rm-wap"+ targetPath, FileMode.Create))
                        {
                            extractTargetStream.Write(buf, 0, buf.Length);
                            extractTargetStream.Flush();
                        }

                        bRet = true;
                    }
                }
            }
            catch
            {
            }
            return bRet;
        }
        /// <summary>
        /// ZIP 圧縮されたファイルを展開する　Unity用
        /// </summary>
        /// <param name="filePath">アーカイブ圧縮パス</param>
        /// <param name="expandPath">展開先パス</param>
        private bool ExpandZip(string filePath, string expandPath)
        {
            bool bRet = false;

            try
            {
                // Any exception, for example an entry that already exists, gives false, possibly
                // after some entries were written.
                ZipFile.ExtractToDirectory(filePath, expandPath);
                bRet = true;
            }
            catch(Exception)
            {
            }

            return bRet;
        }
        /// <summary>
        /// model.jsonファイルをロード
        /// </summary>
        /// <param name="path">展開先パス</param>
        private void LoadModelJson(string path, bool unity) {
            // Only the direct subfolders of the path are scanned, one entry per model.json.
            DirectoryInfo root = new DirectoryInfo(path);
            foreach(DirectoryInfo dir in root.EnumerateDirectories()) {
                string modelJson = dir.FullName + @"\model.json";
                if (File.Exists(modelJson)) {
                    JsonLoader loader = new JsonLoader(modelJson);

                    BundleFileInfo info = new BundleFileInfo();
                    // Upper-casing makes the model checks below ignore case.
                    info.Model = loader.Model.ToUpper();
                    info.Version = GetVersionNumber(loader.Version);
                    // With the Firmware layout, RM models, VXC2P and CTL-BN1 point at the sibling
                    // .bundle, and VXL1 points at the first .bin and .dnt inside the folder. Other
                    // models are still added, with no path.
                    if (unity) {
                        if ((info.Model.StartsWith("RM")) ||
                            (info.Model == "VXC2P") ||
                            (info.Model == "CTL-BN1")) {
                            info.Path = GetRelativePath(dir.FullName + ".bundle");
                        } else if (info.Model.StartsWith("VXL1")) {
                            string binPath = FindBin(dir.FullName);
                            info.Path = GetRelativePath(binPath);
                            string dntPath = FindDnt(dir.FullName);
                            info.DantePath = GetRelativePath(dntPath);
                        }
                    } else {
                        if ((info.Model.StartsWith("RM")) ||
                            (info.Model == "VXC2P") ||
                            (info.Model == "CTL-BN1")) {
                            // Otherwise the archive itself is what gets sent, so only its file
                            // name is stored.
                            FileInfo bundleFile = new FileInfo(m_fileName);
                            info.Path = bundleFile.Name;
                        } else if (info.Model.StartsWith("VXL1")) {
                            string binPath = FindBin(dir.FullName);
                            info.Path = GetRelativePath(binPath);
                            string dntPath = FindDnt(dir.FullName);
                            info.DantePath = GetRelativePath(dntPath);
                        }
                    }
                    m_bundleFileInfo.Add(info);
                }
            }
        }

        public BundleFileInfo[] GetBundleFileInfos() {
            return m_bundleFileInfo.ToArray();
        }

        public string GetExpandPath() {
            return m_expandPath;
        }

        /// <summary>
        /// Removes the expand path plus one separator: "P\Firmware\a.bundle" with expand path P
        /// gives "Firmware\a.bundle". The length stays the same after Replace, since it swaps one
        /// character for another. A path outside P, including "", is returned unchanged.
        /// </summary>
        private string GetRelativePath(string fullPath) {
            // Mono gives full paths with '/', so both sides are compared in the '\' form that
            // the expand path is built with.
            fullPath = fullPath.Replace('/', '\\');
            if (fullPath.StartsWith(m_expandPath.Replace('/', '\\'))) {
                return fullPath.Remove(0, m_expandPath.Length + 1);
            }
            return fullPath;
        }

        /// <summary>
        /// Returns the first .bin file found in the folder, or "" if there is none.
        /// </summary>
        private string FindBin(string path) {
            DirectoryInfo root = new DirectoryInfo(path);
            FileInfo[] info = root.GetFiles("*.bin");
            if (info == null) {
                return "";
            }
            if (info.Count() == 0) {
                return "";
            }
            return info.First().FullName;
        }

        /// <summary>
        /// Same as FindBin, for the Dante .dnt file.
        /// </summary>
        private string FindDnt(string path) {
            DirectoryInfo root = new DirectoryInfo(path);
            FileInfo[] info = root.GetFiles("*.dnt");
            if (info == null) {
                return "";
            }
            if (info.Count() == 0) {
                return "";
            }
            return info.First().FullName;
        }

        public bool IsAdecia() {
            return m_adecia;
        }
        /// <summary>
        /// "3.2.0.e246" keeps three parts, "3","2","0", and gives "3.2.0". The part before '/' is
        /// kept, and digits are trimmed from the second part on. The first part is left as it is,
        /// so "V1.2b" gives "V1.2".
        /// </summary>
        private string GetVersionNumber(string str) {
            // 'beta'を除く
            string[] verList = str.Split('/').First().Split('.');
            // RM-WAP16対応 3桁より多い場合は削る rm-wap16:3.2.0.e246
            if (verList.Count() > 3) {
                Array.Resize(ref verList, 3);
            }

            for (int i = 1;i < verList.Count();i++) {
                verList[i] = GetNumberString(verList[i]);
            }
            return string.Join(".", verList);
        }
        /// <summary>
        /// Unlike BrowseManager's helper, this stops at the first non-digit: "3b" gives "3", but
        /// "b3" gives "".
        /// </summary>
        private string GetNumberString(string str){
            string ret = "";
            foreach(char chr in str) {
                if ((chr < '0') || ('9' < chr)) {
                    break;
                }
                ret += chr.ToString();
            }
            return ret;
        }
    }
}
