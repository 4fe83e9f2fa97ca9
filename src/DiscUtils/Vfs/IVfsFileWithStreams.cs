/*
 * Extends a virtual file with creating streams and opening existing ones by name.
 */
using DiscUtils.Streams;

namespace DiscUtils.Vfs
{
    public interface IVfsFileWithStreams : IVfsFile
    {
        SparseStream CreateStream(string name);

        SparseStream OpenExistingStream(string name);
    }
}
