// Stand-in for BinaryComponents.SuperList (not served): a list control whose columns read their
// cells from each row object, shown as a WinForms ListView in details view. Only the members the
// monitor's list widgets call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BinaryComponents.SuperList.Sections;
using BinaryComponents.WinFormsUtility.Drawing;

namespace BinaryComponents.SuperList
{
    public delegate object ColumnItemValueAccessor(object rowItem);

    public class Column
    {
        public Column(string name, string caption, int width, ColumnItemValueAccessor columnItemValueAccessor)
        {
            Name = name;
            Caption = caption;
            Width = width;
            ColumnItemValueAccessor = columnItemValueAccessor;
        }

        public string Name { get; }
        public string Caption { get; }
        public int Width { get; }
        public ColumnItemValueAccessor ColumnItemValueAccessor { get; }
    }

    public class ListControl : UserControl
    {
        private readonly ListView _view = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        public ListControl()
        {
            Columns = new ColumnList(this);
            Items = new ItemList(this);
            Controls.Add(_view);
        }

        public ColumnList Columns { get; }
        public ItemList Items { get; }
        /// <summary>
        /// FocusedItem and the settings below it, up to ShowCustomizeSection, are only stored:
        /// nothing passes them to the ListView, so focus, sorting, drag-drop, grouping, alternating
        /// rows and colours have no effect in this stub, whereas in SuperList they drive the
        /// control's behaviour and drawing.
        /// </summary>
        public object FocusedItem { get; set; }
        public SectionFactory SectionFactory { get; set; }
        public bool AllowRowDragDrop { get; set; }
        public bool AllowSorting { get; set; }
        public Color AlternatingRowColor { get; set; }
        public Font GroupSectionFont { get; set; }
        public Color GroupSectionForeColor { get; set; }
        public string GroupSectionTextPlural { get; set; }
        public string GroupSectionTextSingular { get; set; }
        public GdiPlusEx.VAlignment GroupSectionVerticalAlignment { get; set; }
        public Color IndentColor { get; set; }
        public Color SeparatorColor { get; set; }
        public bool ShowCustomizeSection { get; set; }
        public bool ShowHeaderSection { get => _view.HeaderStyle != ColumnHeaderStyle.None; set => _view.HeaderStyle = value ? ColumnHeaderStyle.Clickable : ColumnHeaderStyle.None; }
        public bool MultiSelect { get => _view.MultiSelect; set => _view.MultiSelect = value; }

        public class ColumnList : List<Column>
        {
            private readonly ListControl _owner;

            internal ColumnList(ListControl owner) { _owner = owner; }

            public new void AddRange(IEnumerable<Column> columns)
            {
                foreach (Column column in columns)
                {
                    Add(column);
                    _owner._view.Columns.Add(column.Name, column.Caption, column.Width);
                }
            }
        }

        public class ItemList : List<object>
        {
            private readonly ListControl _owner;

            internal ItemList(ListControl owner) { _owner = owner; }

            public new void Add(object item)
            {
                base.Add(item);
                ListViewItem row = null;
                foreach (Column column in _owner.Columns)
                {
                    string text = Convert.ToString(column.ColumnItemValueAccessor(item));
                    if (row == null) row = new ListViewItem(text) { Tag = item };
                    else row.SubItems.Add(text);
                }
                if (row != null) _owner._view.Items.Add(row);
            }

            public new void Clear()
            {
                base.Clear();
                _owner._view.Items.Clear();
            }
        }
    }
}

namespace BinaryComponents.SuperList.Sections
{
    /// <summary>Makes the sections (header, rows, groups) a list control draws; the stand-in draws through ListView.</summary>
    public class SectionFactory
    {
    }
}

namespace BinaryComponents.WinFormsUtility.Drawing
{
    public static class GdiPlusEx
    {
        public enum VAlignment
        {
            Top,
            Center,
            Bottom
        }
    }
}
