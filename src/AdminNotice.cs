namespace BelneLix
{
    /// <summary>A notice the studio admin wants shown on the desktop app.</summary>
    public class AdminNotice
    {
        public string Id;
        public string Text;
        /// <summary>
        /// One of info, warn or urgent; any other value becomes info.
        /// </summary>
        public string Level;
    }
}
