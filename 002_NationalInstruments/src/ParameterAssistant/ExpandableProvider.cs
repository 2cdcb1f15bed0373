/*
 * Lets a host's property grid show a derived provider as one expandable object whose rows come
 * from the derived class's GetProperties. ExpandableObjectConverter makes the grid offer
 * expansion. The grid then asks the ICustomTypeDescriptor members for rows, and they return the
 * collection cached by Init without calling GetProperties again. Until a derived constructor calls
 * Init, the object shows no rows.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace NationalInstruments.ParameterAssistant
{
	/// <summary>
	/// A provider that a host's property grid shows as one object whose rows are the properties
	/// that GetProperties returns. Init reads them once, after the derived class is built.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public abstract class ExpandableProvider : ICustomTypeDescriptor
	{
		public abstract string Name { get; }
		public abstract string Description { get; }
		public abstract string Category { get; }
		public abstract string HelpKeyword { get; }

		public abstract PropertyDescriptorCollection GetProperties();
		public abstract AssemblyName[] GetSupportedAssemblies();

		/// <summary>
		/// Must run after the fields that GetProperties reads are set, so it belongs at the end of
		/// a derived constructor; calling it again replaces the cached rows.
		/// </summary>
		protected void Init()
		{
			_properties = GetProperties();
		}

		/// <summary>
		/// Empty rather than null, so a grid that queries before Init gets no rows instead of a
		/// null collection.
		/// </summary>
		private PropertyDescriptorCollection _properties = PropertyDescriptorCollection.Empty;

		#region ICustomTypeDescriptor
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			return _properties;
		}

		/// <summary>
		/// The attribute filter is ignored; every cached row is returned whatever the grid asks
		/// for.
		/// </summary>
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			return _properties;
		}

		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}

		AttributeCollection ICustomTypeDescriptor.GetAttributes()
		{
			// Passing true makes TypeDescriptor skip this custom descriptor and read the type's
			// own metadata, so it does not call back into these members.
			return TypeDescriptor.GetAttributes(this, true);
		}

		string ICustomTypeDescriptor.GetClassName()
		{
			return TypeDescriptor.GetClassName(this, true);
		}

		string ICustomTypeDescriptor.GetComponentName()
		{
			return Name;
		}

		TypeConverter ICustomTypeDescriptor.GetConverter()
		{
			return TypeDescriptor.GetConverter(this, true);
		}

		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
		{
			return null;
		}

		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
		{
			return null;
		}

		object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this, editorBaseType, true);
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return EventDescriptorCollection.Empty;
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
		{
			return EventDescriptorCollection.Empty;
		}
		#endregion
	}
}
