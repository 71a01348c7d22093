using System;
using System.IO;
using System.Xml.Serialization;

namespace Utils
{
    /// <summary>
    /// XML 序列化工具，用于保存和读取算子链文件
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// 将对象序列化到文件，文件已存在时被覆盖
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="o">待序列化的对象</param>
        public static void Serializer(string path, object o)
        {
            // The runtime type is used, since callers pass collections typed as interfaces (for
            // example IList<BasedOperator>), which XmlSerializer rejects. Serializing into memory
            // first means a failure (InvalidOperationException) leaves the old file untouched.
            XmlSerializer serializer = new XmlSerializer(o.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, o);
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        /// <summary>
        /// 从文件反序列化对象
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="t">对象类型</param>
        /// <returns>读取的对象</returns>
        public static object Deserializer(string path, Type t)
        {
            // Malformed or foreign XML surfaces as InvalidOperationException, which is what the
            // callers catch. A result of null is never returned, so callers can iterate it.
            XmlSerializer serializer = new XmlSerializer(t);
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                object o = serializer.Deserialize(fs);
                if (o == null)
                    throw new InvalidOperationException("文件内容为空: " + path);
                return o;
            }
        }
    }
}
