namespace Talmevel.Cloud.Common
{
	/// <summary>
	/// Settings of the machine the code runs on, read through SettingsProvider.
	/// </summary>
	public class Settings
	{
		/// <summary>
		/// Whether this machine is an instance of the Talmevel infrastructure, and so has an instance role.
		/// </summary>
		public bool IsTalmevelHosted { get; set; }
	}
}
