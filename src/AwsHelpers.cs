using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.AutoScaling;
using Amazon.AutoScaling.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Talmevel.Cloud.Common;
using Talmevel.Log.Application;
using Talmevel.Settings;
using Filter = Amazon.EC2.Model.Filter;

namespace Talmevel.Aws
{
	/// <summary>
	/// Helper methods to run Aws operations.
	/// </summary>
	public static class AwsHelpers
	{
		/// <summary>
		/// Sets the SDK up once for every helper below.
		/// </summary>
		static AwsHelpers()
		{
			// SDK v4 leaves empty lists null, and this code counts on empty lists as v3 gave them.
			AWSConfigs.InitializeCollections = true;
		}

		/// <summary>
		/// Gets the tag from instance.
		/// </summary>
		/// <param name="credentials">The credentials.</param>
		/// <param name="region">The region.</param>
		/// <param name="instanceID">The instance identifier.</param>
		/// <param name="tagName">Name of the tag.</param>
		/// <returns>The value of the requested tag</returns>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException"></exception>
		public static string GetTagFromInstance(AWSCredentials credentials, string region, string instanceID, string tagName)
		{
			// Asks for exactly one instance, so only the first reservation's first instance is
			// inspected below.
			var request = new DescribeInstancesRequest
			{
				InstanceIds = new List<string>
				{
					instanceID
				}
			};

			// The region is resolved by system name, e.g. "us-east-1", and the call blocks until
			// the response arrives.
			var response = new AmazonEC2Client(credentials, RegionEndpoint.GetBySystemName(region)).DescribeInstancesAsync(request).Result;

			// If no reservation or instance comes back, control falls through to the exception
			// below instead of returning null.
			if (response != null && response.Reservations.Any() && response.Reservations.First().Instances.Any())
			{
				foreach (var tag in response.Reservations.First().Instances.First().Tags)
				{
					// Tag keys match ignoring case, and the first matching tag wins.
					if (tag.Key.Equals(tagName, StringComparison.InvariantCultureIgnoreCase))
					{
						return tag.Value;
					}
				}
			}

			// Thrown both when the instance has no such tag and when no instance came back.
			throw new KeyNotFoundException(tagName + " not found on instance: $" + instanceID);
		}

		/// <summary>
		/// Gets the tags of an instance
		/// </summary>
		/// <param name="credentials">The credentials.</param>
		/// <param name="instanceID">The instance identifier.</param>
		/// <param name="tagNames">An IEnumerable of tag names to get the values of</param>
		/// <returns> A dictionary of tag names and values for tags (if they exist) on the given instance</returns>
		public static async Task<Dictionary<string, string>> GetTagsFromInstanceAsync(AWSCredentials credentials, string instanceID, IEnumerable<string> tagNames)
		{
			// No region is given, so the client takes its region from the SDK's default
			// resolution.
			return await GetTagsFromInstanceAsync(new AmazonEC2Client(credentials), instanceID, tagNames);
		}

		/// <summary>
		/// Gets the tags of an instance
		/// </summary>
		/// <param name="ec2Client">The ec2 client</param>
		/// <param name="instanceID">The instance identifier.</param>
		/// <param name="tagNames">An IEnumerable of tag names to get the values of</param>
		/// <returns> A dictionary of tag names and values for tags (if they exist) on the given instance</returns>
		public static async Task<Dictionary<string, string>> GetTagsFromInstanceAsync(AmazonEC2Client ec2Client, string instanceID, IEnumerable<string> tagNames)
		{
			// Both filters must match, so only tags on this instance whose key is in tagNames come
			// back. Requested names with no tag are just absent from the result.
			var request = new DescribeTagsRequest
			{
				Filters = new List<Filter>
				{
					new Filter
					{
						Name = "resource-id",
						Values = new List<string> { instanceID }
					},
					new Filter
					{
						Name = "key",
						Values = new List<string>(tagNames)
					}
				}
			};

			var response = await ec2Client.DescribeTagsAsync(request);

			var dict = new Dictionary<string, string>();

			if (response != null && response.Tags.Any())
			{
				foreach (var tag in response.Tags)
				{
					// Keys keep the casing returned by the service and the dictionary compares
					// them case-sensitively, unlike GetTagFromInstance.
					dict.Add(tag.Key, tag.Value);
				}
			}

			return dict;
		}

		/// <summary>
		/// Gets the security credential, returns null if there is any error.
		/// We would use InstanceProfileAWSCredentials, which will give you a rolled AccessKey and Secret key.
		/// When this function is called with NDA insfrastructure, it automatically gets this instance's role
		/// </summary>
		/// <returns></returns>
		public static SecurityCredential GetSecurityCredential()
		{
			// Stays null if anything below throws, so callers must handle a null result.
			SecurityCredential credential = null;
			try
			{
				var credentials = new InstanceProfileAWSCredentials();
				if (credentials != null)
				{
					// Any exception while fetching the credentials is logged below and turns into
					// a null result.
					var immutableCredentials = credentials.GetCredentials();
					credential = new SecurityCredential(immutableCredentials.AccessKey, immutableCredentials.SecretKey);
				}
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogSafe(EventDefinition.Recorder_FailedToGetSecurityCredential, ex);
			}

			return credential;
		}

		/// <summary>
		/// Gets AWSCredentials based on the current environment
		/// </summary>
		/// <returns>The AWSCredentials</returns>
		public static AWSCredentials GetAWSCredentialsFromCurrentMachine()
		{
			// Hosted machines use the instance role; any other machine reads a stored local
			// profile.
			return SettingsProvider<Cloud.Common.Settings>.Default.IsTalmevelHosted ? (AWSCredentials) new InstanceProfileAWSCredentials() : new StoredProfileAWSCredentials();
		}

		/// <summary>
		/// Scales in instance.
		/// </summary>
		/// <param name="credentials">The credentials.</param>
		/// <param name="region">The region.</param>
		/// <param name="instanceId">The instance identifier.</param>
		/// <param name="shouldDecrementCapacity">if set to <c>true</c> the desired capacity of the group is decremented.</param>
		/// <returns> Whether the call was successful</returns>
		public static bool ScaleInInstance(AWSCredentials credentials, string region, string instanceId, bool shouldDecrementCapacity)
		{
			var terminateResponse = TerminateInstanceInAutoScalingGroup(credentials, region, instanceId, shouldDecrementCapacity);
			// Any 2xx status counts as success, e.g. 200 / 100 == 2, while 400 / 100 == 4.
			var success = (int)terminateResponse.HttpStatusCode / 100 == 2;

			if (!success)
			{
				// A non-2xx response is logged and reported as false rather than thrown.
				ApplicationLogger.LogSafe(EventDefinition.AWS_ScaleInInstance_Error, instanceId, region, terminateResponse.HttpStatusCode, terminateResponse.Activity.StatusMessage, (Exception)null);
			}

			return success;
		}

		/// <summary>
		/// This method gets all objects in a bucket under the given prefix and returns 
		/// an object set which contains the key and size of each object
		/// </summary>
		/// <param name="s3Client">
		/// An S3 client configured for the region in which the object is stored. All of its methods
		/// are thread safe, so a cached copy is okay.
		/// </param>
		/// <param name="bucketName">The name of the bucket</param>
		/// <param name="prefix">The file or directory prefix in the bucket</param>
		/// <param name="token">The cancellation token</param>
		/// <returns>
		/// If a single file is passed in a one element list with that file name, if a directory is passed
		/// returns all the files under that directory
		/// </returns>
		public static async Task<S3ObjectSet> GetObjectsAsync
		(
			this IAmazonS3 s3Client,
			string bucketName,
			string prefix,
			CancellationToken token
		)
		{
			var result = new S3ObjectSet();
			string continuationToken = null;

			ListObjectsV2Response response;
			// Each response holds at most one page of keys (up to 1000), so this loops until a
			// page says it is not truncated.
			do
			{
				var request = new ListObjectsV2Request()
				{
					BucketName = bucketName,
					Prefix = prefix,
					ContinuationToken = continuationToken
				};

				response = await s3Client.ListObjectsV2Async(request, token);
				// Keys from every page go into one set, and a key equal to an earlier one ignoring
				// case is dropped.
				result.AddRange(response.S3Objects);

				// The next request must carry this token, or it would return the first page again.
				continuationToken = response.NextContinuationToken;
			} while (response.IsTruncated == true);

			return result;
		}

		/// <summary>
		///  Remove the instance from ASG
		/// </summary>
		/// <returns>The response of the request to terminate the instance in the Auto Scaling Group</returns>
		private static TerminateInstanceInAutoScalingGroupResponse TerminateInstanceInAutoScalingGroup(AWSCredentials credentials, string region, string instanceId, bool shouldDecrementCapacity)
		{
			// The client is disposed only after the blocking wait below has returned the response.
			using (var autoScaling = new AmazonAutoScalingClient(credentials, RegionEndpoint.GetBySystemName(region)))
			{
				// GetAwaiter().GetResult() rethrows the original exception rather than wrapping it
				// in an AggregateException.
				return autoScaling.TerminateInstanceInAutoScalingGroupAsync(new TerminateInstanceInAutoScalingGroupRequest
				{
					InstanceId = instanceId,
					ShouldDecrementDesiredCapacity = shouldDecrementCapacity
				}).GetAwaiter()
				  .GetResult();
			}
		}
	}
}
