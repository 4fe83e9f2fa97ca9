// Stand-in for DiscUtils.SquashFs.SquashFileSystemReader: the DiscUtils.SquashFs package is not
// served here. It reads SquashFS 4.0 images (gzip/zlib compressed or uncompressed blocks) and holds
// only the members RMBrowseTool calls. Written from the SquashFS format, not from DiscUtils.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DiscUtils.SquashFs
{
    /// <summary>
    /// One data block or fragment block, uncompressed.
    /// </summary>
    internal class Block
    {
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// One metadata block, uncompressed, with the position of the block that follows it.
    /// </summary>
    internal class Metablock
    {
        public byte[] Data { get; set; }

        public long NextBlockStart { get; set; }
    }

    /// <summary>
    /// Reads files of a SquashFS image by path; '\' and '/' both separate folders.
    /// </summary>
    public class SquashFileSystemReader
    {
        private const uint Magic = 0x73717368;
        private const ushort GzipCompression = 1;
        private const int MetadataBlockSize = 8192;
        private const int FragmentEntrySize = 16;
        private const uint NoFragment = 0xFFFFFFFF;
        private const int UncompressedDataBit = 0x1000000;

        private readonly Stream m_stream;
        private readonly int m_blockSize;
        private readonly ulong m_rootInode;
        private readonly long m_inodeTableStart;
        private readonly long m_directoryTableStart;
        private readonly long m_fragmentTableStart;
        private readonly ReadMetaBlock m_readMetaBlock;
        private readonly ReadBlock m_readBlock;

        public SquashFileSystemReader(Stream stream)
        {
            m_stream = stream;
            byte[] sb = ReadAt(0, 96);
            if (BitConverter.ToUInt32(sb, 0) != Magic || BitConverter.ToUInt16(sb, 28) != 4)
            {
                throw new IOException("Not a SquashFS 4.0 image");
            }
            if (BitConverter.ToUInt16(sb, 20) != GzipCompression)
            {
                throw new NotSupportedException("Only gzip compression is supported");
            }
            m_blockSize = (int)BitConverter.ToUInt32(sb, 12);
            m_rootInode = BitConverter.ToUInt64(sb, 32);
            m_inodeTableStart = (long)BitConverter.ToUInt64(sb, 64);
            m_directoryTableStart = (long)BitConverter.ToUInt64(sb, 72);
            m_fragmentTableStart = (long)BitConverter.ToUInt64(sb, 80);
            m_readMetaBlock = ReadMetadataBlock;
            m_readBlock = ReadDataBlock;
        }

        public bool FileExists(string path)
        {
            FileInode file;
            return TryFindFile(path, out file);
        }

        public Stream OpenFile(string path, FileMode mode)
        {
            if (mode != FileMode.Open)
            {
                throw new NotSupportedException("The image is read-only");
            }
            FileInode file;
            if (!TryFindFile(path, out file))
            {
                throw new FileNotFoundException("No such file in the image", path);
            }
            return new MemoryStream(ReadFileData(file), false);
        }

        private bool TryFindFile(string path, out FileInode file)
        {
            file = null;
            object inode = ReadInode(m_rootInode);
            foreach (string name in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var dir = inode as DirectoryInode;
                if (dir == null)
                {
                    return false;
                }
                ulong? child = FindEntry(dir, name);
                if (child == null)
                {
                    return false;
                }
                inode = ReadInode(child.Value);
            }
            file = inode as FileInode;
            return file != null;
        }

        /// <summary>
        /// Returns the inode reference of the named entry, or null when the folder has none.
        /// </summary>
        private ulong? FindEntry(DirectoryInode dir, string name)
        {
            var reader = new MetadataReader(m_readMetaBlock, m_directoryTableStart + dir.StartBlock, dir.Offset);
            // The listing size counts 3 bytes for the implicit "." and ".." entries.
            long remaining = dir.FileSize - 3;
            while (remaining > 0)
            {
                byte[] header = reader.Read(12);
                uint count = BitConverter.ToUInt32(header, 0) + 1;
                uint inodeBlock = BitConverter.ToUInt32(header, 4);
                remaining -= 12;
                for (uint i = 0; i < count; i++)
                {
                    byte[] entry = reader.Read(8);
                    ushort offset = BitConverter.ToUInt16(entry, 0);
                    int nameSize = BitConverter.ToUInt16(entry, 6) + 1;
                    string entryName = Encoding.UTF8.GetString(reader.Read(nameSize));
                    remaining -= 8 + nameSize;
                    if (entryName == name)
                    {
                        return ((ulong)inodeBlock << 16) | offset;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the inode an inode reference points at: a DirectoryInode, a FileInode, or null
        /// for any other kind.
        /// </summary>
        private object ReadInode(ulong inodeRef)
        {
            var reader = new MetadataReader(m_readMetaBlock, m_inodeTableStart + (long)(inodeRef >> 16), (int)(inodeRef & 0xFFFF));
            var type = (InodeType)BitConverter.ToUInt16(reader.Read(16), 0);
            byte[] b;
            switch (type)
            {
                case InodeType.Directory:
                    b = reader.Read(16);
                    return new DirectoryInode
                    {
                        StartBlock = BitConverter.ToUInt32(b, 0),
                        FileSize = BitConverter.ToUInt16(b, 8),
                        Offset = BitConverter.ToUInt16(b, 10),
                        ParentInode = BitConverter.ToUInt32(b, 12),
                    };
                case InodeType.ExtendedDirectory:
                    b = reader.Read(24);
                    return new DirectoryInode
                    {
                        FileSize = BitConverter.ToUInt32(b, 4),
                        StartBlock = BitConverter.ToUInt32(b, 8),
                        ParentInode = BitConverter.ToUInt32(b, 12),
                        Offset = BitConverter.ToUInt16(b, 18),
                    };
                case InodeType.File:
                    b = reader.Read(16);
                    return ReadBlockSizes(reader, new FileInode
                    {
                        BlocksStart = BitConverter.ToUInt32(b, 0),
                        FragmentIndex = BitConverter.ToUInt32(b, 4),
                        FragmentOffset = BitConverter.ToUInt32(b, 8),
                        FileSize = BitConverter.ToUInt32(b, 12),
                    });
                case InodeType.ExtendedFile:
                    b = reader.Read(40);
                    return ReadBlockSizes(reader, new FileInode
                    {
                        BlocksStart = (long)BitConverter.ToUInt64(b, 0),
                        FileSize = (long)BitConverter.ToUInt64(b, 8),
                        FragmentIndex = BitConverter.ToUInt32(b, 28),
                        FragmentOffset = BitConverter.ToUInt32(b, 32),
                    });
                default:
                    return null;
            }
        }

        private FileInode ReadBlockSizes(MetadataReader reader, FileInode file)
        {
            // A file whose tail sits in a fragment lists only its whole blocks.
            long count = file.FileSize / m_blockSize;
            if (file.FragmentIndex == NoFragment && file.FileSize % m_blockSize != 0)
            {
                count++;
            }
            file.BlockSizes = new int[count];
            for (long i = 0; i < count; i++)
            {
                file.BlockSizes[i] = BitConverter.ToInt32(reader.Read(4), 0);
            }
            return file;
        }

        private byte[] ReadFileData(FileInode file)
        {
            var data = new byte[file.FileSize];
            long pos = file.BlocksStart;
            int written = 0;
            foreach (int size in file.BlockSizes)
            {
                int length = (int)Math.Min(m_blockSize, file.FileSize - written);
                int diskLength = size & (UncompressedDataBit - 1);
                // A block stored with length 0 is a sparse block of zeros.
                if (diskLength != 0)
                {
                    Array.Copy(m_readBlock(pos, size).Data, 0, data, written, length);
                    pos += diskLength;
                }
                written += length;
            }
            if (file.FragmentIndex != NoFragment)
            {
                long entriesPerBlock = MetadataBlockSize / FragmentEntrySize;
                long tablePos = (long)BitConverter.ToUInt64(ReadAt(m_fragmentTableStart + 8 * (file.FragmentIndex / entriesPerBlock), 8), 0);
                var reader = new MetadataReader(m_readMetaBlock, tablePos, (int)(file.FragmentIndex % entriesPerBlock * FragmentEntrySize));
                byte[] entry = reader.Read(FragmentEntrySize);
                Block fragment = m_readBlock((long)BitConverter.ToUInt64(entry, 0), BitConverter.ToInt32(entry, 8));
                Array.Copy(fragment.Data, file.FragmentOffset, data, written, data.Length - written);
            }
            return data;
        }

        private Metablock ReadMetadataBlock(long pos)
        {
            // The 16-bit header holds the stored length; its top bit marks an uncompressed block.
            ushort header = BitConverter.ToUInt16(ReadAt(pos, 2), 0);
            int length = header & 0x7FFF;
            byte[] raw = ReadAt(pos + 2, length);
            return new Metablock
            {
                Data = (header & 0x8000) != 0 ? raw : Inflate(raw),
                NextBlockStart = pos + 2 + length,
            };
        }

        private Block ReadDataBlock(long pos, int diskLen)
        {
            byte[] raw = ReadAt(pos, diskLen & (UncompressedDataBit - 1));
            return new Block { Data = (diskLen & UncompressedDataBit) != 0 ? raw : Inflate(raw) };
        }

        private byte[] ReadAt(long pos, int count)
        {
            var buffer = new byte[count];
            m_stream.Position = pos;
            int done = 0;
            while (done < count)
            {
                int n = m_stream.Read(buffer, done, count - done);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += n;
            }
            return buffer;
        }

        private static byte[] Inflate(byte[] zlibData)
        {
            // SquashFS "gzip" blocks are zlib streams: a 2-byte header, deflate data, a checksum.
            using (var input = new MemoryStream(zlibData, 2, zlibData.Length - 2))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }

        private class DirectoryInode : IDirectoryInode
        {
            public long FileSize { get; set; }

            public ushort Offset { get; set; }

            public uint ParentInode { get; set; }

            public uint StartBlock { get; set; }
        }

        private class FileInode
        {
            public long BlocksStart { get; set; }

            public long FileSize { get; set; }

            public uint FragmentIndex { get; set; }

            public uint FragmentOffset { get; set; }

            public int[] BlockSizes { get; set; }
        }

        /// <summary>
        /// Reads metadata bytes in order from a position inside a chain of metadata blocks.
        /// </summary>
        private class MetadataReader
        {
            private readonly ReadMetaBlock m_read;
            private Metablock m_block;
            private int m_offset;

            public MetadataReader(ReadMetaBlock read, long blockStart, int offset)
            {
                m_read = read;
                m_block = read(blockStart);
                m_offset = offset;
            }

            public byte[] Read(int count)
            {
                var result = new byte[count];
                int done = 0;
                while (done < count)
                {
                    if (m_offset >= m_block.Data.Length)
                    {
                        m_offset -= m_block.Data.Length;
                        m_block = m_read(m_block.NextBlockStart);
                    }
                    int n = Math.Min(count - done, m_block.Data.Length - m_offset);
                    Array.Copy(m_block.Data, m_offset, result, done, n);
                    done += n;
                    m_offset += n;
                }
                return result;
            }
        }
    }
}
