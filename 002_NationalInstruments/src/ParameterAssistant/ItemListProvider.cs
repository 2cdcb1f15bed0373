/*
 * Turns one value that a list provider holds into a grid row. A derived class supplies the row's
 * name, category, description, editor, converter and value, and calls Init once these are ready.
 * Init builds an ItemDescriptor, which copies the name, category and description at that moment.
 * On each use the descriptor forwards the converter, editor and value reads and writes to the
 * provider. Descriptor is null until Init runs.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Design;

namespace NationalInstruments.ParameterAssistant
{
	/// <summary>
	/// One row of an ExpandableProvider: a value chosen from a list, and the code expression for
	/// it in each language. Init builds the row's Descriptor from the members below.
	/// </summary>
	public abstract class ItemListProvider
	{
		public abstract string Name { get; }
		public abstract string Description { get; }
		public abstract string Category { get; }
		public abstract string HelpKeyword { get; }
		public abstract string CppExpression { get; }
		public abstract string CSharpExpression { get; }
		public abstract string VbExpression { get; }
		public abstract UITypeEditor Editor { get; }
		public abstract object Value { get; set; }
		public abstract TypeConverter Converter { get; }
		public abstract ICollection Values { get; }
		public abstract bool ValuesExclusive { get; }

		public PropertyDescriptor Descriptor
		{
			get
			{
				return _descriptor;
			}
		}

		protected void Init()
		{
			_descriptor = new ItemDescriptor(this);
		}

		private ItemDescriptor _descriptor;

		/// <summary>
		/// The grid row: its value reads and writes the provider's Value.
		/// </summary>
		public class ItemDescriptor : PropertyDescriptor
		{
			public readonly ItemListProvider Provider;

			/// <summary>
			/// Name, category and description are read once here, so later changes to them do not
			/// reach the grid.
			/// </summary>
			public ItemDescriptor(ItemListProvider provider)
				: base(provider.Name, new Attribute[] {new CategoryAttribute(provider.Category), new DescriptionAttribute(provider.Description)})
			{
				Provider = provider;
			}

			public override Type ComponentType
			{
				get
				{
					// The component passed to GetValue and SetValue is ignored; the value always
					// comes from Provider.
					return typeof(ExpandableProvider);
				}
			}

			public override bool IsReadOnly
			{
				get
				{
					return false;
				}
			}

			public override Type PropertyType
			{
				get
				{
					// Conversion between the grid's text and the provider's values goes through
					// Provider.Converter.
					return typeof(string);
				}
			}

			public override TypeConverter Converter
			{
				get
				{
					return Provider.Converter;
				}
			}

			public override object GetEditor(Type editorBaseType)
			{
				// The provider's editor is used only if it is of the kind the grid asks for.
				// Otherwise the default lookup applies, and a null Editor also falls through,
				// since IsInstanceOfType(null) is false.
				return editorBaseType.IsInstanceOfType(Provider.Editor) ? Provider.Editor : base.GetEditor(editorBaseType);
			}

			public override object GetValue(object component)
			{
				return Provider.Value;
			}

			public override void SetValue(object component, object value)
			{
				Provider.Value = value;
				// ValueChanged is raised only after the provider holds the new value, so handlers
				// read the updated Value.
				OnValueChanged(component, EventArgs.Empty);
			}

			public override bool CanResetValue(object component)
			{
				// Without reset or serialization, the grid offers no Reset and writes nothing for
				// the row to designer code.
				return false;
			}

			public override void ResetValue(object component)
			{
			}

			public override bool ShouldSerializeValue(object component)
			{
				return false;
			}
		}
	}
}
