/*
 * Turns an interface into calls over one TCP management connection. Connect opens the socket
 * within the timeout, wraps it in an RpcChannel and returns a DispatchProxy for T, so every call
 * made through T arrives in Invoke. Invoke handles Dispose and ChannelDisconnected locally. Any
 * other call is sent as one request frame, and Invoke then waits for one response frame under a
 * lock, so concurrent calls on one proxy never interleave frames. Transport failures and a closed
 * connection go to the registered IChannelDisconnected handler first.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.RPC
{
    /// <summary>
    /// The caller's side of a management connection: each call of the interface it stands for is
    /// sent to the node and waited for; Dispose closes the connection. A call that fails on the
    /// node is thrown here again: as the same exception when it is one of the runtime's
    /// (ManagementException, SecurityException, ...), otherwise as a ManagementException.
    /// </summary>
    public class RemoteServerProxy : DispatchProxy
    {
        private readonly object _sync = new object();
        private RpcChannel _channel;
        private string _objectName;
        private string _server;
        private IChannelDisconnected _disconnected;

        /// <summary>Connects to the node's management port and returns the interface that calls the named object there.</summary>
        public static T Connect<T>(string server, int port, string objectName, TimeSpan timeout) where T : class
        {
            TcpClient client = new TcpClient();
            try
            {
                // Wait returns false on timeout; the ManagementException thrown then is caught by
                // the bare catch below, which disposes the client and rethrows it.
                if (!client.ConnectAsync(server, port).Wait(timeout))
                    throw new ManagementException("No connection could be made to " + server + ":" + port + " within " + timeout + ".");
            }
            catch (AggregateException e)
            {
                // A socket failure arrives wrapped in an AggregateException; GetBaseException
                // unwraps it to the innermost cause for the message.
                client.Dispose();
                throw new ManagementException("No connection could be made to " + server + ":" + port + ". " + e.GetBaseException().Message, e.GetBaseException());
            }
            catch
            {
                client.Dispose();
                throw;
            }
            client.NoDelay = true;
            // Socket timeouts are ints in milliseconds, so the value is capped at int.MaxValue; 30
            // s gives 30000. They apply to each later read and write, so a slow reply fails as an
            // IOException and becomes a ManagementException.
            client.ReceiveTimeout = client.SendTimeout = (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);

            // Create builds an object that derives from RemoteServerProxy and implements T; the
            // cast through object reaches its fields.
            T proxy = Create<T, RemoteServerProxy>();
            RemoteServerProxy remote = (RemoteServerProxy)(object)proxy;
            remote._channel = new RpcChannel(client);
            remote._objectName = objectName;
            remote._server = server;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Dispose is never sent to the node; it only closes the local channel.
            if (method.Name == nameof(IDisposable.Dispose) && method.GetParameters().Length == 0)
            {
                _channel.Dispose();
                return null;
            }

            // Registering a disconnect handler is also local: it is stored for the failure paths
            // below.
            if (method.Name == "ChannelDisconnected" && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(IChannelDisconnected))
            {
                _disconnected = (IChannelDisconnected)args[0];
                return null;
            }

            CompactReader response;
            lock (_sync)
            {
                try
                {
                    _channel.WriteFrame(writer =>
                    {
                        writer.Write(_objectName);
                        writer.Write(method.Name);
                        ParameterInfo[] parameters = method.GetParameters();
                        // Sending the parameter types' full names lets the listener choose between
                        // overloads that have the same name and parameter count.
                        writer.Write(parameters.Length);
                        foreach (ParameterInfo parameter in parameters)
                            writer.Write(parameter.ParameterType.FullName);
                        // A null args array is treated as no arguments.
                        foreach (object arg in args ?? new object[0])
                            writer.WriteObject(arg);
                    });
                    response = _channel.ReadFrame();
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    _disconnected?.ChannelDisconnected(_server, e.Message);
                    throw new ManagementException("The management call " + method.Name + " failed: " + e.Message, e);
                }
                if (response == null)
                {
                    _disconnected?.ChannelDisconnected(_server, "closed by the server");
                    throw new ManagementException("The management connection was closed by the server.");
                }

                // The response starts with a success flag; on failure it carries the exception's
                // type name and then its message, read here in that order.
                if (response.ReadBoolean())
                    return response.ReadObject();
                throw RemoteException(response.ReadString(), response.ReadString());
            }
        }

        /// <summary>The runtime's exception of that name when there is one to make from a message; a ManagementException otherwise.</summary>
        private static Exception RemoteException(string typeName, string message)
        {
            // Only the assembly that defines ManagementException is searched. A name from outside
            // it, such as System.MissingMethodException, a non-exception type, or a type without a
            // (string) constructor, comes back as a ManagementException with the same message.
            Type type = typeof(ManagementException).Assembly.GetType(typeName, false);
            if (type != null && typeof(Exception).IsAssignableFrom(type) && type.GetConstructor(new[] { typeof(string) }) != null)
                return (Exception)Activator.CreateInstance(type, message);
            return new ManagementException(message);
        }
    }
}
