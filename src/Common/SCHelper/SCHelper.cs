namespace SC.Common.SCHelper
{
    /// <summary>
    /// Helpers about the product's signature database.
    /// </summary>
    public static class SCHelper
    {
        /// <summary>
        /// The stored form of a signature version (version file, settings): the first line of the text, without
        /// surrounding spaces; "" for null.
        /// </summary>
        public static string GetSignatureRealVersion(string version)
        {
            if (version == null)
            {
                return string.Empty;
            }
            string text = version.Trim();
            int lineEnd = text.IndexOfAny(new[] { '\r', '\n' });
            return lineEnd < 0 ? text : text.Substring(0, lineEnd).Trim();
        }

        /// <summary>
        /// The form shown to admins and written into client packages: the same as the stored form.
        /// </summary>
        public static string GetSignatureDisplayVersion(string version)
        {
            return GetSignatureRealVersion(version);
        }
    }
}
