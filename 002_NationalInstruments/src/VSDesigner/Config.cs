namespace NationalInstruments.VSDesigner
{
	/// <summary>
	/// Base of the per-assembly configuration classes, which hold only constants.
	/// </summary>
	class Config
	{
		protected Config()
		{
		}
	}
}
