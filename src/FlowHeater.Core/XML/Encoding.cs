/*
 * Converts objects and pipe messages to and from XML. Serialize uses the object's runtime type and
 * returns text, while the byte array methods always use a BaseMessage serializer, so a derived
 * message must be listed by XmlInclude to round-trip. CreateMessage refreshes a message's sender,
 * time and running flag before it is sent.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using FlowHeater.Core.Server.Messages;

namespace FlowHeater.XML
{
    public static class Encoding
    {
        public static string Serialize(object value)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }

        public static byte[] SerializeByteArray(BaseMessage message)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(BaseMessage)).Serialize(stream, message);
            return stream.ToArray();
        }

        public static BaseMessage DeserializeByteArray(byte[] bytes)
        {
            return (BaseMessage)new XmlSerializer(typeof(BaseMessage)).Deserialize(new MemoryStream(bytes));
        }

        public static void CreateMessage(BaseMessage message, bool running)
        {
            message.Sender = AppDomain.CurrentDomain.FriendlyName;
            message.Time = DateTime.Now;
            message.Running = running;
        }
    }
}
