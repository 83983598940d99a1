/*
 * Configuration object model for a monitor-items-config document, mapped to XML by the
 * configuration attributes on each property. ViewConfig is the root and holds an array of
 * ItemConfig entries. Each entry names an assembly and class, a title and a report-view title, and
 * holds controller entries that pair a name with a provider, plus graph settings made of an x
 * axis, a y axis and a background colour. ItemControllers and ItemModels are standalone wrappers
 * around controller and model arrays. Every type implements ICloneable, but how deep a clone goes
 * differs from type to type.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators;


namespace Alachisoft.NCMonitor.Components.DOM.View
{
    /// <summary>
    /// Summary description for MonitorItemConfig.
    /// </summary>
    [Serializable]
	public class ItemConfig: ICloneable
	{
		string _name;
		string _title;
		string _assembly;
		string _className;

		/// <summary>
		/// Holds the controller sections of the item; Clone copies this array but shares its
		/// elements.
		/// </summary>
		ItemControllerConfig[] _itemControllers;
		ItemGraphSettingsConfig _itemGraphSettings;
		string _reportViewTitle;




        [ConfigurationAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

        [ConfigurationAttribute("assembly")]
		public string AssemblyName
		{
			get { return _assembly; }
			set { _assembly = value; }
		}

        [ConfigurationAttribute("class-name")]
		public string ClassName
		{
			get{ return _className; }
			set{ _className = value; }
		}

        [ConfigurationAttribute("title")]
		public string Title
		{
			get{ return _title; }
			set{ _title = value; }
		}

        [ConfigurationSection("controller")]
		public ItemControllerConfig[] Controller
		{
			get { return _itemControllers; }
			set { _itemControllers = value; }
		}

        [ConfigurationSection("graph-settings")]
		public ItemGraphSettingsConfig GraphSettings
		{
			get{ return _itemGraphSettings; }
			set{ _itemGraphSettings = value; }
		}

        [ConfigurationAttribute("report-view-title")]
        public string ReportViewTitle
        {
            get{ return _reportViewTitle;}
            set { _reportViewTitle = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// Strings are copied by reference, which is enough because they are immutable. The
        /// controller array is copied shallowly, so both items share the same ItemControllerConfig
        /// objects. GraphSettings is deep-copied through its own Clone, and a null part stays null.
        /// </summary>
        public object Clone()
        {
            ItemConfig clone = new ItemConfig();
            clone.Name = Name;
            clone.AssemblyName = AssemblyName;
            clone.ClassName = ClassName;
            clone.Title = Title;
            clone.Controller = Controller != null ? (ItemControllerConfig[])Controller.Clone() : null;
            clone.GraphSettings = GraphSettings != null ? (ItemGraphSettingsConfig)GraphSettings.Clone() : null;
            // Writes the backing field directly; this has the same effect as going through the
            // ReportViewTitle setter.
            clone._reportViewTitle = ReportViewTitle;
            return clone;
        }
        #endregion
    }

    /// <summary>
    /// Summary description for MonitorViewConfig.
    /// </summary>
    [Serializable]
    [ConfigurationRoot("monitor-items-config")]
    public class ViewConfig : ICloneable
    {
        ItemConfig[] _monitorItemConfig;

        [ConfigurationSection("item")]
        public ItemConfig[] Items
        {
            get { return _monitorItemConfig; }
            set { _monitorItemConfig = value; }
        }

        #region ICloneable Members

        public object Clone()
        {
            ViewConfig clone = new ViewConfig();
            // Shallow array copy: the clone gets a new array, but its ItemConfig elements are the
            // same objects, so changing an item through the clone changes the original too.
            clone.Items = this.Items != null ? (ItemConfig[])this.Items.Clone() : null;
            return clone;
        }
        #endregion
    }

    /// <summary>
    /// One controller entry: a name plus a provider string, both read from XML attributes; its
    /// Clone copies both strings.
    /// </summary>
    [Serializable]
    public class ItemControllerConfig : ICloneable
    {
        string _name;
        string _provider;

        [ConfigurationAttribute("name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [ConfigurationAttribute("provider")]
        public string Provider
        {
            get { return _provider; }
            set { _provider = value; }
        }
        #region ICloneable Members

        public object Clone()
        {
            ItemControllerConfig _clone = new ItemControllerConfig();
            _clone.Name = Name;
            _clone.Provider = Provider;
            return _clone;
        }
        #endregion
    }

    /// <summary>
    /// Wraps a controller array under its own configuration section; like ViewConfig's, its Clone
    /// copies the array but not the elements.
    /// </summary>
    [Serializable]
    public class ItemControllers : ICloneable
    {
        /// <summary>
        /// Specify the controller configuration ( name and provider )
        /// </summary>
        ItemControllerConfig[] _itemControllerConfig;

        [ConfigurationSection("controller")]
        public ItemControllerConfig[] Controllers
        {
            get { return _itemControllerConfig; }
            set { _itemControllerConfig = value; }
        }
        #region ICloneable Members

        public object Clone()
        {
            ItemControllers _clone = new ItemControllers();
            _clone.Controllers = this.Controllers != null ? (ItemControllerConfig[])this.Controllers.Clone() : null;
            return _clone;
        }
        #endregion
    }

    /// <summary>
    /// Model entry identified only by an integer id attribute; the id is 0 until it is set.
    /// </summary>
    [Serializable]
    public class ItemModelConfig : ICloneable
    {
        int _id;

        [ConfigurationAttribute("id")]
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        #region ICloneable Members

        public object Clone()
        {
            ItemModelConfig _clone = new ItemModelConfig();
            _clone.ID = this.ID;
            return _clone;
        }
        #endregion
    }

    /// <summary>
    /// Wraps the model array; Clone makes a new array that shares the ItemModelConfig objects with
    /// the original.
    /// </summary>
    [Serializable]
    public class ItemModels : ICloneable
    {
        /// <summary>
        /// Specify the model specific configurations, namely, id.
        /// </summary>
        ItemModelConfig[] _itemModelConfig;

        [ConfigurationSection("model")]
        public ItemModelConfig[] Models
        {
            get { return _itemModelConfig; }
            set { _itemModelConfig = value; }
        }

        #region ICloneable Members

        public object Clone()
        {
            ItemModels _clone = new ItemModels();
            _clone.Models = this.Models != null ? (ItemModelConfig[])this.Models.Clone() : null;
            return _clone;
        }
        #endregion
    }

    /// <summary>
    /// Groups the x-axis, y-axis and background-colour settings for one item's graph; each part may
    /// be null when its section is absent.
    /// </summary>
    [Serializable]
    public class ItemGraphSettingsConfig : ICloneable
    {
        ItemXAxisGraphConfig _xaxisGraphConfig;
        ItemYAxisGraphConfig _yaxisGraphConfig;
        ItemGraphSettingsColorConfig _colorGraphConfig;


        [ConfigurationSection("x-axis")]
        public ItemXAxisGraphConfig XAxis
        {
            get { return _xaxisGraphConfig; }
            set { _xaxisGraphConfig = value; }
        }

        [ConfigurationSection("y-axis")]
        public ItemYAxisGraphConfig YAxis
        {
            get { return _yaxisGraphConfig; }
            set { _yaxisGraphConfig = value; }
        }


        #region ICloneable Members

        /// <summary>
        /// Each part is cloned through its own Clone, and a null part stays null, so the copy
        /// shares no objects with the original.
        /// </summary>
        public object Clone()
        {
            ItemGraphSettingsConfig clone = new ItemGraphSettingsConfig();
            clone.XAxis = this.XAxis != null ? (ItemXAxisGraphConfig)this.XAxis.Clone() : null;
            clone.YAxis = this.YAxis != null ? (ItemYAxisGraphConfig)this.YAxis.Clone() : null;
            clone.BgColor = this.BgColor != null ? (ItemGraphSettingsColorConfig)this.BgColor.Clone() : null;
            return clone;
        }
        #endregion

        [ConfigurationSection("back-ground-color")]
        public ItemGraphSettingsColorConfig BgColor
        {
            get { return _colorGraphConfig; }
            set { _colorGraphConfig = value; }
        }
    }

    [Serializable]
    public class ItemXAxisGraphConfig : ICloneable
    {
        /// <summary>
        /// Initialised, so Title is not null unless a caller sets it to null.
        /// </summary>
        private string _title = "";
        [ConfigurationAttribute("title")]
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        #region ICloneable Members

        public object Clone()
        {
            ItemXAxisGraphConfig clone = new ItemXAxisGraphConfig();
            clone.Title = Title;
            return clone;
        }
        #endregion
    }

    [Serializable]
    public class ItemYAxisGraphConfig : ICloneable
    {
        /// <summary>
        /// _mag starts at -1 and _title is initialised. The other fields keep the language defaults
        /// (null, 0.0, false) until their attributes are read.
        /// </summary>
        private int _mag = -1;
        private string _title = "";
        private string _format;
        private double _max;
        private bool _autoScale;
        private bool _magTitle;

        [ConfigurationAttribute("format")]
        public string Format
        {
            get { return _format; }
            set { _format = value; }
        }

        [ConfigurationAttribute("max")]
        public double Max
        {
            get { return _max; }
            set { _max = value; }
        }

        [ConfigurationAttribute("auto-scale")]
        public bool AutoScale
        {
            get { return _autoScale; }
            set { _autoScale = value; }
        }

        [ConfigurationAttribute("title")]
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }


        [ConfigurationAttribute("mag")]
        public int Mag
        {
            get { return _mag; }
            set { _mag = value; }
        }

        [ConfigurationAttribute("mag-title")]
        public bool MagTitle
        {
            get { return _magTitle; }
            set { _magTitle = value; }
        }


        #region ICloneable Members

        /// <summary>
        /// All six settings are value types or strings, so this field-by-field copy is a full copy.
        /// </summary>
        public object Clone()
        {
            ItemYAxisGraphConfig clone = new ItemYAxisGraphConfig();
            clone.Format = Format;
            clone.Max = Max;
            clone.AutoScale = AutoScale;
            clone.Title = Title;
            clone.Mag = Mag;
            clone.MagTitle = MagTitle;
            return clone;
        }
        #endregion
    }

    [Serializable]
    public class ItemGraphSettingsColorConfig : ICloneable
    {
		/// <summary>
		/// Each channel defaults to 255 and blend to false, so a missing attribute keeps that
		/// default; no range check is applied to the ints.
		/// </summary>
		private int _alpha = 255;
		private int _red = 255;
		private int _green = 255;
		private int _blue = 255;
        private bool _blend = false;
        
        [ConfigurationAttribute("alpha")]
		public int Alpha
		{
			get{ return _alpha; }
			set{ _alpha = value; }
		}

        [ConfigurationAttribute("red")]
		public int Red
		{
			get{ return _red; }
			set{ _red = value; }
		}

        [ConfigurationAttribute("green")]
		public int Green
		{
			get{ return _green; }
			set{ _green = value; }
		}

        [ConfigurationAttribute("blue")]
		public int Blue
		{
			get{ return _blue; }
			set{ _blue = value; }
		}

        [ConfigurationAttribute("blend")]
		public bool Blend
		{
			get{ return _blend; }
			set{ _blend = value; }
		}

        #region ICloneable Members

        /// <summary>
        /// Plain field copy; the colour object holds only value types, so the clone is independent
        /// of the original.
        /// </summary>
        public object Clone()
        {
            ItemGraphSettingsColorConfig clone = new ItemGraphSettingsColorConfig();
            clone.Alpha = Alpha;
            clone.Red = Red;
            clone.Green = Green;
            clone.Blue = Blue;
            clone.Blend = Blend;
            return clone;
        }
        #endregion
    }
}
