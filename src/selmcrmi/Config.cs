/*
 * Locates the data folder from ESM_DATA_FOLDER, falling back to a Data folder beside the program,
 * and builds paths under it. Settings are deserialized from settings.xml on first access and then
 * cached. Later changes to the file or to the variable do not alter the cached settings.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace selmcrmi
{
    /// <summary>
    /// Finds the data folder (ESM_DATA_FOLDER, else Data beside the program) and reads its settings.xml
    /// </summary>
    public static class Config
    {
        private static SettingsFile m_settings;

        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("ESM_DATA_FOLDER");
                // The variable is read on every access, so the other paths follow a changed value;
                // an empty value counts as unset.
                return string.IsNullOrEmpty(folder) ? Path.Combine(AppContext.BaseDirectory, "Data") : folder;
            }
        }

        public static string DataFolder_Operational
        {
            get { return Path.Combine(DataFolder, "Operational"); }
        }

        public static SettingsFile Settings
        {
            get
            {
                if (m_settings == null)
                {
                    string file = Path.Combine(DataFolder, "settings.xml");
                    if (File.Exists(file))
                    {
                        using (FileStream stream = File.OpenRead(file))
                        {
                            m_settings = (SettingsFile)new XmlSerializer(typeof(SettingsFile)).Deserialize(stream);
                        }
                    }
                    else
                    {
                        // A missing file yields the defaults set by the property initializers.
                        m_settings = new SettingsFile();
                    }
                }
                return m_settings;
            }
        }

        /// <summary>
        /// A relative path is taken from the data folder
        /// </summary>
        public static string FullPath(string path)
        {
            // Path.Combine returns a rooted path unchanged, and null gives the data folder itself;
            // "db" becomes the data folder plus "db".
            return Path.Combine(DataFolder, path ?? string.Empty);
        }
    }

    [XmlRoot("Settings")]
    public class SettingsFile
    {
        /// <summary>
        /// The initializers supply defaults for elements absent from the XML, since the serializer
        /// sets only the elements it finds.
        /// </summary>
        public DbConnections.DbConnInfo MainFileStorage { get; set; } = new DbConnections.DbConnInfo();
        public DbConnections.DbConnInfo LegacyFileStorage { get; set; } = new DbConnections.DbConnInfo();
        public DbConnections.DbConnInfo MainDatabaseConnection { get; set; } = new DbConnections.DbConnInfo();
        public DbConnections.DbConnInfo BackupDatabaseConnection { get; set; } = new DbConnections.DbConnInfo();
        public EncryptionConfig Encryption { get; set; } = new EncryptionConfig();
    }

    public class EncryptionConfig
    {
        public bool AnonymizeData { get; set; }
        public string Password1 { get; set; }
        public string Password2 { get; set; }
    }
}
