namespace Talmevel.Log.Application
{
	/// <summary>
	/// An event that the application logs, with the text of its message.
	/// </summary>
	public sealed class EventDefinition
	{
		/// <summary>
		/// The instance role's credentials could not be read from the instance metadata.
		/// </summary>
		public static readonly EventDefinition Recorder_FailedToGetSecurityCredential = new EventDefinition(nameof(Recorder_FailedToGetSecurityCredential), "Failed to get the security credential of the instance role.");

		/// <summary>
		/// An instance could not be taken out of its Auto Scaling group. Arguments: instance id, region, status code, status message.
		/// </summary>
		public static readonly EventDefinition AWS_ScaleInInstance_Error = new EventDefinition(nameof(AWS_ScaleInInstance_Error), "Failed to scale in instance {0} in region {1}: {2} {3}");

		/// <summary>
		/// Constructor for EventDefinition
		/// </summary>
		/// <param name="name">The name of the event</param>
		/// <param name="message">The message, a composite format string of the event's arguments</param>
		private EventDefinition(string name, string message)
		{
			Name = name;
			Message = message;
		}

		/// <summary>
		/// The name of the event
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The message, a composite format string of the event's arguments
		/// </summary>
		public string Message { get; }
	}
}
