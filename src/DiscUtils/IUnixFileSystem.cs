/*
 * Declares a file system that also returns Unix file information for a path.
 */
namespace DiscUtils
{
    public interface IUnixFileSystem : IFileSystem
    {
        UnixFileSystemInfo GetUnixFileInfo(string path);
    }
}
