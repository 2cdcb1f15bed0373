using System;
using System.Collections;
using System.Drawing.Design;
using System.Reflection;
using System.ComponentModel;
using System.IO;

using NationalInstruments.VisaNS;
using NationalInstruments.VSDesigner.ErrorHandling;

namespace NationalInstruments.ParameterAssistant.VisaProviders
{
	public class VisaResourcesProvider : ExpandableProvider
	{
		private const string _HelpKeyword = "VisaParameterProvider";

		private const string _GpibSearchString = "GPIB?*";
		private const string _GpibIcon		   = "NationalInstruments.ParameterAssistant.Images.GpibResource.ico";
		private const string _GpibHelpKeyword  = "VisaParameterProviderGpib";

		private const string _VxiSearchString = "VXI?*";
		private const string _VxiIcon		  = "NationalInstruments.ParameterAssistant.Images.VxiResource.ico";
		private const string _VxiHelpKeyword  = "VisaParameterProviderVxi";
		
		private const string _PxiSearchString = "PXI?*";
		private const string _PxiIcon		  = "NationalInstruments.ParameterAssistant.Images.PxiResource.ico";
		private const string _PxiHelpKeyword  = "VisaParameterProviderPxi";

		private const string _AsrlSearchString = "ASRL?*";
		private const string _AsrlIcon		   = "NationalInstruments.ParameterAssistant.Images.AsrlResource.ico";
		private const string _AsrlHelpKeyword  = "VisaParameterProviderAsrl";

		private const string _UsbSearchString	= "USB?*";
		private const string _UsbIcon			= "NationalInstruments.ParameterAssistant.Images.UsbResource.ico";
		private const string _UsbHelpKeyword	= "VisaParameterProviderUsb";

		private const string _FirewireSearchString	= "FIREWIRE?*";
		private const string _FirewireIcon			= "NationalInstruments.ParameterAssistant.Images.FirewireResource.ico";
		private const string _FirewireHelpKeyword	= "VisaParameterProvider";


		public VisaResourcesProvider()
		{
			// get support for each interface if possible 
			try
			{
				// Each bus is built in its own try block so that a failure on one, such as no
				// matching instruments or a missing VISA library, leaves that field null without
				// stopping the others.
				_asrlProvider = new ResourceProvider(Resources.Strings.AsrlProvider.Name, 
					Resources.Strings.AsrlProvider.Description ,
					_AsrlSearchString, 
					_AsrlIcon, 
					_AsrlHelpKeyword);			
			}
				// hide exception if interface not supported (or dll not available)
			catch(Exception)
			{
				// this exception will be thrown if the search fails for a given configuration. The presence
				// of this exception simply means that the provider will not be availabile for that programming language/runtime
			}

			try
			{
				_gpibProvider = new ResourceProvider(Resources.Strings.GpibProvider.Name, 
					Resources.Strings.GpibProvider.Description ,
					_GpibSearchString, 
					_GpibIcon, 
					_GpibHelpKeyword);			
			}
				// hide exception if interface not supported (or dll not available)
			catch(Exception)
			{
				// this exception will be thrown if the search fails for a given configuration. The presence
				// of this exception simply means that the provider will not be availabile for that programming language/runtime
			}

			try
			{
				_pxiProvider = new ResourceProvider(Resources.Strings.PxiProvider.Name, 
					Resources.Strings.PxiProvider.Description, 
					_PxiSearchString, 
					_PxiIcon, 
					_PxiHelpKeyword);					
			}
				// hide exception if interface not supported (or dll not available)
			catch(Exception)
			{
				// this exception will be thrown if the search fails for a given configuration. The presence
				// of this exception simply means that the provider will not be availabile for that programming language/runtime
			}

			try
			{
				_vxiProvider = new ResourceProvider(Resources.Strings.VxiProvider.Name, 
					Resources.Strings.VxiProvider.Description ,
					_VxiSearchString, 
					_VxiIcon, 
					_VxiHelpKeyword);							
			}
				// hide exception if interface not supported (or dll not available)
			catch(Exception)
			{
				// this exception will be thrown if the search fails for a given configuration. The presence
				// of this exception simply means that the provider will not be availabile for that programming language/runtime
			}

			try
			{
				_usbProvider = new ResourceProvider(Resources.Strings.UsbProvider.Name,
					Resources.Strings.UsbProvider.Description,
					_UsbSearchString,
					_UsbIcon,
					_UsbHelpKeyword);
			}
				// hide exception if interface not supported (or dll not available)
			catch(Exception)
			{
				// this exception will be thrown if the search fails for a given configuration. The presence
				// of this exception simply means that the provider will not be availabile for that programming language/runtime
			}

			try
			{
				_firewireProvider = new ResourceProvider(Resources.Strings.FirewireProvider.Name,
					Resources.Strings.FirewireProvider.Description,
					_FirewireSearchString,
					_FirewireIcon,
					_FirewireHelpKeyword);
			}
				// hide exception if interface not supported (or dll not available)
			catch(Exception)
			{
				// this exception will be thrown if the search fails for a given configuration. The presence
				// of this exception simply means that the provider will not be availabile for that programming language/runtime
			}

			// Runs after all sub-providers are assigned, so whatever Init reads sees the final set
			// of non-null buses.
			Init();
		}

		public override string Category
		{
			get
			{
				return Resources.Strings.Category;
			}
		}

		public override string Description
		{
			get
			{
				return Resources.Strings.VisaProvider.Description;
			}
		}

		public override string HelpKeyword
		{
			get
			{
				return VisaResourcesProvider._HelpKeyword;
			}
		}

		public override string Name
		{
			get
			{
				return Resources.Strings.VisaProvider.Name;
			}
		}

		/// <summary>
		/// Only buses whose provider was built are listed, in a fixed order: serial, GPIB, PXI,
		/// VXI, USB, FireWire. With none available the collection is empty.
		/// </summary>
		public override PropertyDescriptorCollection GetProperties()
		{
			PropertyDescriptorCollection properties = new PropertyDescriptorCollection(null);

			if (_asrlProvider != null)
				properties.Add(_asrlProvider.Descriptor);
			if (_gpibProvider != null)
				properties.Add(_gpibProvider.Descriptor);
			if (_pxiProvider != null)
				properties.Add(_pxiProvider.Descriptor);
			if (_vxiProvider != null)
				properties.Add(_vxiProvider.Descriptor);
			if (_usbProvider != null)
				properties.Add(_usbProvider.Descriptor);
			if (_firewireProvider != null)
				properties.Add(_firewireProvider.Descriptor);

			return properties;
		}

		/// <summary>
		/// Only the assembly name is set, so matching is by simple name regardless of version or
		/// key.
		/// </summary>
		public override AssemblyName[] GetSupportedAssemblies()
		{
			AssemblyName asmName = new AssemblyName();
			asmName.Name = Config.Assembly;

			AssemblyName[] asmNames = {asmName};
			return asmNames;
		}
        
		private ResourceProvider _gpibProvider = null;
		private ResourceProvider _vxiProvider  = null;
		private ResourceProvider _pxiProvider  = null;
		private ResourceProvider _asrlProvider = null;
		private ResourceProvider _usbProvider  = null;
		private ResourceProvider _firewireProvider  = null;

		#region private class ResourceProvider

		/// <summary>
		/// One bus entry: holds the addresses found when it was constructed, an editor listing them
		/// under one icon, and the quoted expression for the chosen address. The list is not
		/// refreshed afterwards.
		/// </summary>
		private class ResourceProvider : ItemListProvider
		{
			#region construction
			public ResourceProvider(string name, string description, string searchString, string icon, string helpKeyword)
			{
				_name		   = name;
				_searchString  = searchString;
				_icon		   = icon;
				_helpKeyword   = helpKeyword;
				_description   = description;

				_resource	   = string.Empty;

				// The icon name must match the embedded resource name exactly; a wrong name gives
				// a null stream and the Icon constructor then throws, which also drops this bus.
				using(Stream resource = GetType().Assembly.GetManifestResourceStream(this.IconResourceName))
				{
					_editor = new SingleIconItemListEditor(this, new System.Drawing.Icon(resource));
					resource.Close();
				}

				// The search strings are VISA patterns such as "GPIB?*", which match every
				// resource whose name starts with that bus prefix.
				_resources = ResourceManager.GetLocalManager().FindResources(_searchString);
				foreach (string s in _resources)
					_editor.Items.Add(s);
				// Preselects the first address found. When the search returns an empty array this
				// throws, and the constructor of the outer class then drops this bus.
				this.Value	= this._resources[0];
				// set up converter
				_converter = new ResourceProviderConverter (_resources);

				Init();
			}
			#endregion

			#region overridden properties
			public override string Category
			{
				get
				{
					return Resources.Strings.Category;
				}
			}

			public override string CppExpression
			{
				get
				{
					return CreateExpression();
				}
			}

			public override string CSharpExpression
			{
				get
				{
					return CreateExpression();
				}
			}

			public override System.Drawing.Design.UITypeEditor Editor
			{
				get
				{
					return _editor;
				}
			}

			public override object Value
			{
				get
				{
					return _resource;
				}

				// A null assignment is ignored, so the current address is kept; any other object
				// is stored by its string form.
				set
				{
					if(value != null)
					{
						_resource = value.ToString();
					}
				}
			}

			public override string VbExpression
			{
				get
				{
					return CreateExpression();
				}
			}

			// The value converter
			public override TypeConverter Converter
			{
				get
				{
					return _converter;
				}
			}

			
			public override string Description
			{
				get
				{
					return this._description;
				}
			}

			/// <summary>
			/// This returns the per-bus help keyword passed to the constructor.
			/// </summary>
			public override string HelpKeyword
			{
				get
				{
					return _helpKeyword;
				}
			}

			protected virtual string IconResourceName
			{
				get
				{
					return this._icon;
				}
			}

			public override string Name
			{
				get
				{
					return this._name;
				}
			}

			/// <summary>
			/// Falls back to an empty array so callers never receive null.
			/// </summary>
			public override ICollection Values
			{
				get
				{
					if (_resources != null)
						return _resources;
					else 
						return new string [] {}; 
				}
			}

			/// <summary>
			/// Exclusive values limit the choice to the found addresses; free text cannot be
			/// entered.
			/// </summary>
			public override bool ValuesExclusive
			{
				get
				{
					return true;
				}
			}
			#endregion

			#region private methods
			/// <summary>
			/// The same quoted form serves C++, C# and Visual Basic because all three accept a
			/// double-quoted string literal.
			/// </summary>
			private string CreateExpression()
			{
				return string.Format(Config.ExpFormat, _resource);
			}
			#endregion
			
			private string _searchString;
			private string _icon;
			private string _helpKeyword;

			private string _resource;

			private string[] _resources;
			private ResourceProviderConverter _converter;

			protected SingleIconItemListEditor _editor;
			private string _description;

			private string _name;

			#region ResourceProviderConverter
			/// <summary>
			/// Supplies the property grid with the found addresses as a closed drop-down list.
			/// </summary>
			protected class ResourceProviderConverter : TypeConverter
			{
				private string[] _values = null;

				public ResourceProviderConverter (string[] v)
				{
					_values = v;
				}

				public virtual string[] SampleResources
				{
					get
					{
						return _values;			
					}
				}

                #region TypeConverter overrides

                public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
				{
					return true;
				}

				public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
				{
					return new StandardValuesCollection(SampleResources);
				}

				public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
				{
					return true;
				}

				#endregion		
			}
			#endregion
		}

		#endregion			
	}

}
