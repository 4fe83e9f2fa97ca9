/*
 * Checks whether a file is a VXL1 program image by reading two fixed regions at set byte offsets.
 * A four-character version code is read first. The nine-byte type field is checked only if the
 * version code turns into a version string. IsValid is true only when both checks pass. Version
 * keeps whatever string the version check produced.
 */
using System;
using System.Text;
using System.IO;

namespace RMBrowseTool
{
    internal class FileChecker
    {
        private bool m_valid = false;

        /// <summary>
        /// The offsets are absolute positions from the start of the file. A file too short to hold
        /// a field gives a short read, and that check fails.
        /// </summary>
        private const int VersionPos = 1900528;
        private const int VersionLength = 4;
        private const int FileTypePos = 1900511;
        private const int FileTypeLength = 9;
        private const string FileType = "VXL1_PROG";

        private string m_version = "";

        public FileChecker(string path)
        {
            Read(path);
        }

        public string Version { get { return m_version; } }
        public bool IsValid { get { return m_valid; } }

        private void Read(string path)
        {
            // Opening the file happens outside the checks' try blocks, so a missing or locked file
            // throws out of the constructor instead of just leaving IsValid false.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                if ( !ReadVersion(stream) )
                {
                    return;
                }

                if ( !ReadFileType(stream) )
                {
                    return;
                }

                m_valid = true;
            }
        }

        private bool ReadVersion(FileStream stream)
        {
            try
            {
                stream.Seek(VersionPos, SeekOrigin.Begin);
                byte[] ver = new byte[VersionLength];

                if (stream.Read(ver, 0, ver.Length) != VersionLength)
                {
                    return false;
                }

                ASCIIEncoding enc = new ASCIIEncoding();
                string code = enc.GetString(ver);

                m_version = ToVersionString(code);
            }
            catch
            {
                return false;
            }

            if ( m_version == "" )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only a code starting with 'V' or 'R' is accepted, and the next three characters become
        /// dotted parts. For example, "V123" gives "V1.2.3" and "R205" gives "R2.0.5". Any other
        /// first character gives an empty string, which makes ReadVersion fail.
        /// </summary>
        private string ToVersionString(string ver)
        {
            if ( ver.Length != VersionLength )
            {
                return "";
            }

            if ( ver[0] == 'V' )
            {
                return string.Format("V{0}.{1}.{2}", ver[1], ver[2], ver[3]);
            }
            else if ( ver[0] == 'R' )
            {
                return string.Format("R{0}.{1}.{2}", ver[1], ver[2], ver[3]);
            }

            return "";
        }

        private bool ReadFileType(FileStream stream)
        {
            try
            {
                stream.Seek(FileTypePos, SeekOrigin.Begin);
                byte[] typeData = new byte[FileTypeLength];

                if (stream.Read(typeData, 0, typeData.Length) != FileTypeLength)
                {
                    return false;
                }

                ASCIIEncoding enc = new ASCIIEncoding();
                string code = enc.GetString(typeData);
                // The comparison is exact and case-sensitive, so the nine bytes must spell
                // FileType precisely.
                if (code != FileType)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
