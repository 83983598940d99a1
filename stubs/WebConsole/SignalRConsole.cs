// Stand-in for the in-house WebConsole library (no registry serves it): sends this process's
// Console lines to a SignalR hub and reads Console input from lines the hub relays per client.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using WebConsole.Models;

namespace WebConsole
{
    public class SignalRConsole
    {
        public static bool _alreadyConfigured;
        private static HubConnection _connection;
        private static readonly ConcurrentDictionary<string, BlockingCollection<string>> _inputs = new ConcurrentDictionary<string, BlockingCollection<string>>();
        private readonly string _url;

        public SignalRConsole(string url)
        {
            _url = url;
        }

        public void UseWebCosnole()
        {
            _connection = new HubConnectionBuilder().WithUrl(_url).Build();
            _connection.On<string, string>("RecieveReadLine", (message, clientId) => Input(clientId).Add(message));
            _connection.StartAsync().GetAwaiter().GetResult();
            Console.SetOut(new HubWriter());
            Console.SetIn(new HubReader());
            _alreadyConfigured = true;
        }

        public void RemoveClientQueue(string clientId)
        {
            if (clientId != null && _inputs.TryRemove(clientId, out var queue))
                queue.CompleteAdding();
        }

        private static BlockingCollection<string> Input(string clientId)
        {
            return _inputs.GetOrAdd(clientId ?? "", _ => new BlockingCollection<string>());
        }

        private class HubWriter : TextWriter
        {
            private readonly StringBuilder _line = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (value == '\r')
                    return;
                if (value != '\n')
                {
                    _line.Append(value);
                    return;
                }
                string line = _line.ToString();
                _line.Clear();
                _connection.SendAsync("WriteLineMessage", line, Details.clientId, Details.connectionId, Details.webProcessId).GetAwaiter().GetResult();
            }
        }

        private class HubReader : TextReader
        {
            public override string ReadLine()
            {
                return Input(Details.clientId).TryTake(out var line, -1) ? line : null;
            }
        }
    }
}
