using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;

namespace SC.Common
{
    /// <summary>
    /// Reads and writes the appSettings (&lt;add key="" value=""/&gt;) of an XML settings file other than the
    /// running program's own config: another .config, PushInstall.conf, the client package's coreinst.xml and
    /// SCComm.xml. The file is loaded when the helper is made.
    /// </summary>
    public class ConfigFileHelper
    {
        private readonly string _filePath;
        private readonly bool _autoSave;
        private readonly XmlDocument _document = new XmlDocument { PreserveWhitespace = true };

        /// <summary>
        /// Loads the file; with <paramref name="autoSave"/> every change is written to it at once.
        /// </summary>
        public ConfigFileHelper(string filePath, bool autoSave)
        {
            _filePath = filePath;
            _autoSave = autoSave;
            // Read through a stream: Load(path) goes through a file URI, which turns a '\' in the path into a '/'.
            using (var stream = File.OpenRead(filePath))
            {
                _document.Load(stream);
            }
        }

        /// <summary>
        /// Fills each key of the dictionary with the file's value for it; a key the file lacks keeps its value.
        /// </summary>
        public void GetAppSettings(Dictionary<string, string> settings)
        {
            foreach (string key in settings.Keys.ToList())
            {
                XmlElement item = FindSetting(key);
                if (item != null)
                {
                    settings[key] = item.GetAttribute("value");
                }
            }
        }

        /// <summary>
        /// Sets a key's value, adding the key (and the appSettings element) when missing.
        /// </summary>
        public void SetAppSetting(string key, string value)
        {
            XmlElement item = FindSetting(key);
            if (item == null)
            {
                XmlElement appSettings = (XmlElement)_document.SelectSingleNode("//appSettings");
                if (appSettings == null)
                {
                    appSettings = (XmlElement)_document.DocumentElement.AppendChild(_document.CreateElement("appSettings"));
                }
                item = (XmlElement)appSettings.AppendChild(_document.CreateElement("add"));
                item.SetAttribute("key", key);
            }
            item.SetAttribute("value", value);
            if (_autoSave)
            {
                _document.Save(_filePath);
            }
        }

        private XmlElement FindSetting(string key)
        {
            return _document.SelectNodes("//appSettings/add").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("key") == key);
        }

        /// <summary>
        /// A copy of the connection string with its Password decrypted (it is stored encrypted with
        /// <see cref="AESEncryption.Encrypt(string)"/>).
        /// </summary>
        public static SqlConnectionStringBuilder DecryptConnectionString(SqlConnectionStringBuilder builder)
        {
            var result = new SqlConnectionStringBuilder(builder.ConnectionString);
            if (!string.IsNullOrEmpty(result.Password))
            {
                result.Password = new AESEncryption().Decrypt(result.Password);
            }
            return result;
        }
    }
}
