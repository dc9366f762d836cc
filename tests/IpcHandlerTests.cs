/*
 * Tests IpcHandler over real byte-mode pipes opened with Program.ConnectPipeAsync. Most cases put
 * a handler on each end and check handshakes, answered and dropped requests, large and multi-part
 * responses, and handler removal. The fault cases drive the client end by hand: they write
 * handshake bytes and raw frames or close the pipe, then count Invalidated events. Every awaited
 * answer goes through WithTimeout, so a lost message fails the test after ten seconds instead of
 * hanging it.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Ipc.Example;
using Google.Protobuf;
using Xunit;

namespace Google.Play.Games.Ipc.Tests
{
    // Two IpcHandlers, or one and a raw pipe end, over a real byte-mode pipe.
    public class IpcHandlerTests
    {
        private static readonly UpperCaseMethod Method = UpperCaseMethod.Instance;

        /// <summary>
        /// Responds once, with the request text upper-cased.
        /// </summary>
        private static readonly RequestHandler<UpperCaseRequest, UpperCaseResponse, Datagram>
            UpperCase = (request, responder) =>
                responder.Respond(new UpperCaseResponse { Text = request.Text.ToUpper() });

        /// <summary>
        /// Three cases: both ends handshake asynchronously, both synchronously, or the handlers are
        /// made without requiring a handshake and still have StartHandshake called on them.
        /// </summary>
        [Theory]
        [InlineData("sync")]
        [InlineData("async")]
        [InlineData("none")]
        public async Task RequestIsAnsweredByItsHandler(string handshake)
        {
            var (server, client) = await ConnectAsync(requireHandshake: handshake != "none");
            using (server)
            using (client)
            {
                RegisterUpperCase(server);
                if (handshake == "async")
                {
                    await Task.WhenAll(server.StartHandshakeAsync(), client.StartHandshakeAsync());
                }
                else
                {
                    // These run one after the other on this thread, which works only if
                    // server.StartHandshake returns without waiting for the client to start its
                    // side.
                    server.StartHandshake();
                    client.StartHandshake();
                }

                Assert.Equal("HELLO", await UpperCaseAsync(client, "hello"));
            }
        }

        /// <summary>
        /// The 'a' text is encoded into a body of over a million bytes, and the frame is 4 length
        /// bytes plus that body. That is far beyond the pipe's buffer.
        /// </summary>
        [Fact]
        public async Task RequestLargerThanThePipeBufferIsAnswered()
        {
            var (server, client) = await ConnectAsync();
            using (server)
            using (client)
            {
                RegisterUpperCase(server);
                await Task.WhenAll(server.StartHandshakeAsync(), client.StartHandshakeAsync());

                // The datagram and its response each arrive in several reads.
                Assert.Equal(new string('A', 1000000),
                    await UpperCaseAsync(client, new string('a', 1000000)));
            }
        }

        [Fact]
        public async Task EveryResponseUntilTheTerminalOneIsCalledBack()
        {
            var (server, client) = await ConnectAsync();
            using (server)
            using (client)
            {
                // Sends a non-terminal "1" and then a terminal "2".
                server.RegisterRequestHandler(Method, (request, responder) =>
                {
                    responder.Respond(new UpperCaseResponse { Text = "1" }, terminal: false);
                    responder.Respond(new UpperCaseResponse { Text = "2" });
                });
                await Task.WhenAll(server.StartHandshakeAsync(), client.StartHandshakeAsync());
                var texts = new StringBuilder();
                var done = new TaskCompletionSource<bool>();

                // Called for each response in order, so texts becomes "12", and the wait ends on
                // "2".
                client.Request(Method, new UpperCaseRequest(), response =>
                {
                    texts.Append(response.Text);
                    if (response.Text == "2")
                    {
                        done.SetResult(true);
                    }
                });

                await WithTimeout(done.Task);
                Assert.Equal("12", texts.ToString());
            }
        }

        /// <summary>
        /// The server has no handler, so the client's request is dropped without invalidating
        /// either end.
        /// </summary>
        [Fact]
        public async Task UnhandledRequestIsDroppedAndMisuseThrows()
        {
            var (server, client) = await ConnectAsync();
            using (server)
            using (client)
            {
                bool invalidated = false;
                server.Invalidated += (s, e) => invalidated = true;
                client.Invalidated += (s, e) => invalidated = true;
                // Registered on the client so that the server's own request in IsDroppedAsync gets
                // an answer.
                RegisterUpperCase(client);
                await Task.WhenAll(server.StartHandshakeAsync(), client.StartHandshakeAsync());

                Assert.True(await IsDroppedAsync(client, server));
                Assert.False(invalidated);
                // A second registration of the same method throws ArgumentException.
                Assert.Throws<ArgumentException>(() => RegisterUpperCase(client));
                // The handshake is already done, so starting it again throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => client.StartHandshake());
            }
        }

        /// <summary>
        /// A handler registered through a manager works until the manager is disposed; after that,
        /// requests to the server are dropped.
        /// </summary>
        [Fact]
        public async Task ManagerRemovesItsHandlersWhenDisposed()
        {
            var (server, client) = await ConnectAsync();
            using (server)
            using (client)
            {
                RegisterUpperCase(client);
                var manager = new IpcRequestHandlerManager<Datagram>(server);
                manager.RegisterRequestHandler(Method, UpperCase);
                await Task.WhenAll(server.StartHandshakeAsync(), client.StartHandshakeAsync());

                Assert.Equal("HI", await UpperCaseAsync(client, "hi"));
                manager.Dispose();
                Assert.True(await IsDroppedAsync(client, server));
            }
        }

        /// <summary>
        /// Each of the three faults must raise Invalidated exactly once.
        /// </summary>
        [Theory]
        [InlineData("wrong sync")]
        [InlineData("response to unknown request")]
        [InlineData("other end closed")]
        public async Task FaultInvalidatesOnce(string fault)
        {
            // The client end stays a raw stream, so the test writes handshake bytes and frames by
            // hand.
            var (serverPipe, clientPipe) = await Program.ConnectPipeAsync(NewPipeName());
            int invalidations = 0;
            var invalidated = new TaskCompletionSource<bool>();
            using (clientPipe)
            using (var server = new IpcHandler<Datagram>(serverPipe, serverPipe, Datagram.Parser))
            {
                // Interlocked and TrySetResult are used because the event may be raised on another
                // thread, and the count must show any extra raise.
                server.Invalidated += (s, e) =>
                {
                    Interlocked.Increment(ref invalidations);
                    invalidated.TrySetResult(true);
                };
                // Started before anything is written, so the server is waiting for the client's
                // handshake bytes.
                Task handshake = server.StartHandshakeAsync();
                // Ten ASCII bytes; the wrong-sync case sends a different ten-byte string from the
                // other two cases.
                Write(clientPipe, Encoding.ASCII.GetBytes(
                    fault == "wrong sync" ? "Galactica!" : "Battlestar"));
                // Takes the ten bytes the server writes for its side of the handshake.
                clientPipe.Read(new byte[10], 0, 10);
                if (fault == "response to unknown request")
                {
                    // Answers request id 42, which the server never issued.
                    byte[] body = new Datagram
                    {
                        ResponseTo = "42",
                        TerminalResponse = true,
                        UpperCaseResponse = new UpperCaseResponse()
                    }.ToByteArray();
                    // The length prefix comes from BitConverter, the same byte order the outbox
                    // writes, followed by the body.
                    Write(clientPipe, BitConverter.GetBytes(body.Length));
                    Write(clientPipe, body);
                }
                else if (fault == "other end closed")
                {
                    clientPipe.Dispose();
                }

                // The handshake completes even in the fault cases; the fault shows up only through
                // Invalidated.
                await handshake;
                await WithTimeout(invalidated.Task);
            }
            // Checked after the using block, so disposing the handler must not raise Invalidated a
            // second time.
            Assert.Equal(1, invalidations);
        }

        [Fact]
        public void NoOpDispatcherNeverCallsBack()
        {
            var dispatcher = new NoOpIpcDispatcher<Datagram>();
            bool calledBack = false;

            dispatcher.Request(Method, new UpperCaseRequest(), response => calledBack = true);

            // The no-op dispatcher's handshake is already complete, and its request callback never
            // runs.
            Assert.True(dispatcher.StartHandshakeAsync().IsCompleted);
            Assert.False(calledBack);
        }

        private static string NewPipeName() => $"ipc-test-{Guid.NewGuid()}";

        private static async Task<(IpcHandler<Datagram>, IpcHandler<Datagram>)> ConnectAsync(
            bool requireHandshake = true)
        {
            var (server, client) = await Program.ConnectPipeAsync(NewPipeName());
            // Both ends get the same requireHandshake setting.
            return (new IpcHandler<Datagram>(server, server, Datagram.Parser, requireHandshake),
                new IpcHandler<Datagram>(client, client, Datagram.Parser, requireHandshake));
        }

        private static void RegisterUpperCase(IpcHandler<Datagram> handler) =>
            handler.RegisterRequestHandler(Method, UpperCase);

        private static Task<string> UpperCaseAsync(IpcHandler<Datagram> handler, string text)
        {
            // The upper-casing handler responds once, so SetResult runs once.
            var response = new TaskCompletionSource<string>();
            handler.Request(Method, new UpperCaseRequest { Text = text },
                r => response.SetResult(r.Text));
            return WithTimeout(response.Task);
        }

        // Sends a request that the receiver has no handler for, then has the receiver make a
        // request of its own: its answer comes after the first request on the same pipe, so by
        // then the receiver has handled (or dropped) it.
        private static async Task<bool> IsDroppedAsync(
            IpcHandler<Datagram> sender, IpcHandler<Datagram> receiver)
        {
            bool answered = false;
            // Records whether the sender's callback ever ran for this request.
            sender.Request(Method, new UpperCaseRequest { Text = "x" }, r => answered = true);
            // The receiver's request goes through the sender's handler, so "y" comes back as "Y".
            Assert.Equal("Y", await UpperCaseAsync(receiver, "y"));
            return !answered;
        }

        private static void Write(System.IO.Stream stream, byte[] bytes) =>
            stream.Write(bytes, 0, bytes.Length);

        private static async Task<T> WithTimeout<T>(Task<T> task)
        {
            // Fails if the delay wins, so the test stops after ten seconds instead of hanging.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))));
            return await task;
        }
    }
}
