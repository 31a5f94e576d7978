using System.IO;
using System.Xml.Serialization;

namespace Talmevel.Settings
{
	/// <summary>
	/// Provides the settings of type <typeparamref name="T"/>, read once from a settings file.
	/// </summary>
	/// <typeparam name="T">The settings type, which names the file.</typeparam>
	public static class SettingsProvider<T> where T : new()
	{
		/// <summary>
		/// The settings from the file named after <typeparamref name="T"/>, e.g. Talmevel.Cloud.Common.Settings.xml,
		/// beside the assembly that defines it; a new <typeparamref name="T"/> when there is no such file.
		/// </summary>
		public static T Default { get; } = Load();

		/// <summary>
		/// Reads the settings file.
		/// </summary>
		/// <returns>The settings read, or the defaults of <typeparamref name="T"/>.</returns>
		private static T Load()
		{
			// The file ships beside the assembly rather than in the working directory, so the
			// settings do not depend on where the process was started.
			var path = Path.Combine(Path.GetDirectoryName(typeof(T).Assembly.Location), typeof(T).FullName + ".xml");
			if (!File.Exists(path))
			{
				return new T();
			}

			using (var stream = File.OpenRead(path))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
			}
		}
	}
}
