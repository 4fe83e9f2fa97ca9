/*
 * Describes a virtual file's UTC timestamps, attributes, length and content buffer; the timestamps
 * and attributes can be set, while the content and length are read-only.
 */
using System;
using System.IO;
using DiscUtils.Streams;

namespace DiscUtils.Vfs
{
    public interface IVfsFile
    {
        DateTime CreationTimeUtc { get; set; }

        FileAttributes FileAttributes { get; set; }

        IBuffer FileContent { get; }

        long FileLength { get; }

        DateTime LastAccessTimeUtc { get; set; }

        DateTime LastWriteTimeUtc { get; set; }
    }
}
