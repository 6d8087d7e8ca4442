/*
 * Helpers for unwrapping nested exceptions and for round-tripping any XmlSerializer-compatible
 * type through a file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace InstalacaoUtil
{
    public static class Utils
    {
        /// <summary>
        /// Recurses through InnerException until none is left: for A wrapping B wrapping C it
        /// returns C.
        /// </summary>
        public static Exception GetLastException(Exception exception)
        {
            if (exception.InnerException != null)
                return GetLastException(exception.InnerException);
            else
                return exception;
        }

        /// <summary>
        /// A missing file and an unreadable or malformed one both yield default(T), null for
        /// classes, so callers cannot tell the two apart.
        /// </summary>
        public static T DeserializeXML<T>(string caminho)
        {
            if (!File.Exists(caminho))
                return default(T);

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using (TextReader reader = new StreamReader(caminho))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Creates the target folder if needed, then overwrites any existing file with the
        /// serialized object, using the object's runtime type.
        /// </summary>
        public static void SerializeXML(Object objeto, String caminho)
        {
            var path = Path.GetDirectoryName(caminho);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var serializer = new XmlSerializer(objeto.GetType());
            using (TextWriter textWriter = new StreamWriter(caminho))
            {
                serializer.Serialize(textWriter, objeto);
                textWriter.Close();
            }

        }
    }
}
