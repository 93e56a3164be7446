// Stand-in for the FlowHeater task server, which is not part of this repo: listens on the named
// pipe given as its argument, prints every message FlowHeater.Batch sends, answers progress and
// ends after the last message (Running false).
using System;
using System.IO.Pipes;
using System.Linq;
using FlowHeater.Core.Server.Messages;
using FlowHeater.XML;

namespace FlowHeater.TaskServer
{
    class Program
    {
        static int Main(string[] args)
        {
            NamedPipeServerStream pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut, -1);
            for (; ; )
            {
                pipe.WaitForConnection();
                using (NamedPipeServerStream current = pipe)
                {
                    // The next instance listens before this one closes, so no connection is lost
                    pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut, -1);
                    byte[] bytes = NamedPipes.ReadFrame(current);
                    if (bytes == null) continue;

                    BaseMessage message = Encoding.DeserializeByteArray(bytes);
                    Console.Write($"{message.GetType().Name} from {message.Sender}, Running {message.Running}");
                    if (message is ProgressMessage p) Console.Write($", Value/Total {p.Value}/{p.Total}, Progress/TotalProgress {p.Progress}/{p.TotalProgress}");
                    Console.WriteLine($", items {String.Join(",", message.Items.Select(i => i.Name))}");

                    if (message is ProgressMessage) NamedPipes.WriteFrame(current, new BaseMessage().Write());
                    if (!message.Running) return 0;
                }
            }
        }
    }
}
