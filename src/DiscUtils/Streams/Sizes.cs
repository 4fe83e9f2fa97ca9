namespace DiscUtils.Streams
{
    /// <summary>
    /// Byte counts are long because OneGiB is 1024 × 1024 × 1024 = 1,073,741,824.
    /// </summary>
    public static class Sizes
    {
        /// <summary>
        /// 1024 bytes (1 KiB).
        /// </summary>
        public const long OneKiB = 1024;
        /// <summary>
        /// 1024 KiB (1 MiB).
        /// </summary>
        public const long OneMiB = 1024 * OneKiB;
        /// <summary>
        /// 1024 MiB (1 GiB).
        /// </summary>
        public const long OneGiB = 1024 * OneMiB;

        /// <summary>
        /// The standard size of a 'sector' on most file systems.
        /// </summary>
        public const int Sector = 512;
    }
}
