/*
 * Saves a BackupProject to backup.xml and loads it back with XmlSerializer, by default in a Backup
 * folder under the common application data folder.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace BackupLib
{
    public class XML
    {
        public static void Serialize(BackupProject obj)
        {
            Serialize(obj, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Backup\");
        }

        /// <summary>
        /// configPath is joined to the file name without a separator, so it must end with one, as
        /// the default does; the folder is created first and the writer is closed even if
        /// serialization throws.
        /// </summary>
        public static void Serialize(BackupProject obj, string configPath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(BackupProject));
            APIWrapper.CreateDirectory(configPath);
            XmlTextWriter textWriter = new XmlTextWriter(configPath + "backup.xml", Encoding.UTF8);
            textWriter.Formatting = Formatting.Indented;
            try
            {
                serializer.Serialize(textWriter, obj);
            }
            finally
            {
                textWriter.Close();
            }
        }

        public static BackupProject Deserialize()
        {
            return Deserialize(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Backup\");
        }

        public static BackupProject Deserialize(string configPath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(BackupProject));
            XmlTextReader textReader = new XmlTextReader(configPath + "backup.xml");
            // With no resolver, external resources named in the file are not fetched.
            textReader.XmlResolver = null;
            BackupProject project;
            try
            {
                project = serializer.Deserialize(textReader) as BackupProject;
            }
            catch (Exception)
            {
                project = new BackupProject();
            }
            textReader.Close();
            return project;
        }
    }
}
