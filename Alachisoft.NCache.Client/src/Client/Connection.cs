/*
 * Keeps one TCP connection to a server's client port, with a background thread reading everything
 * the server sends. Send gives each command a request id, parks a pending reply under that id,
 * writes the framed command under a lock, and blocks until one of three things happens: the
 * receive thread completes the reply, the request timeout passes, or the connection drops. Frames
 * with request id 0 go to EventReceived rather than to any caller. When the reader stops, it marks
 * the connection closed and fails every reply still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// A connection to the service's client port: sends commands, matches each reply to its
    /// request by id, and hands the events the service pushes (request id 0) to <see cref="EventReceived"/>.
    /// </summary>
    internal sealed class Connection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        /// <summary>
        /// Serializes writes so that frames from concurrent callers don't interleave on the stream.
        /// </summary>
        private readonly object _sendMutex = new object();
        /// <summary>
        /// Replies awaited by callers, keyed by request id; Send adds and removes its own entry,
        /// while Receive only completes entries.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<Response>> _pending = new ConcurrentDictionary<long, TaskCompletionSource<Response>>();
        private readonly TimeSpan _requestTimeout;
        private long _lastRequestId;
        /// <summary>
        /// Set by the receive thread and by Dispose, and read by Send callers on other threads,
        /// hence volatile.
        /// </summary>
        private volatile bool _closed;

        public event Action<Response> EventReceived;

        /// <summary>The connection was closed, or the server closed it.</summary>
        public bool IsClosed
        {
            get { return _closed; }
        }

        private Connection(TcpClient client, TimeSpan requestTimeout)
        {
            _client = client;
            _stream = client.GetStream();
            _requestTimeout = requestTimeout;
            new Thread(Receive) { IsBackground = true, Name = "NCache client receive" }.Start();
        }

        public static Connection Connect(string server, int port, TimeSpan connectionTimeout, TimeSpan requestTimeout)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                // Any failure, a timeout included, disposes the socket and surfaces as
                // OperationFailedException; CacheManager catches that type to move on to the next
                // server in its list.
                if (!client.ConnectAsync(server, port).Wait(connectionTimeout))
                    throw new System.TimeoutException();
            }
            catch (System.Exception e)
            {
                client.Dispose();
                throw new OperationFailedException("No server is available to process the request for " + server + ":" + port + ".", e);
            }
            return new Connection(client, requestTimeout);
        }

        /// <summary>Sends the command and waits for its reply; an exception reply is thrown.</summary>
        public Response Send(Command command)
        {
            if (_closed)
                throw new OperationFailedException("Connection with server lost.");

            if (command.requestID == 0)
                command.requestID = NewRequestId();
            // Registered before the frame is written, so a reply that arrives at once still finds
            // its waiter; asynchronous continuations keep waiters' work off the receive thread.
            TaskCompletionSource<Response> reply = new TaskCompletionSource<Response>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[command.requestID] = reply;
            try
            {
                byte[] frame = ResponseHelper.Frame(command);
                lock (_sendMutex)
                    _stream.Write(frame, 0, frame.Length);
                if (!reply.Task.Wait(_requestTimeout))
                    throw new OperationFailedException("Operation timeout.");
            }
            catch (IOException e)
            {
                throw new OperationFailedException("Connection with server lost.", e);
            }
            catch (AggregateException e)
            {
                // A reply faulted by the receive loop on disconnect comes out of Wait wrapped in
                // AggregateException; its inner OperationFailedException is what gets rethrown.
                throw e.InnerException;
            }
            finally
            {
                // Removed on success, timeout and failure alike, so a late reply to a timed-out
                // request finds no entry and is dropped.
                _pending.TryRemove(command.requestID, out reply);
            }

            Response response = reply.Task.Result;
            if (response.responseType == Response.Type.EXCEPTION)
                throw new OperationFailedException(response.exception.errorCode, response.exception.message);
            return response;
        }

        /// <summary>An id for a request whose command must carry it inside as well (a bridge's commands).</summary>
        public long NewRequestId()
        {
            // Ids start at 1 and count up, so a request id is not the 0 that marks a pushed event.
            return Interlocked.Increment(ref _lastRequestId);
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    Response response = ResponseHelper.ReadFrame<Response>(_stream);
                    if (response == null) break;
                    if (response.requestId == 0)
                    {
                        // Handlers run on the receive thread: a slow handler delays every reply,
                        // and one that throws ends the loop and closes the connection.
                        EventReceived?.Invoke(response);
                        continue;
                    }
                    TaskCompletionSource<Response> reply;
                    if (_pending.TryGetValue(response.requestId, out reply))
                        reply.TrySetResult(response);
                }
            }
            catch (System.Exception) { }
            finally
            {
                _closed = true;
                foreach (TaskCompletionSource<Response> reply in _pending.Values)
                    reply.TrySetException(new OperationFailedException("Connection with server lost."));
            }
        }

        public void Dispose()
        {
            _closed = true;
            _client.Dispose();
        }
    }
}
