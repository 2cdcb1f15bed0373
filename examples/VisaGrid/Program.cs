// Does the IDE's part for the VISA address provider: a property grid that shows the provider, one
// row a bus, and beside it the C#, VB and C++ expressions of the address last chosen.
using System;
using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.ParameterAssistant;
using NationalInstruments.ParameterAssistant.VisaProviders;

static class Program
{
	[STAThread]
	static void Main()
	{
		Form form = new Form();
		form.Text = "VISA addresses";
		form.ClientSize = new Size(640, 320);

		TextBox code = new TextBox();
		code.Multiline = true;
		code.ReadOnly = true;
		code.Dock = DockStyle.Right;
		code.Width = 260;

		PropertyGrid grid = new PropertyGrid();
		grid.Dock = DockStyle.Fill;
		grid.PropertyValueChanged += delegate(object sender, PropertyValueChangedEventArgs e)
		{
			ItemListProvider row = ((ItemListProvider.ItemDescriptor)e.ChangedItem.PropertyDescriptor).Provider;
			code.Text = "C#:  " + row.CSharpExpression + "\r\nVB:  " + row.VbExpression + "\r\nC++: " + row.CppExpression;
		};
		grid.SelectedObject = new VisaResourcesProvider();

		form.Controls.Add(grid);
		form.Controls.Add(code);
		Application.Run(form);
	}
}
