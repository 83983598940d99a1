/*
 * Copies lines typed on this process's console into a child process's standard input on a
 * background task, until the child exits.
 */
using System.Diagnostics;
using WebConsole.Models;
namespace Alachisoft.NCache.Playground.API.Streams
{
    public class InputStream
    {

        public void StreamInput(StreamWriter writer)
        {

            string input = Console.ReadLine();
            writer.WriteLine(input);
            writer.Flush();
            // Pauses one second after each forwarded line before the next read.
            Thread.Sleep(TimeSpan.FromSeconds(1));

        }
        public void RegisterInputStream(Process process, string client, string connection, string webConsole)
        {
            Task.Run(() =>
            {
                // Details is static state shared with OutputStream, which sets the same ids before
                // each output write.
                Details.clientId = client;
                Details.connectionId = connection;
                Details.webProcessId = webConsole;
                using (StreamWriter writer = process.StandardInput)
                {
                    // HasExited is checked only between lines, and ReadLine blocks until a line
                    // arrives, so the loop can wait for one more line after the child has exited.
                    while (!process.HasExited)
                    {
                        StreamInput(writer);
                    }

                    writer.Close();
                    writer.Dispose();
                }
            });

        }

    }
}
