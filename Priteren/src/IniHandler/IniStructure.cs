using System;
using System.Collections.Generic;
using System.Linq;

namespace IniHandler
{
    /// <summary>
    /// Conteúdo de um arquivo INI em memória: categorias e chaves na ordem em que foram gravadas.
    /// </summary>
    public class IniStructure
    {
        /// <summary>
        /// Categories keep the order they were first set in. Lookups ignore case, so "Main" and
        /// "MAIN" are one category and the first spelling is kept.
        /// </summary>
        private List<string> m_categories = new List<string>();
        private Dictionary<string, List<string>> m_keys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Reset()
        {
            m_categories.Clear();
            m_keys.Clear();
            m_values.Clear();
        }

        public string[] GetCategories()
        {
            return m_categories.ToArray();
        }

        public string[] GetKeys(string category)
        {
            List<string> keys;
            // An unknown category gives an empty array, not null.
            return m_keys.TryGetValue(category, out keys) ? keys.ToArray() : new string[0];
        }

        public string GetValue(string category, string key)
        {
            string value;
            // Category and key are joined with a NUL character, as in "Net\0Port". A missing entry
            // returns null.
            return m_values.TryGetValue(category + "\0" + key, out value) ? value : null;
        }

        public void SetValue(string category, string key, string value)
        {
            List<string> keys;
            if (!m_keys.TryGetValue(category, out keys))
            {
                m_categories.Add(category);
                m_keys[category] = keys = new List<string>();
            }
            // Setting an existing key again changes only its value and keeps its position.
            if (!keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                keys.Add(key);
            m_values[category + "\0" + key] = value;
        }
    }
}
