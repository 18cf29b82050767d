// Stand-in for the App-V service: serves the named pipes that AppVService sends its requests to, until it
// is stopped. For each connection it reads one request as ServiceBrokerProtocolHelper writes it (the
// task as an int, then the body) and answers success with a body that names the pipe and the task and
// repeats the request's body. It prints a line for each request.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.VirtApp.Stubs.AppVService
{
    public static class Program
    {
        public static readonly string[] PipeNames = { "galretiaAppVSeviceBrokerAgentPipe", "galretiaAppVSeviceUserPipe" };

        public static void Main()
        {
            Console.WriteLine("Serving {0}", string.Join(", ", PipeNames));
            Task.WaitAll(Array.ConvertAll(PipeNames, Serve));
        }

        private static async Task Serve(string pipeName)
        {
            var pipe = Listen(pipeName);
            while (true)
            {
                await pipe.WaitForConnectionAsync();
                var connected = pipe;

                // The next instance listens before this one is handed on to close, so the pipe is never without a
                // listener, and a request that connects meanwhile is not reset with the last instance.
                pipe = Listen(pipeName);
                _ = Task.Run(() => Answer(pipeName, connected));
            }
        }

        private static NamedPipeServerStream Listen(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private static void Answer(string pipeName, NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                var reader = new BinaryReader(pipe, Encoding.UTF8, true);
                var task = (RequestTask)reader.ReadInt32();
                var body = reader.ReadString();
                Console.WriteLine("{0} {1}: {2}", pipeName, task, body);

                var writer = new BinaryWriter(pipe, Encoding.UTF8, true);
                writer.Write(true);
                writer.Write(string.Format("{0} {1}: {2}", pipeName, task, body));
                writer.Flush();
            }
        }
    }
}
