/*
 * Base form for dashboard widgets. It holds the item and dashboard configuration, the sample rate,
 * and the providers and controllers the widget is attached to. InitializeWidget resolves each
 * configured controller through its provider and registers this form as a view. DisposeWidget
 * undoes that by unregistering from every controller, clearing both caches and dropping
 * PerfConfig. Subclasses override UpdateConfig and UpdateSettings to copy their own state, as the
 * shown subclasses do after calling the base version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Common;
using Alachisoft.NCMonitor.Components.DOM.Dashboard;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.View.Common;
using Alachisoft.NCMonitor.Components.DOM.Preferences;
using Alachisoft.NCMonitor.Components.Provider;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class WidgetFormBase : System.Windows.Forms.Form, IViewBase, IWidget
    {
        #region    /               --- Private Variables ---    \

        DashboardItemConfig _dashboardItemConfig;
        ItemConfig _itemConfig;
        DashboardContext _dashboardContext;
        int _sampleRate;
        /// <summary>
        /// Providers and controllers already obtained, keyed by provider name and controller name,
        /// so a name repeated in the config is resolved and registered only once.
        /// </summary>
        protected Dictionary<string, IProvider> _providers;
        protected Dictionary<string, IController> _controllers;
        bool _defaultView;
        /// <summary>
        /// The controller named "ncache-api-logging", if one was found; every other registered
        /// controller is reachable only through _controllers.
        /// </summary>
        IController controller = null;
        private System.ComponentModel.IContainer components;
        #endregion
        public event WidgetDisposing WidgetFormDisposing;
        #region ----------------------------- Properties -----------------------------

        public int SampleRate
        {
            get { return _sampleRate; }
            set { _sampleRate = value; }
        }

        public DashboardItemConfig DashboardItemConfiguration
        {
            get{ return _dashboardItemConfig; }
            set { _dashboardItemConfig = value; }
        }

        public ItemConfig ItemConfiguration
        {
            get { return _itemConfig; }
        }

        public DashboardContext DashboardContextSettings
		{
			get { return _dashboardContext; }
			set { _dashboardContext = value; }
		}

        public virtual bool Default
        {
            get { return _defaultView; }
            set { _defaultView = value; }
        }
        public WidgetFormBase()
        {
            InitializeComponent();
            this._providers = new Dictionary<string, IProvider>();
            this._controllers = new Dictionary<string, IController>();
        }

        #endregion

        public IController Controller
        {
            get
            {
                return controller;
            }
            set
            {
                controller = value;
            }
        }

        #region	/                      ---  IWidget ---                    /

		/// <summary>
		/// Exposes the WidgetFormDisposing event's current delegate, which is null while nothing is
		/// subscribed.
		/// </summary>
		public WidgetDisposing DashboardWidgetDisposing
		{
			get
			{
                return this.WidgetFormDisposing;
			}

		}

		/// <summary>
		/// ItemConfiguration is set only by InitializeWidget, and DashboardItemConfiguration only
		/// by its setter, so both must be assigned before this runs.
		/// </summary>
		public virtual void UpdateConfig()
		{
			this.DashboardItemConfiguration.Name = ItemConfiguration.Name;
		}

		/// <summary>
		/// Copies only the sample rate; the shown subclasses apply their own settings after this
		/// call.
		/// </summary>
		public virtual void UpdateSettings( PreferenceConfig preferenceConfig)
		{
			this.SampleRate = preferenceConfig.GeneralOptions.SampleRate;
		}

        /// <summary>
        /// Stores the item config, then handles each controller entry in turn. It reuses or fetches
        /// the provider by name and skips the entry when the factory returns none. A controller not
        /// yet cached is fetched from that provider, cached and registered with this view. A null
        /// controller is not cached, so a later call tries again.
        /// </summary>
        public virtual void InitializeWidget(ItemConfig itemConfig)
        {
             _itemConfig = itemConfig;

             if (itemConfig.Controller == null)
             {
                 return;
             }

             IProvider provider;
             IController controller;
             foreach (ItemControllerConfig controllerConfig in itemConfig.Controller)
             {
                 if (!_providers.TryGetValue(controllerConfig.Provider, out provider))
                 {
                     provider = ProviderFactory.Instance.GetProvider(controllerConfig.Provider, false);
                     if (provider == null)
                         continue;

                     _providers.Add(controllerConfig.Provider, provider);
                 }
                 if (!_controllers.TryGetValue(controllerConfig.Name, out controller))
                 {
                     controller = provider.GetController(controllerConfig.Name, false);
                     if (controller != null)
                     {
                         _controllers.Add(controllerConfig.Name, controller);
                         controller.RegisterView(this);
                         if (controllerConfig.Name == "ncache-api-logging")
                         {
                             this.Controller = controller;
                         }
                     }

                 }
             }
            
        }

        /// <summary>
        /// Every cached controller is asked to unregister this view before the caches are cleared.
        /// Setting PerfConfig to null drops any Perfmon counters that UpdateConfig stored.
        /// </summary>
        public virtual void DisposeWidget()
        {
              if (this.Controller != null)
                this.Controller = null;

            if (_controllers != null)
            {
                foreach (IController controller in _controllers.Values)
                {
                    controller.UnRegisterView(this);
                }
                _controllers.Clear();
            }

            if (_providers != null)
            {
                _providers.Clear();
            }

            if (this.DashboardItemConfiguration != null)
                this.DashboardItemConfiguration.PerfConfig = null;
        }

        #endregion

        #region    /               --- IDisposable Implementation ---    \

        /// <summary>
        /// DisposeWidget runs before base disposal whether disposing is true or false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            DisposeWidget();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region	/                 --- Windows Form Designer ---                /

        /// <summary>
        /// This method is required for Windows Forms designer support
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // WidgetFormBase
            // 
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "MonitorFormBase";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
