/*
 * Signature for reading a block, given its position and its on-disk length.
 */
using DiscUtils.Streams;

namespace DiscUtils.SquashFs
{
    internal delegate Block ReadBlock(long pos, int diskLen);
}
