/*
 * Tracks a bucket transfer as two float counters and reports progress to a PowerShell cmdlet as a
 * whole-number percentage, polling once a second until the transferred count equals the target.
 */
using System;
using System.Management.Automation;
using System.Threading;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    internal class ProgressReport
    {
        internal float BucketsToBeTransfer { get; set; }
        internal float BucketsTransfered { get; set; }
        internal float DirectoryCount { get; set; }
        internal int GetPercentageOfBucketTransfer()
        {
            float percentage = 0;

            // A zero target or nothing transferred gives 0, which avoids dividing by zero. For
            // example, 25 of 200 buckets gives 12.5, which is truncated to 12.
            if (BucketsToBeTransfer > 0 && BucketsTransfered > 0)
            {
                percentage = BucketsTransfered / BucketsToBeTransfer;
                percentage = percentage * 100;
            }
            return (int)percentage;
        }

        internal void ProgressRecordIndexTrasfered(Boolean precondition, Cmdlet cmdlet)
        {
            if (precondition == true)
            {
                ProgressRecord pg = new ProgressRecord(2, "Index importing into cache ...", "Percentage Completed");
                // The loop exits only when the two floats are exactly equal, so other code must
                // update the counters while this loop sleeps.
                while (BucketsToBeTransfer != BucketsTransfered)
                {
                    pg.PercentComplete = GetPercentageOfBucketTransfer();
                    cmdlet.WriteProgress(pg);
                    Thread.Sleep(1000);
                }
                pg.RecordType = ProgressRecordType.Completed;
            }

        }
    }
}
