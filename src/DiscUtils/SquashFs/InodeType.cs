/*
 * Numbers each inode kind as a 16-bit value: 1 to 7 are the basic kinds, and 8 to 14 are their
 * extended forms in the same order.
 */
namespace DiscUtils.SquashFs
{
    internal enum InodeType : ushort
    {
        Directory = 1,
        File = 2,
        Symlink = 3,
        BlockDevice = 4,
        CharacterDevice = 5,
        Fifo = 6,
        Socket = 7,

        ExtendedDirectory = 8,
        ExtendedFile = 9,
        ExtendedSymlink = 10,
        ExtendedBlockDevice = 11,
        ExtendedCharacterDevice = 12,
        ExtendedFifo = 13,
        ExtendedSocket = 14
    }
}
