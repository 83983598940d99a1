/*
 * Shows the wait cursor from construction until Dispose restores the default, for use in a using
 * block.
 */
using System;
using System.Windows.Forms;

namespace Alachisoft.NCMonitor.Components.Util.APILogging
{
    class BusyCursor: IDisposable
    {
        public BusyCursor()
        {
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = Cursors.Default;
        }
    }
}
