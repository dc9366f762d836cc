using System;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    public sealed partial class IpcHandler<TDatagram>
    {
        // Sends the next datagram in the outbox, as a frame length in the byte order that
        // ReceivedFrameLength reads followed by the datagram; SentMessage calls back here.
        private void DoOutboxWorkerWork()
        {
            TDatagram datagram;
            lock (_mutex)
            {
                if (_outbox.Count == 0 || IsInvalidated)
                {
                    _outboxWorkerActive = false;
                    return;
                }
                datagram = _outbox.Dequeue();
            }

            try
            {
                byte[] body = datagram.ToByteArray();
                byte[] frame = new byte[4 + body.Length];
                BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
                body.CopyTo(frame, 4);
                _outStream.BeginWrite(frame, 0, frame.Length, SentMessage, null);
            }
            catch (Exception ex)
            {
                InvalidateForException(ex, "beginSend");
            }
        }
    }
}
