/*
 * Gives a grid row a drop-down list whose entries are the objects in Items, each drawn after the
 * one icon passed in. EditValue opens an owner-drawn ListBox through the host's editor service and
 * preselects the provider's current Value. A click closes the list, and the selected entry is
 * returned. The caller fills Items, and it is read again each time the list opens.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace NationalInstruments.ParameterAssistant
{
	/// <summary>
	/// Drops down the list of Items, each drawn with the one icon, and returns the item chosen.
	/// </summary>
	public class SingleIconItemListEditor : UITypeEditor
	{
		public SingleIconItemListEditor(ItemListProvider provider, Icon icon)
		{
			_provider = provider;
			_icon = icon;
		}

		public ArrayList Items
		{
			get
			{
				return _items;
			}
		}

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
			// Without the editor service, for instance when no service provider is given, the
			// value comes back unchanged.
			if (service == null)
			{
				return value;
			}

			ListBox list = new ListBox();
			list.BorderStyle = BorderStyle.None;
			list.DrawMode = DrawMode.OwnerDrawFixed;
			// Row height fits the taller of icon and font plus 2 pixels: a 16-pixel icon and a
			// 13-pixel font give 18.
			list.ItemHeight = Math.Max(_icon.Height, list.Font.Height) + 2;
			list.Items.AddRange(_items.ToArray());
			list.SelectedItem = _provider.Value;
			list.DrawItem += new DrawItemEventHandler(DrawItem);
			list.Click += delegate { service.CloseDropDown(); };
			// DropDownControl blocks until the drop-down closes, either by the click handler or by
			// the user leaving it.
			service.DropDownControl(list);

			// Closing with nothing selected keeps the old value.
			return list.SelectedItem != null ? list.SelectedItem : value;
		}

		private void DrawItem(object sender, DrawItemEventArgs e)
		{
			// An empty list raises DrawItem with index -1, and there is nothing to draw then.
			if (e.Index < 0)
			{
				return;
			}

			e.DrawBackground();
			e.Graphics.DrawIcon(_icon, new Rectangle(e.Bounds.X + 1, e.Bounds.Y + 1, _icon.Width, _icon.Height));
			// The icon sits 1 pixel in from the row's corner, and the text starts 4 pixels past
			// the icon's width.
			TextRenderer.DrawText(e.Graphics, ((ListBox)sender).Items[e.Index].ToString(), e.Font, new Point(e.Bounds.X + _icon.Width + 4, e.Bounds.Y + 1), e.ForeColor);
			e.DrawFocusRectangle();
		}

		private ItemListProvider _provider;
		private Icon _icon;
		private ArrayList _items = new ArrayList();
	}
}
