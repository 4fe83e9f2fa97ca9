/*
 * Exposes a directory inode's size, offset, parent inode and start block.
 */
namespace DiscUtils.SquashFs
{
    internal interface IDirectoryInode
    {
        long FileSize { get; }

        ushort Offset { get; }

        uint ParentInode { get; }

        uint StartBlock { get; }
    }
}
