using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Exception = System.Exception;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Serialization.Formatters;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.RPCFramework.DotNetRPC
{
    /// <summary>
    /// Serves one object to <see cref="RemoteServerBase"/> callers: each
    /// <see cref="ManagementCommand"/> runs the named method on the target, and its
    /// <see cref="ManagementResponse"/> carries the result or the failure.
    /// </summary>
    public class RPCService<T>
    {
        private readonly TargetObject<T> _target;
        private TcpListener _listener;
        private readonly System.Collections.Generic.List<TcpClient> _clients = new System.Collections.Generic.List<TcpClient>();

        public RPCService(TargetObject<T> target)
        {
            _target = target;
        }

        /// <summary>The port it listens on; the one the system chose when started with 0.</summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public ManagementResponse InvokeMethodOnTarget(ManagementCommand command)
        {
            ManagementResponse response = new ManagementResponse { requestId = command.requestId, methodName = command.methodName };
            try
            {
                object result = _target.InvokeMethod(command.methodName, command.overload, command.Parameters.ParameterList.ToArray());
                response.returnVal = CompactBinaryFormatter.ToByteBuffer(result, null);
            }
            catch (Exception e)
            {
                Exception failure = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                response.exception = new Protobuf.Exception { type = failure.GetType().FullName, message = failure.Message, exception = failure.ToString() };
            }
            return response;
        }

        /// <summary>Accepts connections on the address and port, each served on its own thread.</summary>
        public void Start(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = typeof(T).Name + "RPC" }.Start();
        }

        /// <summary>Stops listening and closes the connections it serves.</summary>
        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients) client.Close();
                _clients.Clear();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                lock (_clients) _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] request;
                    while ((request = RequestManager.ReadFrame(stream)) != null)
                    {
                        ManagementCommand command;
                        using (MemoryStream buffer = new MemoryStream(request))
                            command = Serializer.Deserialize<ManagementCommand>(buffer);
                        if (command.arguments != null)
                            command.Parameters = (TargetMethodParameter)CompactBinaryFormatter.FromByteBuffer(command.arguments, null);

                        using (MemoryStream buffer = new MemoryStream())
                        {
                            Serializer.Serialize(buffer, InvokeMethodOnTarget(command));
                            RequestManager.WriteFrame(stream, buffer.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent(typeof(T).Name + " connection closed: " + e.Message, EventLogEntryType.Warning);
            }
            finally
            {
                lock (_clients) _clients.Remove(client);
            }
        }
    }
}
