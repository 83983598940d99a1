/*
 * A ListView that draws through an off-screen buffer and ignores background-erase notifications,
 * so frequent row inserts and removals flicker less.
 */
using System.Windows.Forms;

namespace Alachisoft.NCMonitor.Components.View.Widget.JVCache
{
public class ListViewDoubleBuffer : ListView
{
    public ListViewDoubleBuffer()
    {
        // AllPaintingInWmPaint together with OptimizedDoubleBuffer makes each repaint a single
        // buffered pass.
        this.SetStyle(ControlStyles.AllPaintingInWmPaint |
        ControlStyles.OptimizedDoubleBuffer, true);

        // Enable OnNotifyMessage processing.
        this.SetStyle(ControlStyles.EnableNotifyMessage, true);
    }

    protected override void OnNotifyMessage(Message m)
    {
        // Filter out the WM_ERASEBKGND message
        // 0x14 == WM_ERASEBKGND
        if (m.Msg != 0x14)
        {
            base.OnNotifyMessage(m);
        }
    }
}
}
