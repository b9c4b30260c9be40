using System;
using System.Text;

namespace PribeTix
{
    /// <summary>
    /// Language string resource manager.
    /// </summary>
    public static class ResourcesManager
    {
        /// <summary>
        /// Choose the language to be used on the application. The language specified
        /// here is nothing more than a suffix of the strings in the resource file.
        /// Just leave it null to use the default enviroment configuration list.
        /// </summary>
        public static string Language { get { return m_language; } set { m_language = value; } }
        private static string m_language = null;

        public static string GetString(string strId)
        {
            // The language goes in front, so "pt" and "Title" look up "pt_Title"; the bare id is
            // never tried while Language is set.
            if (m_language != null)
                strId = String.Format("{0}_{1}", m_language, strId);

            // Returns null when no resource has that key.
            return global::PribeTix.Properties.Resources.ResourceManager.GetString(strId);
        }
    }
}
