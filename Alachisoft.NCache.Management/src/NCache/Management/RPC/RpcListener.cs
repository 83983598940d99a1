/*
 * Serves management calls on the node. Register fills the table of names to targets, and Start
 * binds the listener and runs a background accept loop. Each accepted connection gets its own
 * RpcChannel and background thread, which reads request frames until the peer closes. Dispatch
 * resolves each request against the registered contract, and the outcome goes back as one response
 * frame, so a connection handles its calls strictly one after another. Stop closes the listener,
 * which ends the accept loop, and disposes the open channels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.RPC
{
    /// <summary>
    /// The node's side of the management connections: accepts them on one address and port, and
    /// runs each call on the object registered under the called name, through the interface it
    /// was registered with (only that interface's methods can be called).
    /// </summary>
    public sealed class RpcListener
    {
        private readonly IPAddress _address;
        private readonly int _port;
        /// <summary>
        /// Maps an object name to the contract type whose methods may be called, paired with the
        /// object that runs them.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<Type, object>> _targets = new Dictionary<string, KeyValuePair<Type, object>>();
        /// <summary>
        /// Open channels are tracked so that Stop can close them; each serving thread removes its
        /// own channel when it ends.
        /// </summary>
        private readonly List<RpcChannel> _channels = new List<RpcChannel>();
        private TcpListener _listener;

        public RpcListener(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        /// <summary>The port it listens on; the one the system chose when it was created with 0.</summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Register(string objectName, Type contract, object target)
        {
            // Registering a name again replaces the earlier entry.
            _targets[objectName] = new KeyValuePair<Type, object>(contract, target);
        }

        public void Start()
        {
            // A port of 0 lets the system choose one, which Port then reports.
            _listener = new TcpListener(_address, _port);
            _listener.Start();
            // A background thread does not keep the process alive after the other threads end.
            new Thread(Accept) { IsBackground = true, Name = "ManagementListener" }.Start();
        }

        public void Stop()
        {
            // Before Start, _listener is null and only the channel list is cleared.
            _listener?.Stop();
            lock (_channels)
            {
                foreach (RpcChannel channel in _channels) channel.Dispose();
                _channels.Clear();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                // AcceptTcpClient throws once Stop has closed the listener; returning then ends
                // the accept thread.
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                RpcChannel channel = new RpcChannel(client);
                // The lock is needed because the serving threads and Stop change the same list.
                lock (_channels) _channels.Add(channel);
                new Thread(() => Serve(channel)) { IsBackground = true, Name = "ManagementConnection" }.Start();
            }
        }

        private void Serve(RpcChannel channel)
        {
            try
            {
                CompactReader request;
                // A null frame means the client closed cleanly and ends the loop; a malformed or
                // cut-off frame throws and is logged below.
                while ((request = channel.ReadFrame()) != null)
                {
                    object result = null;
                    Exception failure = null;
                    // Reflection wraps the target's exception in a TargetInvocationException;
                    // unwrapping it sends the method's own exception type and message back.
                    try { result = Dispatch(request); }
                    catch (TargetInvocationException e) { failure = e.InnerException ?? e; }
                    catch (Exception e) { failure = e; }

                    channel.WriteFrame(writer =>
                    {
                        writer.Write(failure == null);
                        if (failure == null)
                        {
                            // A void method gives a null result, which is written like any other
                            // return value.
                            writer.WriteObject(result);
                            return;
                        }
                        // The full type name is what the proxy's RemoteException uses to rebuild
                        // the exception.
                        writer.Write(failure.GetType().FullName);
                        writer.Write(failure.Message);
                    });
                }
            }
            catch (Exception e)
            {
                // Any read or write failure ends this connection only; the listener and other
                // connections go on.
                AppUtil.LogEvent("NCacheSvc", "Management connection closed: " + e.Message, EventLogEntryType.Warning, EventCategories.Information, EventID.NCacheGeneral);
            }
            finally
            {
                // Runs on every exit, including after Stop has already disposed this channel.
                lock (_channels) _channels.Remove(channel);
                channel.Dispose();
            }
        }

        private object Dispatch(CompactReader request)
        {
            string objectName = request.ReadString();
            string methodName = request.ReadString();
            string[] parameterTypes = new string[request.ReadInt32()];
            for (int i = 0; i < parameterTypes.Length; i++)
                parameterTypes[i] = request.ReadString();
            object[] args = new object[parameterTypes.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = request.ReadObject();

            KeyValuePair<Type, object> target;
            // A null name is mapped to an empty string, because a Dictionary lookup throws on a
            // null key.
            if (!_targets.TryGetValue(objectName ?? string.Empty, out target))
                throw new ArgumentException("No object '" + objectName + "' is served on this node.");

            foreach (MethodInfo method in target.Key.GetMethods())
            {
                if (method.Name != methodName) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != parameterTypes.Length) continue;
                bool match = true;
                for (int i = 0; i < parameters.Length && match; i++)
                    match = parameters[i].ParameterType.FullName == parameterTypes[i];
                if (match)
                    return method.Invoke(target.Value, args);
            }
            // This failure goes back as a response. It is not in the runtime's exception assembly,
            // so the proxy turns it into a ManagementException.
            throw new MissingMethodException(target.Key.Name, methodName);
        }
    }
}
