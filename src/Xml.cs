using System;
using System.IO;
using System.Xml.Serialization;

namespace YvSerializable
{
    /// <summary>
    /// Reads and writes an object as XML. Paths may use '\' as the folder separator, as on Windows.
    /// </summary>
    public static class Xml<T> where T : class
    {
        /// <summary>
        /// Creates the folder when it is missing. False when the file cannot be written.
        /// </summary>
        public static bool Save(string file, T obj)
        {
            try
            {
                file = LocalPath(file);
                string folder = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                using (FileStream stream = File.Create(file))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, obj);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Null when the file is missing or cannot be read as a T.
        /// </summary>
        public static T Load(string file)
        {
            try
            {
                using (FileStream stream = File.OpenRead(LocalPath(file)))
                {
                    return new XmlSerializer(typeof(T)).Deserialize(stream) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string LocalPath(string file)
        {
            return file.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
