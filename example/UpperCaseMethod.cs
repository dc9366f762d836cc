/*
 * Describes one IPC method to the handler by saying where its request and its response sit in
 * Datagram. Each location is a oneof case number plus a pair of delegates that read and write the
 * matching field.
 */
using System;

namespace Google.Play.Games.Ipc.Example
{
    /// <summary>
    /// Asks the other end to upper-case a text.
    /// </summary>
    public sealed class UpperCaseMethod : IIpcMethod<UpperCaseRequest, UpperCaseResponse, Datagram>
    {
        /// <summary>
        /// Holds no per-call state, so one shared instance serves every registration and request.
        /// </summary>
        public static readonly UpperCaseMethod Instance = new UpperCaseMethod();

        /// <summary>
        /// Type is the request oneof case, the same value that Datagram.RequestBodyType reports for
        /// a datagram carrying this request.
        /// </summary>
        public IDatagramAccessor<UpperCaseRequest, Datagram> RequestAccessor { get; } =
            new Accessor<UpperCaseRequest>((int)Datagram.RequestOneofCase.UpperCaseRequest,
                d => d.UpperCaseRequest, (d, value) => d.UpperCaseRequest = value);

        public IDatagramAccessor<UpperCaseResponse, Datagram> ResponseAccessor { get; } =
            new Accessor<UpperCaseResponse>((int)Datagram.ResponseOneofCase.UpperCaseResponse,
                d => d.UpperCaseResponse, (d, value) => d.UpperCaseResponse = value);

        /// <summary>
        /// Adapts a case number and a getter and setter pair to the accessor interface.
        /// </summary>
        private sealed class Accessor<T> : IDatagramAccessor<T, Datagram>
        {
            private readonly Func<Datagram, T> _get;
            private readonly Action<Datagram, T> _set;

            public Accessor(int type, Func<Datagram, T> get, Action<Datagram, T> set)
            {
                Type = type;
                _get = get;
                _set = set;
            }

            public int Type { get; }

            public T Get(Datagram datagram) => _get(datagram);

            public void Set(Datagram datagram, T value) => _set(datagram, value);
        }
    }
}
