namespace BelneLix
{
    /// <summary>A signed build the studio admin published.</summary>
    public class UpdateOffer
    {
        /// <summary>
        /// Parsers only accept versions newer than this build (11), except installers.
        /// </summary>
        public int VersionCode;
        public string VersionName;
        public string Notes;
        /// <summary>
        /// Lowercase hex, exactly 64 characters, once a parser accepts it.
        /// </summary>
        public string Sha256;
        public long SizeBytes;
        public bool Required;
        /// <summary>
        /// Relative path on the site, built or prefix-checked by the parsers.
        /// </summary>
        public string Url;
    }
}
