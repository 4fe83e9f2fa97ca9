using System;
using System.Linq;
using System.Text;

namespace RMBrowseTool
{
    /// <summary>
    /// Class to manage request packet
    /// </summary>
    class RequestPacket
    {
        /// <summary>
        /// Get or set Operation Code of request packet
        /// </summary>
        public int OpCode { get; set; }
        /// <summary>
        /// Get or set File Name of packet
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Get or set Mode of packet
        /// </summary>
        public string Mode { get; set; }
        /// <summary>
        /// Get or set receive buffer size
        /// </summary>
        public int TSize { get; set; }
        /// <summary>
        /// Get or set block size of opacket
        /// </summary>
        public int BlockSize { get; set; } = 512;

        /// <summary>
        /// Operation codes of request packets
        /// </summary>
        public static class Opecode
        {
            /// <summary>
            /// Read request
            /// </summary>
            public const int RRQ = 1;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bytes">Request packet recived from client</param>
        public RequestPacket(byte[] bytes)
        {
            // With fewer than two bytes, OpCode stays 0, the names stay null and BlockSize stays
            // 512.
            if (bytes.Length <= 1)
            {
                return;
            }

            // The opcode is the first two bytes, high byte first. For example, bytes 0x00 0x06
            // give 6.
            OpCode = bytes[0] * (0x01 << 8) + bytes[1];
            int start = 2;
            int order = 0;
            // The first two zero-terminated ASCII fields are the file name, then the mode. The
            // loop stops after the second, leaving start at the option list.
            for (int index = start; index < bytes.Length; index++)
            {
                if (bytes[index] == 0)
                {
                    byte[] text = Copy(bytes, start, index - start);
                    switch (order)
                    {
                        case 0:
                            FileName = Encoding.ASCII.GetString(text);
                            break;
                        case 1:
                            Mode = Encoding.ASCII.GetString(text);
                            break;
                    }
                    order++;
                    start = index + 1;
                    if (order == 2)
                    {
                        break;
                    }
                }
            }

            order = 0;
            string tag = "";
            // The remaining zero-terminated fields are read as tag and value pairs. Only "tsize"
            // and "blksize" are applied, with a case-sensitive tag match. A non-numeric value
            // makes Int32.Parse throw out of the constructor.
            for (int index = start; index < bytes.Length; index++)
            {
                if (bytes[index] == 0)
                {
                    byte[] text = Copy(bytes, start, index - start);
                    switch(order)
                    {
                        case 0:
                            tag = Encoding.ASCII.GetString(text);
                            order = 1;
                            break;
                        case 1:
                            if (tag == "tsize")
                            {
                                string size = Encoding.ASCII.GetString(text);
                                TSize = Int32.Parse(size);
                            }
                            else if (tag == "blksize")
                            {
                                int blkSize = Int32.Parse(Encoding.ASCII.GetString(text));
                                // Larger values are clamped to 65464. Smaller ones are used as
                                // given.
                                if (blkSize > 65464)
                                {
                                    blkSize = 65464;
                                }
                                BlockSize = blkSize;
                            }
                            order = 0;
                            break;
                    }
                    start = index + 1;
                }
            }
        }

        /// <summary>
        /// Copy a part of array
        /// </summary>
        /// <param name="bytes">Source array</param>
        /// <param name="start">The index of source array from which copying will be started</param>
        /// <param name="length">The number of elements to copy</param>
        /// <returns>Copied array</returns>
        byte[] Copy(byte[] bytes, int start, int length)
        {
            if (bytes.Length <= start)
            {
                return null;
            }
            // Both callers pass a range that ends just before a zero byte inside the array, so
            // these checks pass for them. Two adjacent zeros give a zero-length array, which
            // decodes to an empty string.
            if (bytes.Length <= (start + length))
            {
                return null;
            }

            byte[] subBytes = new byte[length];
            for (int index = 0; index < length; index++)
            {
                subBytes[index] = bytes[index + start];
            }
            return subBytes;
        }
    }
}
