/*
 * Relays graph and cache-size statistics callbacks to a report widget, adding the item
 * configuration to each. The constructor casts the wrapped widget to ReportViewWidgetFormBase and
 * subscribes its OnAddCounter and OnAddCacheSizeCounter handlers through private event accessors.
 * InitializeCorrelator then stores the ItemConfig and registers this object as a view with the
 * controller. OnDrawPoint and OnDrawCacheSize forward their arguments plus that ItemConfig to the
 * subscribed handlers, and DisposeWidget reverses both the subscriptions and the registration.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Util
{
    public class StatisticsEventCorrelator : IGraphWidget, IClusterWidget, ICacheSizeWidget, IWidget
    {
        private ItemConfig _itemConfig;
        
        /// <summary>
        /// Null until InitializeCorrelator runs; DisposeWidget uses it without a check, so
        /// InitializeCorrelator must come first, while UnRegisterNode does check it.
        /// </summary>
        private IController _controller;

        protected event DrawCacheSizeCorrelator _eventAddCacheSizeCounter;
        
        /// <summary>
        /// Informing baseWidget of pointValue update
        /// </summary>
        protected event DrawPointCorrelator _eventAddCounter;

        private IWidget _widget;
        
        /// <summary>
        /// These expose the backing delegates so subclasses can read the subscribed handlers.
        /// </summary>
        protected DrawPointCorrelator EventAddCounterCorrelator
        {
            get { return _eventAddCounter; }
        }

        protected DrawCacheSizeCorrelator EventAddCacheSizeCounterCorrelator
        {
            get { return _eventAddCacheSizeCounter; }
        }

        /// <summary>
        /// No node-left or node-removed handlers are offered; both properties return null.
        /// </summary>
        public WidgetNodeLeft OnNodeLeft
        {
            get { return null; }
        }
        public WidgetNodeRemoved OnNodeRemoved
        {
            get { return null; }
        }

        public System.DateTime GraphStartTime { get; set; }

        public StatisticsEventCorrelator(IWidget widget)
        {
            _widget = widget;
            RegisterEvents();
        }
        public void InitializeCorrelator(ItemConfig itemConfig, IController controller)
        {
            _itemConfig = itemConfig;
            _controller = controller;
            _controller.RegisterView(this);
        }

        public void UnRegisterNode(string cluster, Node node)
        {
            if (_controller != null)
            {
                _controller.UnRegisterNode(cluster, node);
            }
        }

        private void RegisterEvents()
        {
            // The cast throws InvalidCastException if the wrapped widget is not a
            // ReportViewWidgetFormBase.
            ReportViewWidgetFormBase widget = (ReportViewWidgetFormBase)_widget;

            OnDrawCacheSizeCorrelator += widget.OnAddCacheSizeCounter;
            OnDrawPointCorrelator += widget.OnAddCounter;
        }
        private void UnRegisterEvents()
        {
            ReportViewWidgetFormBase widget = (ReportViewWidgetFormBase)_widget;
            OnDrawCacheSizeCorrelator -= widget.OnAddCacheSizeCounter;
            OnDrawPointCorrelator -= widget.OnAddCounter;
        }

        /// <summary>
        /// Private accessors that route subscriptions into the protected backing events.
        /// </summary>
        private event DrawPointCorrelator OnDrawPointCorrelator
        {
            add { _eventAddCounter += value; }
            remove { _eventAddCounter -= value; }
        }

        private event DrawCacheSizeCorrelator OnDrawCacheSizeCorrelator
        {
            add { _eventAddCacheSizeCounter += value; }
            remove { _eventAddCacheSizeCounter -= value; }
        }

        public void OnDrawPoint(object sender, GraphEventArgs e)
        {
            if (_eventAddCounter != null)
            {
                // _itemConfig is passed as null if InitializeCorrelator has not run yet.
                _eventAddCounter(sender, e, _itemConfig);
            }
        }

        public void OnDrawCacheSize(object sender, CacheSizeEventArgs e)
        {
            if (_eventAddCacheSizeCounter != null)
            {
                _eventAddCacheSizeCounter(sender, e, _itemConfig);
            }
        }
        
        /// <summary>
        /// Always reports false and ignores assignments.
        /// </summary>
        public bool Default
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Does nothing; the ItemConfig is set by InitializeCorrelator instead.
        /// </summary>
        public void InitializeWidget(ItemConfig itemConfig)
        {
        }

        public void DisposeWidget()
        {
            // Unsubscribes the widget handlers before unregistering from the controller.
            UnRegisterEvents();
            _controller.UnRegisterView(this);
        }
    }
}
