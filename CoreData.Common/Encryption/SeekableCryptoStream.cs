namespace CoreData.Common.Encryption
{
    public static class SeekableCryptoStream
    {
        /// <summary>
        /// The session key for data encrypted in memory; the desktop sets a new random one at start.
        /// </summary>
        public static byte[] KEY { get; set; }
    }
}
