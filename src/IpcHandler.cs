using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Platforms;
using Google.Protobuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// IpcHandler is our implementation of an IPC system based on
    /// two-way asynchronous pipes.
    /// </summary>
    /// 
    /// <remarks>
    /// IpcHandler operates by exchanging messages in the form of
    /// datagrams. Whenever a connection is newly
    /// established, a handshake protocol should be used to ensure
    /// that the remote end is the expected client (in our case, it would be
    /// Unity.Editor, which is our main client).
    /// </remarks>
    public sealed partial class IpcHandler<TDatagram> : IIpcDispatcher<TDatagram>, IDisposable,
        IDatagramSender<TDatagram>
        where TDatagram : IDatagram, IMessage<TDatagram>, new()
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly PipeStream _inStream;
        private readonly PipeStream _outStream;
        private readonly MessageParser<TDatagram> _datagramParser;

        /// <summary>
        /// Keyed by request id and guarded by _mutex. An entry stays until a terminal response
        /// arrives, so one request can receive several responses.
        /// </summary>
        private readonly Dictionary<string, Func<TDatagram, bool>> _ongoingRequests =
            new Dictionary<string, Func<TDatagram, bool>>();
        /// <summary>
        /// Wraps from Int32.MaxValue back to 1, so ids are never 0 or negative.
        /// </summary>
        private int _nextRequestId = 1;

        /// <summary>
        /// Concurrent because handlers are added and removed without _mutex while the inbox path
        /// reads them.
        /// </summary>
        private readonly ConcurrentDictionary<int, Action<TDatagram>> _requestHandlers =
            new ConcurrentDictionary<int, Action<TDatagram>>();

        /// <summary>
        /// Enqueued under _mutex; the outbox worker drains it in order.
        /// </summary>
        private readonly Queue<TDatagram> _outbox = new Queue<TDatagram>();

        // Used to serialize the pipe I/O.
        private readonly object _mutex;

        private readonly bool _requireHandshake;

        /// <summary>
        /// Both handshake methods require Idle, so a handler handshakes at most once. Requests made
        /// once the state is Invalidated are dropped.
        /// </summary>
        private enum ConnectionState
        {
            Idle,
            Handshaking,
            Working,
            Invalidated,
        }

        /// <summary>
        /// Volatile because IsInvalidated and the handshake methods read it without _mutex; every
        /// write is made under _mutex.
        /// </summary>
        private volatile ConnectionState _connectionState;

        /// <summary>
        /// Token each end sends and expects back unchanged; its ASCII length also sets the
        /// handshake read size.
        /// </summary>
        private const string Sync = "Battlestar";

        /// <summary>
        /// IpcHandler constructor.
        /// </summary>
        /// <param name="inStream">In stream; must have CanRead==true.</param>
        /// <param name="outStream">Out stream; must have CanWrite == true.</param>
        /// <param name="datagramParser">Datagram parser, usually obtained
        /// via method Parser on the datagram type TDatagram.</param>
        /// <param name="requireHandshake">Whether handshake is required.</param>
        /// <exception cref="System.ArgumentException">If inStream.CanRead !=
        /// true; If outStream.CanWrite != true.</exception>
        public IpcHandler(PipeStream inStream, PipeStream outStream,
            MessageParser<TDatagram> datagramParser, bool requireHandshake = true)
        {
            if (!inStream.CanRead)
            {
                throw new ArgumentException("inStream must have CanRead == true", "inStream");
            }

            if (!outStream.CanWrite)
            {
                throw new ArgumentException("outStream must have CanWrite == true", "outStream");
            }

            _inStream = inStream;
            _outStream = outStream;
            _datagramParser = datagramParser;
            _requireHandshake = requireHandshake;
            _mutex = new object();
        }

        /// <summary>
        /// Set under _mutex before the worker starts, so concurrent sends cannot start a second
        /// writer.
        /// </summary>
        private bool _outboxWorkerActive = false;
        private bool _disposed = false;
        // Bytes read so far into the buffer that the inbox worker is filling.
        private int _inboxBytesRead = 0;

        /// <summary>
        /// True if this IpcHandler has been Invalidated, which scuttles all
        /// activity.
        /// </summary>
        public bool IsInvalidated => _connectionState == ConnectionState.Invalidated;

        /// <summary>
        /// Invalidated event that is fired after the first transition to Invalidated.
        /// </summary>
        public event EventHandler Invalidated;

        // Should be called whenever we consider a connection dead.
        // Subsequently does dead connection cleanup where we set the connection
        // to an "Invalidated" state. All remaining connected behavior will thereby
        // be prevented in our codebase.
        private void Invalidate()
        {
            // The check and the set share the lock, so only the first caller raises Invalidated.
            // The event is raised after the lock is released, so handler code never runs while
            // holding _mutex.
            bool alreadyInvalidated;
            lock (_mutex)
            {
                alreadyInvalidated = _connectionState == ConnectionState.Invalidated;
                _connectionState = ConnectionState.Invalidated;
            }

            if (!alreadyInvalidated)
            {
                Invalidated?.Invoke(this, EventArgs.Empty);
            }
        }

        // Called whenever we close a connection because of some type of error
        // that is not an exception thrown by the pipe I/O system.
        private void InvalidateForReason(string reason)
        {
            _log.Warn(reason);
            _log.Warn($"Invalidating pipes.");
            Invalidate();
        }

        // Called whenever we close a connection because of an exception thrown
        // by the pipe I/O system.
        private void InvalidateForException(Exception ex, string eventForMessageOutput)
        {
            _log.Error($"Pipe I/O exception during {eventForMessageOutput} " +
                $"for {Environment.CommandLine}:",
                $"{ex:full}");
            _log.Error($"Invalidating pipes.");
            Invalidate();
        }

        /// <summary>
        /// Starts the optional asynchronous handshake to ensure that the remote
        /// end is an expected application.
        /// After the handshake completes, starts I/O workers for datagrams except
        /// for sending requests.
        /// </summary>
        /// 
        /// <remarks>
        /// This method should only be called once. It may also be called if the
        /// handshake is not needed. An Idle connection state is required to call
        /// this method, otherwise it will throw an InvalidOperationException.
        /// Once this method has been called, the connection state is set to
        /// Handshaking, and the handshake then runs on a background task.
        /// </remarks>
        ///
        public void StartHandshake()
        {
            // The check and change are atomic: a second call, or one after StartHandshakeAsync,
            // throws instead of starting another handshake.
            lock (_mutex)
            {
                if (_connectionState != ConnectionState.Idle)
                {
                    throw new InvalidOperationException("Handshake already started");
                }

                _connectionState = ConnectionState.Handshaking;
            }
            // Runs on the thread pool because the handshake reads block until the peer answers.
            Task.Run(DoHandshake);
        }

        private void DoHandshake()
        {
            // The handler may have been invalidated between scheduling and now; the handshake is
            // then skipped.
            if (_connectionState != ConnectionState.Handshaking)
            {
                return;
            }
            if (_requireHandshake)
            {
                try
                {
                    // We're using synchronous I/O because it's easier to
                    // implement here (and also because if the Unity Editor
                    // will do nothing else until the handshake is done).
                    byte[] sendBytes = Encoding.ASCII.GetBytes(Sync);
                    int bytesCount = sendBytes.Length;

                    // The token is written before the read; the peer sends the same token, so each
                    // side reads what the other wrote.
                    _outStream.Write(sendBytes, 0, bytesCount);

                    byte[] receivedBytes = new byte[bytesCount];
                    // A single Read may return fewer bytes than requested; any short read fails
                    // the handshake.
                    var receivedCount = _inStream.Read(receivedBytes, 0, bytesCount);
                    if (receivedCount != bytesCount ||
                        Encoding.ASCII.GetString(receivedBytes) != Sync)
                    {
                        // Only the receivedCount bytes actually received are logged, so a short
                        // reply shows no trailing zeros.
                        InvalidateForReason("Pipe handshake failed for " +
                            Environment.CommandLine + ": got from the remote end \"" +
                            Encoding.ASCII.GetString(receivedBytes, 0, receivedCount) + "\"");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions stop here because nothing awaits this background task.
                    InvalidateForException(ex, "handshake");
                    return;
                }
                _log.Info($"Handshake completed");
            }
            MarkHandshakeCompleted();
        }

        /// <summary>
        /// The same state rules as StartHandshake apply. With no handshake required, completion and
        /// the first inbox read start before returning. Unlike DoHandshake, failures are rethrown
        /// to the awaiting caller after invalidation.
        /// </summary>
        public Task StartHandshakeAsync(CancellationToken cancellationToken = default)
        {
            lock (_mutex)
            {
                if (_connectionState != ConnectionState.Idle)
                {
                    throw new InvalidOperationException("Handshake already started");
                }

                _connectionState = ConnectionState.Handshaking;
            }
            if (!_requireHandshake)
            {
                MarkHandshakeCompleted();
                return Task.CompletedTask;
            }

            return DoHandshakeAsync();
            async Task DoHandshakeAsync()
            {
                if (_connectionState != ConnectionState.Handshaking)
                {
                    return;
                }
                try
                {
                    byte[] sendBytes = Encoding.ASCII.GetBytes(Sync);
                    byte[] receiveBytes = new byte[sendBytes.Length];
                    // Write and read are both started before either is awaited, so neither end has
                    // to wait for the other to read before it sends.
                    Task writeDone = _outStream.CancellableWriteAsync(sendBytes, 0, sendBytes.Length,
                        cancellationToken);
                    Task<int> readDone = _inStream.CancellableReadAsync(receiveBytes, 0,
                        receiveBytes.Length, cancellationToken);

                    await Tasks.WhenAllCompletedOrAnyFaulted(writeDone, readDone);
                    // Awaiting the read task again brings a read failure into the catch below.
                    int receivedCount = await readDone;

                    if (receivedCount != sendBytes.Length ||
                        Encoding.ASCII.GetString(receiveBytes) != Sync)
                    {
                        InvalidateForReason("Pipe handshake failed for " +
                            Environment.CommandLine + ": got from the remote end \"" +
                            Encoding.ASCII.GetString(receiveBytes, 0, receivedCount) + "\"");
                        return;
                    }

                    MarkHandshakeCompleted();
                }
                catch (Exception ex)
                {
                    InvalidateForException(ex, "handshake");
                    throw;
                }
            }
        }

        /// <summary>
        /// Working must be set first, because the outbox worker starts only in that state; sends
        /// queued during the handshake go out now. The inbox read starts after the lock is
        /// released.
        /// </summary>
        private void MarkHandshakeCompleted()
        {
            _log.Info($"Handshake completed");
            lock (_mutex)
            {
                _connectionState = ConnectionState.Working;
                StartOutboxWorkerIfNeededLocked();
            }
            DoInboxWorkerWork();
        }

        /// <summary>
        /// Posts an asynchronous request. This system accepts only one request
        /// wider type so that it can eventually decode the response.
        /// </summary>
        /// <typeparam name="TRequest">Type of requests.</typeparam>
        /// <typeparam name="TResponse">Type of responses.</typeparam>
        /// <param name="ipcMethod">The IPC method to be running, like
        /// opening a file, writing to a file, etc.</param>
        /// <param name="request">Request being sent.</param>
        /// <param name="callback">Code to run with the response.</param>
        public void Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod, TRequest request,
            Action<TResponse> callback)
        {
            // A request made after invalidation is dropped silently, and its callback never runs.
            lock (_mutex)
            {
                if (IsInvalidated)
                {
                    return;
                }

                var requestId = GetNewRequestIdLocked();
                var datagram = new TDatagram
                {
                    RequestId = requestId
                };
                ipcMethod.RequestAccessor.Set(datagram, request);
                // Returns false when the datagram does not carry this method's response type;
                // HandleReceivedResponse then invalidates the connection.
                _ongoingRequests[requestId] = (TDatagram responseDatagram) =>
                {
                    TResponse response = ipcMethod.ResponseAccessor.Get(responseDatagram);
                    if (response == null)
                    {
                        return false;
                    }

                    callback(response);
                    return true;
                };
                _log.Info($"Scheduling to send request (id={requestId}) of case",
                    $"{datagram.RequestBodyType}");
                // The request is registered before it is queued, so a response can never arrive
                // for an unknown id.
                SendLocked(datagram);
            }
        }

        private string GetNewRequestIdLocked()
        {
            // Guards the loop below, which could never find a free id if every id were in use.
            if (_ongoingRequests.Count >= Int32.MaxValue - 1)
            {
                throw new InvalidOperationException("Too many requests");
            }

            string requestId;
            // After wraparound, ids still awaiting a terminal response are skipped. After
            // "2147483647" the next candidate is "1".
            do
            {
                requestId = _nextRequestId.ToString();
                if (_nextRequestId == Int32.MaxValue)
                {
                    _nextRequestId = 1;
                }
                else
                {
                    _nextRequestId++;
                }
            } while (_ongoingRequests.ContainsKey(requestId));

            return requestId;
        }

        private void HandleReceivedResponse(TDatagram responseDatagram)
        {
            string requestId = responseDatagram.ResponseTo;
            Func<TDatagram, bool> responder;
            lock (_mutex)
            {
                // Only a terminal response removes the entry; non-terminal responses leave it in
                // place for later responses to the same id.
                if (_ongoingRequests.TryGetValue(requestId, out responder) &&
                    responseDatagram.TerminalResponse)
                {
                    _ongoingRequests.Remove(requestId);
                }
            }

            if (responder == null)
            {
                InvalidateForReason($"received a response datagram to a nonexistent " +
                    $"request (id={requestId})");
                return;
            }

            // The callback runs outside _mutex, so it may issue new requests. A false result means
            // the response type did not match.
            if (!responder(responseDatagram))
            {
                InvalidateForReason($"invalid response type to request id={requestId}");
            }
        }

        /// <summary>
        /// Registers a request handler.
        /// </summary>
        /// <typeparam name="TRequest">Request type.</typeparam>
        /// <typeparam name="TResponse">Response type.</typeparam>
        /// <param name="requestHandler">The request handler to register as the handler
        /// for the request type TRequest.</param>
        public void RegisterRequestHandler<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            RequestHandler<TRequest, TResponse, TDatagram> requestHandler)
        {
            // Only one handler is allowed per request case; a second registration throws instead
            // of replacing the first.
            int requestCase = ipcMethod.RequestAccessor.Type;
            if (!_requestHandlers.TryAdd(requestCase,
                (TDatagram requestDatagram) =>
                {
                    requestHandler(ipcMethod.RequestAccessor.Get(requestDatagram), new Responder<TResponse, TDatagram>(this,
                            ipcMethod.ResponseAccessor,
                            typeof(TRequest), requestDatagram.RequestId));
                }))
            {
                throw new ArgumentException(
                    $"A RequestHandler for type {requestCase} is already registered");
            }
        }

        void IIpcDispatcher<TDatagram>.RemoveRequestHandler(int requestCase)
        {
            if (!_requestHandlers.TryRemove(requestCase, out _))
            {
                _log.Warn(
                    $"Request handler for type {requestCase} was already removed");
            }
        }

        /// <summary>
        /// Flushes the out stream and waits until the remote end has read it.
        /// </summary>
        public void Flush()
        {
            _outStream.Flush();
            _outStream.WaitForPipeDrain();
        }

        private void HandleReceivedRequest(TDatagram requestDatagram)
        {
            // A request with no registered handler is logged and dropped, and no reply is sent
            // from here.
            if (_requestHandlers.TryGetValue(requestDatagram.RequestBodyType,
                out Action<TDatagram> requestHandler))
            {
                requestHandler(requestDatagram);
            }
            else
            {
                _log.Info("No request handler for incoming request of case",
                    $"{requestDatagram.RequestBodyType}; dropping this request.");
            }
        }

        void IDatagramSender<TDatagram>.Send(TDatagram datagram)
        {
            lock (_mutex)
            {
                SendLocked(datagram);
            }
        }

        private void SendLocked(TDatagram datagram)
        {
            _outbox.Enqueue(datagram);
            StartOutboxWorkerIfNeededLocked();
        }

        private void StartOutboxWorkerIfNeededLocked()
        {
            // Starts only when datagrams are queued, the state is Working, and no worker is
            // active. Sends made during Idle or Handshaking stay queued until
            // MarkHandshakeCompleted.
            if (_outbox.Count > 0 && _connectionState == ConnectionState.Working &&
                !_outboxWorkerActive)
            {
                _outboxWorkerActive = true;
                DoOutboxWorkerWork();
            }
        }

        // Finishes the asynchronous send issued earlier and then sends the next
        // datagram in the outbox.
        private void SentMessage(IAsyncResult ar)
        {
            // Completion callback for an outbox write; the next outbox step starts only after this
            // write has finished.
            try
            {
                _outStream.EndWrite(ar);
            }
            catch (Exception ex)
            {
                InvalidateForException(ex, "endSend");
                return;
            }

            DoOutboxWorkerWork();
        }

        // Issues a receive of a message frame length (that is, the length
        // of the serialized datagram). It: 1) reads a frame length as a
        // 32-bit signed integer; 2) based on that, reads that many bytes to form
        // the datagram.
        //
        // The second step is followed by the parsing of the datagram and handing
        // it to request or response handlers.
        private void DoInboxWorkerWork()
        {
            // Checked before every frame, so a gone peer leads to invalidation instead of a read.
            if (!_inStream.IsConnected)
            {
                Invalidate();
                return;
            }

            var frameLengthBuffer = new byte[4];
            try
            {
                // The buffer is passed as state so the callback can resume a partial read into it.
                _inStream.BeginRead(frameLengthBuffer, 0, 4,
                                    ReceivedFrameLength, frameLengthBuffer);
            }
            catch (Exception ex)
            {
                InvalidateForException(ex, "beginReceive message frame length");
            }
        }

        private void ReceivedFrameLength(IAsyncResult asyncResult)
        {
            var frameLengthBuffer = (byte[]) asyncResult.AsyncState;
            try
            {
                // Zero bytes read means the peer closed the pipe.
                int numBytesRead = _inStream.EndRead(asyncResult);
                if (!_inStream.IsConnected || 0 == numBytesRead)
                {
                    Invalidate();
                    return;
                }

                // A partial prefix re-issues the read with this same callback; the length is
                // parsed only once all four bytes are in.
                if (!IsFilledElseReadRest(frameLengthBuffer, numBytesRead, ReceivedFrameLength))
                {
                    return;
                }
                int frameLength = BitConverter.ToInt32(frameLengthBuffer, 0);
                // A negative length would fail the allocation below, so it is reported as an I/O
                // error instead.
                if (frameLength < 0)
                {
                    throw new System.IO.IOException($"Invalid frame length: {frameLength}");
                }
                // The variable now holds the payload buffer, sized exactly to the frame. Its read
                // is begun in a separate try so a failure there is reported as a separate event.
                frameLengthBuffer = new byte[frameLength];
            }
            catch (Exception ex)
            {
                InvalidateForException(ex, "endReceive frame length");
                return;
            }

            try
            {
                _inStream.BeginRead(frameLengthBuffer, 0, frameLengthBuffer.Length,
                    ReceivedDatagram, frameLengthBuffer);
            }
            catch (Exception ex)
            {
                InvalidateForException(ex, "beginReceive datagram");
            }
        }

        // A pipe read may return only part of the bytes asked for. Returns true when the buffer
        // is full; else begins a read for the rest into it, with the same callback, and returns
        // false.
        private bool IsFilledElseReadRest(byte[] buffer, int numBytesRead, AsyncCallback callback)
        {
            // One counter serves both the prefix and the payload because only one inbox read is
            // outstanding at a time. It resets to 0 once a buffer fills. A 10-byte payload that
            // arrives as 6 bytes and then 4 asks for 4 more at offset 6, then resets.
            _inboxBytesRead += numBytesRead;
            if (_inboxBytesRead < buffer.Length)
            {
                _inStream.BeginRead(buffer, _inboxBytesRead, buffer.Length - _inboxBytesRead,
                    callback, buffer);
                return false;
            }
            _inboxBytesRead = 0;
            return true;
        }

        private void ReceivedDatagram(IAsyncResult asyncResult)
        {
            TDatagram datagram;

            try
            {
                var delimitedBuffer = (byte[]) asyncResult.AsyncState;
                int numBytesRead = _inStream.EndRead(asyncResult);
                if (!_inStream.IsConnected || 0 == numBytesRead)
                {
                    Invalidate();
                    return;
                }

                if (!IsFilledElseReadRest(delimitedBuffer, numBytesRead, ReceivedDatagram))
                {
                    return;
                }

                // Parsing happens only on a completely filled buffer.
                datagram = _datagramParser.ParseFrom(delimitedBuffer);
            }
            catch (Exception ex)
            {
                InvalidateForException(ex, "endReceive datagram payload");
                return;
            }

            // A datagram carrying a request id is handled as a request even if ResponseTo is also
            // set.
            if (!string.IsNullOrEmpty(datagram.RequestId))
            {
                HandleReceivedRequest(datagram);
            }
            else if (!string.IsNullOrEmpty(datagram.ResponseTo))
            {
                HandleReceivedResponse(datagram);
            }
            else
            {
                // This should not happen.
                InvalidateForReason("received datagram missing both request " +
                    "and response identifiers");
            }

            // Get to receiving new stuff if the connection is still alive.
            if (!IsInvalidated)
            {
                // The next read begins only after this datagram's handler returns, so incoming
                // datagrams are handled one at a time, in arrival order.
                DoInboxWorkerWork();
            }
        }

        // If dispose of multiple times, only the first call will work, subsequent
        // calls will return immediately.
        public void Dispose()
        {
            // Invalidate runs before the streams close, so Invalidated fires while they are still
            // open. Pending reads that then fail call Invalidate again, which does not raise the
            // event a second time.
            if (!_disposed)
            {
                Invalidate();
                _inStream.Dispose();
                _outStream.Dispose();
                _disposed = true;
            }
        }
    }
}
