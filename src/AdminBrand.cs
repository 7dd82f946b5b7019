namespace BelneLix
{
    /// <summary>The name and contact links a studio shows in place of the defaults.</summary>
    public class AdminBrand
    {
        public const string DefaultName = "Selletec";

        /// <summary>
        /// Assumes none of the contact fields is null. They start empty, and ParseBrand stores only
        /// trimmed strings or empty ones.
        /// </summary>
        public bool HasContact
        {
            get { return SupportEmail.Length > 0 || SupportPhone.Length > 0 || Website.Length > 0; }
        }

        public string AppName = DefaultName;
        public string SupportEmail = "";
        public string SupportPhone = "";
        public string Website = "";
    }
}
