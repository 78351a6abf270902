using System;
using System.IO;
using System.Xml.Serialization;

namespace SC.Common
{
    /// <summary>
    /// XML serialization of objects for logs and files.
    /// </summary>
    public static class ParseObjectHelper
    {
        /// <summary>
        /// XML text of an object (used in logs, so it never throws: a failure gives a comment saying why).
        /// </summary>
        public static string XMLSerializeObject<T>(T obj)
        {
            try
            {
                using (var writer = new StringWriter())
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, obj);
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                return string.Format("<!-- {0} could not be serialized: {1} -->", typeof(T).Name, ex.Message);
            }
        }

        /// <summary>
        /// Writes an object as XML (UTF-8) to a file, replacing it.
        /// </summary>
        public static void XMLSerializeObjectToFile(object obj, string filePath)
        {
            using (var stream = File.Create(filePath))
            {
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            }
        }
    }
}
