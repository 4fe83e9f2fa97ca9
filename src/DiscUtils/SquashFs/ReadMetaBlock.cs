/*
 * Signature for reading the metablock at a given position.
 */
namespace DiscUtils.SquashFs
{
    internal delegate Metablock ReadMetaBlock(long pos);
}
