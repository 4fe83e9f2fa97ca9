/*
 * Tests FileChecker on zero-filled images written to a temp file, with a type tag and a version
 * code at fixed offsets. A VXL1_PROG tag with the code V251 is valid and gives the dotted version
 * V2.5.1. Another tag, a code not starting with V, or a file too short is invalid.
 */
using System.IO;
using System.Text;
using Xunit;

namespace RMBrowseTool.Tests
{
    public class FileCheckerTests
    {
        /// <summary>
        /// Checks an image of the given length with the type tag and version code at their
        /// offsets.
        /// </summary>
        private static FileChecker Check(int length, string type, string version)
        {
            var data = new byte[length];
            Encoding.ASCII.GetBytes(type).CopyTo(data, 1900511);
            Encoding.ASCII.GetBytes(version).CopyTo(data, 1900528);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            try
            {
                return new FileChecker(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Vxl1ProgramImageIsValidWithItsVersion()
        {
            var checker = Check(1900600, "VXL1_PROG", "V251");

            Assert.True(checker.IsValid);
            Assert.Equal("V2.5.1", checker.Version);
        }

        [Fact]
        public void ShortFileOtherTypeOrVersionCodeIsInvalid()
        {
            // At 1900530 bytes the file ends two bytes after the version offset 1900528, so only
            // "V2" fits.
            Assert.False(Check(1900530, "VXL1_PROG", "V2").IsValid);
            Assert.False(Check(1900600, "VXC2_PROG", "V251").IsValid);
            Assert.False(Check(1900600, "VXL1_PROG", "X251").IsValid);
        }
    }
}
