namespace Priteren.Common.IniFile
{
    using System;
    using System.IO;
    using System.Text;
    using System.Globalization;

    /// <summary>
    /// INI contents in memory (IniHandler.IniStructure) with the typed reads and writes the INI
    /// files use. A missing or unreadable number reads as 0, a missing flag as false.
    /// </summary>
    public class CIniData : IniHandler.IniStructure
    {
        public int GetValueI(string category, string key)
        {
            int value;
            int.TryParse(GetValue(category, key), out value);
            return value;
        }

        /// <summary>Value written in hexadecimal.</summary>
        public uint GetValueH(string category, string key)
        {
            uint value;
            uint.TryParse(GetValue(category, key), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            return value;
        }

        public bool GetValueB(string category, string key)
        {
            string value = GetValue(category, key);
            return value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public void SetValue(string category, string key, bool value)
        {
            SetValue(category, key, value ? "1" : "0");
        }
    }

    /// <summary>
    /// An INI file: "[category]" lines, then "key=value" lines; blank lines and lines starting
    /// with ';' are skipped.
    /// </summary>
    public class CBasicIniFile
    {
        protected CIniData m_iniData = new CIniData();
        public CIniData Data { get { return m_iniData; } }

        private string m_fileName = "";
        public string FileName { get { return m_fileName; } }

        /// <summary>
        /// Adds the file's keys to the data held; false when the file cannot be read.
        /// </summary>
        public bool LoadFromFile(string fileName)
        {
            try
            {
                string category = "";
                foreach (string fileLine in File.ReadAllLines(fileName, Encoding.Default))
                {
                    string line = fileLine.Trim();
                    if (line.Length == 0 || line[0] == ';')
                        continue;
                    if (line[0] == '[' && line.EndsWith("]"))
                        category = line.Substring(1, line.Length - 2).Trim();
                    else if (line.IndexOf('=') > 0)
                        m_iniData.SetValue(category, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim());
                }
                m_fileName = fileName;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public virtual bool SaveToFile(string fileName)
        {
            try
            {
                StringBuilder text = new StringBuilder();
                foreach (string category in m_iniData.GetCategories())
                {
                    text.AppendFormat("[{0}]\r\n", category);
                    foreach (string key in m_iniData.GetKeys(category))
                        text.AppendFormat("{0}={1}\r\n", key, m_iniData.GetValue(category, key));
                }
                File.WriteAllText(fileName, text.ToString(), Encoding.Default);
                m_fileName = fileName;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public virtual void Empty()
        {
            m_iniData.Reset();
            m_fileName = "";
        }

        public bool IsEmpty()
        {
            return m_iniData.GetCategories().Length == 0;
        }
    }
}
