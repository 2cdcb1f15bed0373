/*
 * Tests for VisaResourcesProvider that feed it addresses through the environment variable named by
 * VisaResourceManager.Setting and then inspect it through TypeDescriptor. They check which bus
 * rows appear and in what order, what each row offers, and the quoted expression after an address
 * is chosen. They also check the supported assembly and the names and descriptions read from
 * resources.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using NationalInstruments.ParameterAssistant;
using NationalInstruments.ParameterAssistant.VisaProviders;
using Xunit;
using VisaResourceManager = NationalInstruments.VisaNS.ResourceManager;

public class VisaProvidersTests
{
	static PropertyDescriptorCollection Rows(string addresses, out VisaResourcesProvider provider)
	{
		// The variable is set before the provider is built, and it is process-wide. Passing null
		// removes it, which is the empty case the first test ends with.
		Environment.SetEnvironmentVariable(VisaResourceManager.Setting, addresses);
		provider = new VisaResourcesProvider();
		return TypeDescriptor.GetProperties(provider);
	}

	[Fact]
	public void ListsOnlyTheBusesThatHaveAddressesInBusOrder()
	{
		VisaResourcesProvider provider;
		// Expected rows are Serial, GPIB and USB, so the TCPIP address adds no row. The serial
		// entry keeps its lower case but loses its leading space, giving asrl1::INSTR.
		PropertyDescriptorCollection rows = Rows("USB0::0x1234::0x5678::SN1::INSTR;GPIB0::5::INSTR; asrl1::INSTR;TCPIP0::host::INSTR;GPIB0::7::INSTR", out provider);

		Assert.Equal(new[] {"Serial", "GPIB", "USB"}, rows.Cast<PropertyDescriptor>().Select(r => r.Name));
		Assert.Equal(new[] {"GPIB0::5::INSTR", "GPIB0::7::INSTR"}, rows["GPIB"].Converter.GetStandardValues().Cast<string>());
		Assert.Equal(new[] {"asrl1::INSTR"}, ((SingleIconItemListEditor)rows["Serial"].GetEditor(typeof(UITypeEditor))).Items.Cast<string>());
		// With no addresses set, the provider exposes no rows.
		Assert.Empty(Rows(null, out provider));
	}

	[Fact]
	public void ChoosingAnAddressGivesItQuotedInEveryLanguage()
	{
		VisaResourcesProvider provider;
		PropertyDescriptor row = Rows("GPIB0::5::INSTR;GPIB0::7::INSTR", out provider)["GPIB"];
		ItemListProvider bus = ((ItemListProvider.ItemDescriptor)row).Provider;
		// Before any choice, the bus quotes its first address.
		Assert.Equal("\"GPIB0::5::INSTR\"", bus.CSharpExpression);

		// Chooses GPIB0::7::INSTR. The null set that follows leaves that choice in place, as the
		// next assertion shows.
		row.SetValue(provider, row.Converter.GetStandardValues().Cast<object>().Last());
		row.SetValue(provider, null);

		Assert.Equal("GPIB0::7::INSTR", row.GetValue(provider));
		Assert.Equal(new[] {"\"GPIB0::7::INSTR\"", "\"GPIB0::7::INSTR\"", "\"GPIB0::7::INSTR\""}, new[] {bus.CppExpression, bus.CSharpExpression, bus.VbExpression});
	}

	[Fact]
	public void NamesTheVisaAssemblyAndShowsTheResourceStrings()
	{
		VisaResourcesProvider provider;
		PropertyDescriptor row = Rows("PXI0::3::INSTR", out provider)["PXI"];
		// Expected texts come from the provider assembly's own resources, so the test follows the
		// resource contents.
		System.Resources.ResourceManager strings = new System.Resources.ResourceManager("NationalInstruments.ParameterAssistant.VisaProviders.Resources", typeof(VisaResourcesProvider).Assembly);

		Assert.Equal("NationalInstruments.VisaNS", provider.GetSupportedAssemblies().Single().Name);
		// Both the provider and the PXI row use the shared Category key.
		Assert.Equal(new[] {"VisaProvider_Name", "VisaProvider_Description", "Category", "PxiProvider_Name", "PxiProvider_Description", "Category"}.Select(strings.GetString),
			new[] {provider.Name, provider.Description, provider.Category, row.Name, row.Description, row.Category});
	}
}
