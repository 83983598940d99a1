/*
 * Base form for list widgets: a header label showing the title, a close button, and a fill panel
 * for derived content. UpdateSettings calls the virtual SetListLayout, which copies the configured
 * title into the header. The close button disposes the widget, clears its dashboard configuration,
 * raises DashboardWidgetDisposing and then closes the form, in that order. The mouse handlers swap
 * the close button's image for normal, hover and pressed states.
 */
using System;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.Properties;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// A base class of all list widgets
    /// 
    /// virtual void SetListLayout() - configures list UI according to the setting
    /// 
    /// base.SetListLayout() - must called from SetListLayout method of the derived class to set up basic settings.
    /// </summary>
    public partial class ListWidgetFormBase : WidgetFormBase
    {
        #region constructor
        public ListWidgetFormBase()
        {
            this.InitializeComponent();
        }
        #endregion

        #region properties
        public string Title
        {
            get
            {
                return this.toolStriplblHeader.Text;
            }
            set
            {
                // Two spaces of padding go on each side, and the getter returns the padded text,
                // so setting "Cache" reads back as "  Cache  ".
                this.toolStriplblHeader.Text = "  " + value + "  ";
            }
        }
        #endregion

        #region WidgetFormBase members

        public override bool Default
        {
            get
            {
                return base.Default;
            }
            set
            {
                base.Default = value;
                // A default widget has its close button hidden; this setter only ever hides it.
                if (base.Default)
                {
                    this._btnClose.Visible = false;
                }
            }
        }




        /// <summary>
        /// Sets the listbox layout.
        /// </summary>
        protected virtual void SetListLayout()
        {
            this.Title = ItemConfiguration.Title;
        }

        public override void UpdateSettings(DOM.Preferences.PreferenceConfig preferenceConfig)
        {
            base.UpdateSettings(preferenceConfig);
            this.SetListLayout();
        }
        #endregion
        private void _btnClose_Click(object sender, EventArgs e)
        {
            // The widget is disposed and its configuration cleared before listeners are told, so
            // handlers see a widget that is already torn down.
            DisposeWidget();
            this.DashboardItemConfiguration = null;
            if (this.DashboardWidgetDisposing != null)
            {
                this.DashboardWidgetDisposing(this);
            }

            Close();
        }

        private void _btnClose_MouseDown(object sender, MouseEventArgs e)
        {
            this._btnClose.Image = Resources.btn_close_mouse_down;

            this._btnClose.BackColor = System.Drawing.Color.Transparent;
            this._btnClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this._btnClose.FlatAppearance.BorderSize = 0;
        }

        private void _btnClose_MouseLeave(object sender, EventArgs e)
        {
            this._btnClose.Image = Resources.btn_close_mouse_normal;

            this._btnClose.BackColor = System.Drawing.Color.Transparent;
            this._btnClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this._btnClose.FlatAppearance.BorderSize = 0;
        }

        private void _btnClose_MouseEnter(object sender, EventArgs e)
        {
            this._btnClose.Image = Resources.btn_close_mouse_over;

            this._btnClose.BackColor = System.Drawing.Color.Transparent;
            this._btnClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this._btnClose.FlatAppearance.BorderSize = 0;
        }
    }
}
