// Stand-in for MSMQ's XML formatter: writes a message body as XML.
using System.IO;
using System.Xml.Serialization;

namespace System.Messaging
{
    public class XmlMessageFormatter
    {
        public XmlMessageFormatter(Type[] targetTypes)
        {
        }

        internal void Write(Stream stream, object obj)
        {
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }
    }
}
