using System;
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Threading;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// We use this class to write on PowerShellConsole since we don't have access to PowerShellWriteObject method.
    /// </summary>
    public class PowerShellAdapter
    {
        private StresstestBase Cmdlet { get; set; }
        private BlockingCollection<Object> Queue { get; set; }
        private Object LockToken { get; set; }

        /// <summary>
        /// Once set, the listener stops after the queue has been drained.
        /// </summary>
        public bool Finished { get; set; }

        /// <summary>
        /// Once set, further write requests are ignored and the listener stops the process.
        /// </summary>
        public bool TerminateThreads { get; set; }

        /// <summary>
        /// Constructor for PowerShellAdapter
        /// </summary>
        /// <param name="cmdlet"></param>
        public PowerShellAdapter(StresstestBase cmdlet)
        {
            Cmdlet = cmdlet;
            LockToken = new object();
            Queue = new BlockingCollection<object>();
            Finished = false;
        }

        /// <summary>
        /// Constantly checks Queue for any pending objects.
        /// </summary>
        public void Listen()
        {
            // Keeps running after Finished is set until the queue has been drained.
            while (!Finished || Queue.Count > 0)
            {
                while (Queue.Count > 0)
                {
                    try
                    {
                        // Shares the lock with WriteObject so writes and enqueues do not
                        // interleave.
                        lock (LockToken)
                        {
                            Cmdlet.OutputProvider.WriteLine(Queue.Take());
                        }
                    }
                    catch (PipelineStoppedException ex)
                    {
                        // A stopped pipeline marks the adapter finished and leaves the drain loop.
                        Finished = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                // Checked after each drain. It stops the cmdlet and returns even if Finished was
                // never set.
                if (TerminateThreads)
                {
                    Cmdlet.StopProcess();
                    return;
                }

                // The queue is polled once a second, so output can lag by up to a second.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Add the writeobject request in Queue after taking LockToken lock to avoid race-condition.
        /// </summary>
        /// <param name="obj"></param>
        public void WriteObject(object obj)
        {
            // After termination, new output is dropped instead of queued.
            if (!TerminateThreads)
            {
                lock (LockToken)
                {
                    Queue.Add(obj);
                }
            }
        }
    }
}
