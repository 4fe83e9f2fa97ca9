/*
 * Checks the two packet parsers against hand-built bytes: YSDPPacket.FromData on a discovery
 * response made by YsdpResponse, and the RequestPacket constructor on a TFTP read request. The
 * rejection test changes one byte in each of three copies of the same valid response, so each
 * failure comes from a single rule.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace RMBrowseTool.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// A YSDP response from 10.77.0.11 with its maker, model and host names.
        /// </summary>
        private static byte[] YsdpResponse(string host)
        {
            // The length byte at offset 5 starts as zero and is filled in last.
            var data = new List<byte>(Encoding.ASCII.GetBytes("YSDP"));
            data.AddRange(new byte[] { 0, 0, 0x80, 0x04, 10, 77, 0, 11 });
            data.AddRange(new byte[12]);
            data.AddRange(new byte[] { 0x00, 0xA0, 0xDE, 0x12, 0x34, 0x5A });
            data.Add(4);
            data.AddRange(Encoding.ASCII.GetBytes("ysdp"));
            data.AddRange(new byte[] { 0, 1 });
            // Each name is a length byte followed by its ASCII bytes, in the order maker, model,
            // host.
            foreach (string name in new[] { "Ralleria", "RM-CG", host })
            {
                data.Add((byte)name.Length);
                data.AddRange(Encoding.ASCII.GetBytes(name));
            }
            // The length byte counts everything after the first six bytes. With host Room-1 the
            // packet is 59 bytes, so it gets 53. It only fits while the packet stays under 262
            // bytes.
            data[5] = (byte)(data.Count - 6);
            return data.ToArray();
        }

        [Fact]
        public void YsdpResponseGivesAddressesAndNames()
        {
            var packet = new YSDPPacket();

            Assert.True(packet.FromData(YsdpResponse("Room-1")));
            Assert.True(packet.IsResponse());
            Assert.Equal("10.77.0.11", packet.GetIPAddress());
            Assert.Equal("00:A0:DE:12:34:5A", packet.GetMacAddress());
            Assert.Equal("Ralleria", packet.GetMakerName());
            Assert.Equal("RM-CG", packet.GetModelName());
            Assert.Equal("Room-1", packet.GetHostName());
        }

        [Fact]
        public void YsdpPacketWithWrongHeaderLengthOrTruncatedNameIsRejected()
        {
            byte[] header = YsdpResponse("Room-1");
            // Turns the leading YSDP tag into YSDX.
            header[3] = (byte)'X';
            byte[] length = YsdpResponse("Room-1");
            // Claims one byte more than the packet holds.
            length[5]++;
            byte[] truncated = YsdpResponse("Room-1");
            // Seven bytes from the end is the host name's length byte, 6 for Room-1; raising it to
            // 7 makes the name run past the end.
            truncated[truncated.Length - 7]++;

            Assert.False(new YSDPPacket().FromData(header));
            Assert.False(new YSDPPacket().FromData(length));
            Assert.False(new YSDPPacket().FromData(truncated));
        }

        [Fact]
        public void TftpReadRequestGivesFileModeAndClampedBlockSize()
        {
            // A read request is a two-byte opcode followed by zero-terminated ASCII strings: file
            // name, mode, then option name and value pairs.
            var data = new List<byte> { 0, RequestPacket.Opecode.RRQ };
            foreach (string field in new[] { "Firmware/rm-cg.bundle", "octet", "tsize", "0", "blksize", "70000" })
            {
                data.AddRange(Encoding.ASCII.GetBytes(field));
                data.Add(0);
            }

            var packet = new RequestPacket(data.ToArray());

            Assert.Equal(RequestPacket.Opecode.RRQ, packet.OpCode);
            Assert.Equal("Firmware/rm-cg.bundle", packet.FileName);
            Assert.Equal("octet", packet.Mode);
            // The requested 70000 is above 65464, the largest block size the TFTP blksize option
            // allows, so it is cut down to that.
            Assert.Equal(65464, packet.BlockSize);
        }
    }
}
