/*
 * Delegate type whose handlers take a WidgetFormBase as sender and return nothing.
 */
using Alachisoft.NCMonitor.Components.View.Widget;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void WidgetDisposing(WidgetFormBase sender);
}
