/*
 * Runs the IPC stack end to end in one process. It opens a byte-mode pipe, wraps each end in an
 * IpcHandler, registers an upper-casing handler on the server end and completes both handshakes.
 * It then sends each command-line argument from the client and prints the reply. Requests go one
 * at a time, each awaited before the next, so the output follows argument order.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc.Example
{
    /// <summary>
    /// Connects two IpcHandlers over a pipe in one process and has one upper-case each argument
    /// for the other.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // A new Guid per run keeps the name from clashing with another run's pipe, which
            // matters because the server allows only one instance.
            var (server, client) = await ConnectPipeAsync($"ipc-example-{Guid.NewGuid()}");
            // Each pipe end is duplex, so the same stream is passed as both the stream read from
            // and the stream written to.
            var serverHandler = new IpcHandler<Datagram>(server, server, Datagram.Parser);
            var clientHandler = new IpcHandler<Datagram>(client, client, Datagram.Parser);
            // Only the server end answers requests; the client end registers nothing and only
            // asks.
            serverHandler.RegisterRequestHandler(UpperCaseMethod.Instance,
                (request, responder) => responder.Respond(
                    new UpperCaseResponse { Text = request.Text.ToUpperInvariant() }));
            // Both handshakes are started before either is awaited, since each one exchanges bytes
            // with the other end.
            await Task.WhenAll(serverHandler.StartHandshakeAsync(),
                clientHandler.StartHandshakeAsync());

            foreach (string text in args)
            {
                // Turns the response callback into something awaitable; the server's handler
                // responds once, so SetResult runs once per request. For the argument ab this
                // prints "ab -> AB".
                var response = new TaskCompletionSource<string>();
                clientHandler.Request(UpperCaseMethod.Instance, new UpperCaseRequest { Text = text },
                    r => response.SetResult(r.Text));
                Console.WriteLine($"{text} -> {await response.Task}");
            }
            clientHandler.Dispose();
            serverHandler.Dispose();
        }

        /// <summary>
        /// Returns the two connected ends of a new byte-mode, overlapped pipe.
        /// </summary>
        public static async Task<(NamedPipeServerStream, NamedPipeClientStream)> ConnectPipeAsync(
            string pipeName)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // The wait starts before the blocking Connect, so the server is listening when the
            // client arrives; it is awaited only afterwards.
            Task connected = server.WaitForConnectionAsync();
            client.Connect();
            await connected;
            return (server, client);
        }
    }
}
