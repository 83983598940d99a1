/*
 * A graph widget that also takes index size points as GraphEventArgs.
 */
namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public interface ILuceneIndexSizeWidget : IGraphWidget
    {
        void OnDrawIndexSize(object sender, WidgetEventArgs.GraphEventArgs e);
    }
}
