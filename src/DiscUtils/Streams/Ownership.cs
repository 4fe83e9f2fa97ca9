namespace DiscUtils.Streams
{
    /// <summary>
    /// The ownership of a stream or stream buffer.
    /// </summary>
    /// <remarks>
    /// Many classes within DiscUtils have a concept of taking ownership or owning
    /// other objects.  When class A takes ownership of class B, generally it is
    /// class A's responsiblity to dispose of class B.  This simplifies the problem
    /// of working out who should do cleanup, but does create a need for cloning
    /// of objects in many circumstances (since one object cannot be owned by multiple
    /// parents).
    /// </remarks>
    public enum Ownership
    {
        /// <summary>
        /// The parent does not take ownership of the child object.
        /// </summary>
        None,

        /// <summary>
        /// The parent owns the child object and disposes of it.
        /// </summary>
        Dispose
    }
}
