/*
 * Reads and writes objects as XML files under PathContainer.Root with XmlSerializer, and converts
 * them to and from XML strings. Save and Load build the same path, so a file saved under a folder
 * and name is found by Load with the same pair. Each method takes the serializer type from the
 * runtime type of the object passed by ref, so that object must be non-null on entry, even for
 * Load and ConvertFromXml.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Daltabex
{
    class XmlPersister
    {
        private static string _BasePath = PathContainer.Root;
        /// <summary>
        /// Path rule: .xml is appended if missing, so folder Games and name a give
        /// Root/Games/a.xml, while a folder or name that already contains Root is used as given.
        /// FileMode.Create overwrites any existing file.
        /// </summary>
        public static void Save<T>(string folder, string filename, ref T item)
        {
            if (!filename.EndsWith(".xml"))
            {
                filename = filename + ".xml";
            }
            string path;
            if (String.IsNullOrEmpty(folder))
            {
                if (!filename.Contains(_BasePath))
                {
                    path = _BasePath + "/" + filename;
                }
                else
                {
                    path = filename;
                }
            }
            else
            {
                if (!folder.Contains(_BasePath))
                {
                    path = _BasePath + "/" + folder + "/" + filename;
                }
                else
                {
                    path = folder + "/" + filename;
                }
            }

            FileStream writer = new FileStream(path, FileMode.Create, FileAccess.Write);
            XmlSerializer ser = new XmlSerializer(item.GetType());
            //Serialize object to a text file.
            ser.Serialize(writer, item);
            writer.Dispose();
        }


        public static void Load<T>(String folder, string filename, ref T item)
        {
            if (!filename.EndsWith(".xml"))
            {
                filename = filename + ".xml";
            }

            string path;
            if (String.IsNullOrEmpty(folder))
            {
                if (!filename.Contains(_BasePath))
                {
                    path = _BasePath + "/" + filename;
                }
                else
                {
                    path = filename;
                }
            }
            else
            {
                if (!folder.Contains(_BasePath))
                {
                    path = _BasePath + "/" + folder + "/" + filename;
                }
                else
                {
                    path = folder + "/" + filename;
                }
            }


            // A missing file yields default(T), null for classes, rather than an exception.
            if (!File.Exists(path))
            {
                item = default(T);
                return;
            }
            XmlSerializer SerializerObj = new XmlSerializer(item.GetType());

            //create stream objec to read the XML file
            FileStream ReadFileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);

            //Load (Deserialize) the Xml file into the object
            item = (T)SerializerObj.Deserialize(ReadFileStream);
            ReadFileStream.Dispose();
        }


        public static String ConvertToXml<T>(ref T item)
        {
            XmlSerializer SerializerObj = new XmlSerializer(item.GetType());
            StringWriter textWriter = new StringWriter();

            //Serialize object to a text file.
            SerializerObj.Serialize(textWriter, item);
            return textWriter.ToString();
        }

        /// <summary>
        /// Replaces output with a new deserialized instance; the instance passed in only supplies
        /// the type.
        /// </summary>
        public static void ConvertFromXml<T>(ref T output, String xml)
        {
            XmlSerializer SerializerObj = new XmlSerializer(output.GetType());
            StringReader textReader = new StringReader(xml);
            output = (T)SerializerObj.Deserialize(textReader);
        }
    }
}
