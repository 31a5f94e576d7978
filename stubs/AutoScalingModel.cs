// Stand-in for the request and response types of AWSSDK.AutoScaling, which no registry here
// serves: only the members that the callers use.
using Amazon.Runtime;

namespace Amazon.AutoScaling.Model
{
	/// <summary>
	/// A request to terminate an instance in its Auto Scaling group.
	/// </summary>
	public class TerminateInstanceInAutoScalingGroupRequest
	{
		/// <summary>
		/// The instance to terminate.
		/// </summary>
		public string InstanceId { get; set; }

		/// <summary>
		/// Whether the group's desired capacity drops by one, rather than a new instance replacing this one.
		/// </summary>
		public bool ShouldDecrementDesiredCapacity { get; set; }
	}

	/// <summary>
	/// The response to a TerminateInstanceInAutoScalingGroupRequest.
	/// </summary>
	public class TerminateInstanceInAutoScalingGroupResponse : AmazonWebServiceResponse
	{
		/// <summary>
		/// The scaling activity that the termination started.
		/// </summary>
		public Activity Activity { get; set; }
	}

	/// <summary>
	/// A scaling activity.
	/// </summary>
	public class Activity
	{
		/// <summary>
		/// The activity's status, in words.
		/// </summary>
		public string StatusMessage { get; set; }
	}
}
