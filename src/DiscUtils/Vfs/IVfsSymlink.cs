/*
 * Describes a virtual file that also exposes the target path of its symlink.
 */
namespace DiscUtils.Vfs
{
    public interface IVfsSymlink<TDirEntry, TFile> : IVfsFile
        where TDirEntry : VfsDirEntry
        where TFile : IVfsFile
    {
        string TargetPath { get; }
    }
}
