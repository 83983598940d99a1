/*
 * Client-side proxy that forwards loader-service operations to a remote loader server over the
 * request channel set up by the base class. Each public operation builds a ManagementCommand
 * addressed to the "LoaderServer" object with the default overload, appends its arguments in
 * order, and passes it to ExecuteCommandOnLoaderServer. That method waits for the reply and turns
 * a server-reported exception into a matching local exception. When no request manager is present,
 * nothing is sent and the reply value is null.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.CacheLoader.Interfaces;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.RPCFramework;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Runtime.Exceptions;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    public class RemoteLoaderServer : RemoteServerBase, ILoaderServer
    {
        public RemoteLoaderServer(string server, int port) : base(server, port) { }

        protected override IChannelFormatter GetChannelFormatter()
        {
            return new LoaderChannelFormatter();
        }

        /// <summary>
        /// Sends the command synchronously and returns the reply's ReturnValue; a reply that is
        /// missing or not a ManagementResponse yields null.
        /// </summary>
        protected object ExecuteCommandOnLoaderServer(ManagementCommand command)
        {
            ManagementResponse response = null;
            if (_requestManager != null)
            {
                try
                {
                    response = _requestManager.SendRequest(command, null) as ManagementResponse;
                }
                catch (System.Exception ex)
                {
                    // Transport failures are rethrown as a plain Exception with the same message,
                    // keeping the original as the inner exception.
                    throw new System.Exception(ex.Message, ex);
                }

                // The server reports failures by exception type name, so each known name is mapped
                // back to the local type carrying the server's message.
                if (response != null && response.exception != null)
                {
                    if (response.exception.type == typeof(SecurityException).FullName)
                    {
                        throw new SecurityException(response.exception.message);
                    }
                    else if (response.exception.type == typeof(ConfigurationException).FullName)
                    {
                        throw new ConfigurationException(response.exception.message);
                    }
                    else if (response.exception.type == typeof(MaintenanceException).FullName)
                    {
                        throw new MaintenanceException(response.exception.message);
                    }
                    else
                    {
                        // Any other type name becomes OperationFailedException, which also keeps
                        // the server's error code.
                        throw new OperationFailedException(response.exception.errorCode, response.exception.message);
                    }
                }
            }

            return response != null ? response.ReturnValue : null;
        }

        private ManagementCommand GetManagementCommand(String method)
        {
            // The single-argument form always uses Overload.Default.
            return GetManagementCommand(method, (int)Overload.Default);
        }

        private ManagementCommand GetManagementCommand(String method, int overload)
        {
            // Arguments are not set here; callers append them afterwards by position.
            return new ManagementCommand
            {
                methodName = method,
                overload = overload,
                objectName = "LoaderServer",
                source = ManagementCommand.SourceType.ADMIN
            };
        }

        /// <summary>A loader service that can't be reached is a broken channel to its callers.</summary>
        public override void Initialize(System.Net.IPAddress bindIP, IChannelFormatter formatter, TimeSpan? connectTimeout)
        {
            try
            {
                base.Initialize(bindIP, formatter, connectTimeout);
            }
            catch (System.Exception e) when (e is System.Net.Sockets.SocketException || e is System.TimeoutException)
            {
                // Only socket and timeout failures are converted, and only their message is kept;
                // any other exception passes through unchanged.
                throw new Common.Communication.Exceptions.ChannelException(e.Message);
            }
        }

        public void Initialize(ILogger logger, string loggerLevel)
        {
            // The logger and level arguments are not used; the base is initialized with null bind
            // address, formatter and timeout.
            base.Initialize(null, null, null);
        }

        public object StartLoader(string cacheId, LoaderConfig config)
        {
            var command = GetManagementCommand("StartLoader");
            // Arguments go in positional order: cache id first, then the loader configuration.
            command.Parameters.AddParameter(cacheId);
            command.Parameters.AddParameter(config);
            return ExecuteCommandOnLoaderServer(command);
        }

        public object StopLoader(String cacheId)
        {
            var command = GetManagementCommand("StopLoader");
            command.Parameters.AddParameter(cacheId);
            return ExecuteCommandOnLoaderServer(command);
        }

        public LoaderStatusInfo TaskCompletedStatus(String cacheId)
        {
            var command = GetManagementCommand("TaskCompletedStatus");
            command.Parameters.AddParameter(cacheId);
            // A null reply passes the cast as null; a reply of another type throws
            // InvalidCastException.
            return (LoaderStatusInfo)ExecuteCommandOnLoaderServer(command);
        }

        public bool IsRunning()
        {
            var command = GetManagementCommand("IsRunning");
            // Unboxing to bool throws if the reply carries no value, for example when no request
            // was sent.
            return (bool)ExecuteCommandOnLoaderServer(command);
        }

        public IDictionary<string, RefreshPreference> GetRefreshedDatasets(String cacheId, LoaderConfig config)
        {
            var command = GetManagementCommand("GetRefreshedDatasets");
            command.Parameters.AddParameter(cacheId);
            command.Parameters.AddParameter(config);
            // The reply is cast directly, so a null reply yields a null dictionary.
            return (IDictionary<string, RefreshPreference>)ExecuteCommandOnLoaderServer(command);
        }

        public bool IsServiceAlive()
        {
            var command = GetManagementCommand("IsServiceAlive");
            // Like IsRunning, this unboxes the reply and throws when no value came back.
            return (bool)ExecuteCommandOnLoaderServer(command);
        }

        #region IDisposable Members

        ~RemoteLoaderServer()
        {
            // This is a safety net to release server connection,
            // in case dispose has not been called on this server.
            base.Dispose();
        }
        #endregion
    }
}
