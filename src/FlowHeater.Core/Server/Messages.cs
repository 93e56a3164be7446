/*
 * Defines the messages sent to the task server as XML, and a named pipe client that sends them.
 * Each message is serialized through BaseMessage and buffered with Write, then Send sends it as
 * one frame: a four-byte length followed by the bytes. Read takes the reply frame from the same
 * pipe, so Send must come first. WriteFrame and ReadFrame are static, so either end of a pipe can
 * use the same framing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Xml.Serialization;

namespace FlowHeater.Core.Server.Messages
{
    #region Messages

    public class MessageItem
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Lets a serializer built for BaseMessage also write and read ProgressMessage, marked with its
    /// type in the XML.
    /// </summary>
    [XmlInclude(typeof(ProgressMessage))]
    public class BaseMessage
    {
        public string Sender { get; set; } = AppDomain.CurrentDomain.FriendlyName;

        public DateTime Time { get; set; } = DateTime.Now;

        // false: der Batch ist beendet
        public bool Running { get; set; } = true;

        public List<MessageItem> Items { get; set; } = new List<MessageItem>();

        public void Add(string name, string value)
        {
            Items.Add(new MessageItem { Name = name, Value = value });
        }

        public byte[] Write() => FlowHeater.XML.Encoding.SerializeByteArray(this);
    }

    public class ProgressMessage : BaseMessage
    {
        public int Value { get; set; }

        public int Total { get; set; }

        public int Progress { get; set; }

        public int TotalProgress { get; set; }
    }

    #endregion

    // Nachrichten an den Task Server, mit ihrer Laenge vorneweg (Unix Pipes kennen keinen Message Mode)
    public class NamedPipes : IDisposable
    {
        #region Fields

        private readonly PipeDirection m_Direction;

        /// <summary>
        /// Holds everything passed to Write; Send sends its whole content as one frame.
        /// </summary>
        private readonly MemoryStream m_Buffer = new MemoryStream();

        private NamedPipeClientStream m_Pipe;

        #endregion

        public NamedPipes(PipeDirection direction)
        {
            m_Direction = direction;
        }

        #region Properties

        // Der Name der Pipe des Task Servers
        public static string PipeName { get; set; }

        // Message: Nachrichten mit Laenge
        public PipeTransmissionMode ReadMode { get; set; } = PipeTransmissionMode.Message;

        #endregion

        #region Methods

        public void Write(byte[] bytes)
        {
            m_Buffer.Write(bytes, 0, bytes.Length);
        }

        public void Send()
        {
            m_Pipe = new NamedPipeClientStream(".", PipeName, m_Direction);
            // Connect throws a TimeoutException when the server does not accept within 5000
            // milliseconds.
            m_Pipe.Connect(5000);
            WriteFrame(m_Pipe, m_Buffer.ToArray());
        }

        public byte[] Read()
        {
            // A connection that ends before a full frame arrives gives an EndOfStreamException.
            return ReadFrame(m_Pipe) ?? throw new EndOfStreamException();
        }

        public void Dispose()
        {
            m_Pipe?.Dispose();
        }

        public static bool ClientPipeExists(string name)
        {
            try
            {
                // Any failure to connect within 100 milliseconds, including a timeout, counts as
                // no pipe.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.Out)) pipe.Connect(100);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void WriteFrame(Stream stream, byte[] bytes)
        {
            // BitConverter writes the length in the machine's byte order, which both ends share on
            // the local machine.
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        // null, wenn die Verbindung ohne Nachricht endet
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] length = ReadFully(stream, 4);
            return length == null ? null : ReadFully(stream, BitConverter.ToInt32(length, 0));
        }

        private static byte[] ReadFully(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            // Stream.Read may return fewer bytes than asked, so the loop repeats until count bytes
            // arrive; a zero read means the other end closed, and the partial frame is dropped.
            for (int n = 0, read; n < count; n += read)
            {
                read = stream.Read(bytes, n, count - n);
                if (read == 0) return null;
            }
            return bytes;
        }

        #endregion
    }
}
