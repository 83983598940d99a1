/*
 * Relays a child process's standard output and error to this process's console, setting the
 * client, connection and console ids in the shared Details fields before each write. Output lines
 * are relayed as they arrive. Error lines are buffered and emitted as one message when the error
 * stream ends, with a no-server failure replaced by guidance text. One known cgroup memory warning
 * line is dropped from both streams.
 */
using Microsoft.AspNetCore.Diagnostics;
using System.Diagnostics;
using System.Text;
using WebConsole.Models;
namespace Alachisoft.NCache.Playground.API.Streams
{
    public class OutputStream
    {

        /// <summary>
        /// Collects error lines until the error stream closes; nothing here clears it.
        /// </summary>
        private StringBuilder errorMessage = new StringBuilder();
        /// <summary>
        /// The process must already be started with standard output and error redirected, or the
        /// BeginOutputReadLine and BeginErrorReadLine calls fail.
        /// </summary>
        public void RegisterWriteLineEvent(ref Process process, string client, string connection, string webConsole)
        {
            DataReceivedEventHandler myWriteLineEvent = (sender, e) => {

                if (e.Data != null && !e.Data.Equals("cat: /sys/fs/cgroup/memory/memory.limit_in_bytes: No such file or directory"))
                {
                    StreamOutput(e.Data, client, connection, webConsole);
                }
            };
            DataReceivedEventHandler myErrorEvent = (sender,e) => { 

                // A null Data marks the end of the error stream, and only then, if any error text
                // was collected, is it sent as one message.
                if (e.Data == null && errorMessage.Length > 0)
                {
                    string message = errorMessage.ToString();
                    if (message.Contains("No server is available to process the request"))
                    {
                        message = "Failed to connect with the given cache. Please make sure that the cache is started before executing this sample. You can start the cache by accessing NCache Mangement Center link given above.";
                    }
                    StreamOutput(message, client, connection, webConsole);
                }
                // Each other non-null error line is buffered with a trailing space and a line
                // break.
                if (e.Data != null && !e.Data.Equals("cat: /sys/fs/cgroup/memory/memory.limit_in_bytes: No such file or directory"))
                {
                    errorMessage.AppendLine($"{e.Data} ");
                }
            };
            process.ErrorDataReceived += myErrorEvent;
            process.OutputDataReceived += myWriteLineEvent;
            // Async reads start once the handlers are attached, so no early line is missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

        }
        private void StreamOutput(string data, string client, string connection, string webConsole)
        {
            Details.clientId = client;
            Details.connectionId = connection;
            Details.webProcessId = webConsole;
            Console.WriteLine(data);
        }
    }
}
