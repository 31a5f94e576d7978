using System;
using System.Linq;

namespace Talmevel.Log.Application
{
	/// <summary>
	/// Writes the application's events to standard error.
	/// </summary>
	public static class ApplicationLogger
	{
		/// <summary>
		/// Writes one line for the event: its name, its message with the arguments, and the exception when there is one.
		/// </summary>
		/// <param name="eventDefinition">The event</param>
		/// <param name="args">The arguments of the message; the last one is the event's exception, or null</param>
		public static void LogSafe(EventDefinition eventDefinition, params object[] args)
		{
			try
			{
				var exception = args[args.Length - 1] as Exception;
				var message = string.Format(eventDefinition.Message, args.Take(args.Length - 1).ToArray());

				// Only the exception's type and message are written, so each event stays on one line.
				Console.Error.WriteLine(exception == null
					? $"{eventDefinition.Name}: {message}"
					: $"{eventDefinition.Name}: {message} {exception.GetType().FullName}: {exception.Message}");
			}
			catch (Exception)
			{
				// Callers log from their own error paths, so a failure to log must not throw there too.
			}
		}
	}
}
