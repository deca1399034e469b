// Stand-in for the BSP library's XML helpers (BSPEngine.XmlTools), which no registry serves: plain XmlSerializer.
using System;
using System.IO;
using System.Xml.Serialization;

namespace BSPEngine
{
    public static class XmlTools
    {
        public static byte[] SaveObjectToByteArray(object obj)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public static void SaveObject(object obj, string path, params Type[] extraTypes)
        {
            using (var stream = File.Create(path))
                new XmlSerializer(obj.GetType(), extraTypes).Serialize(stream, obj);
        }

        public static string SaveObjectToString(object obj, params Type[] extraTypes)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType(), extraTypes).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T LoadObject<T>(string path)
        {
            using (var stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
