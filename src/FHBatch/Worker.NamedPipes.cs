using FlowHeater.Core.Server.Messages;
using FlowHeater.XML;

namespace FlowHeater.Batch
{
    public partial class Worker
    {
        #region Task server

        // Name der Pipe des Task Servers, null oder leer: kein Task Server
        private static string GetNamedPipes(string name)
        {
            // Stores the name in the static NamedPipes.PipeName as a side effect, then returns it
            // unchanged.
            NamedPipes.PipeName = name;
            return name;
        }

        private static BaseMessage ReceiveByteArraytoMessage(NamedPipes np)
        {
            return Encoding.DeserializeByteArray(np.Read());
        }

        #endregion
    }
}
