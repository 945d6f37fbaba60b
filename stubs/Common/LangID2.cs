// Stand-in for the maker's language id library (LangID2): a language id in the form "en-us".

using System.Globalization;

namespace LangID2.Interop
{
    public class LanguageID
    {
        private readonly string m_sFullID;

        /// <summary>
        /// Takes "de-DE", "de_de" or "de-de"; FullID is always "de-de".
        /// </summary>
        public LanguageID(string id)
        {
            m_sFullID = id.Replace('_', '-').ToLowerInvariant();
        }

        public string FullID
        {
            get { return m_sFullID; }
        }

        /// <summary>
        /// The user's UI language; empty for the invariant culture.
        /// </summary>
        public static LanguageID SystemLanguageID
        {
            get { return new LanguageID(CultureInfo.CurrentUICulture.Name); }
        }
    }
}
