// Stand-in for StoredProfileAWSCredentials, which AWSSDK.Core 4 no longer has: the credentials
// of a stored profile, read through the SDK's CredentialProfileStoreChain.
using System;
using Amazon.Runtime.CredentialManagement;

namespace Amazon.Runtime
{
	/// <summary>
	/// The credentials of the profile named by AWS_PROFILE, else of the profile "default".
	/// </summary>
	public class StoredProfileAWSCredentials : AWSCredentials
	{
		/// <summary>
		/// Reads the profile from the shared credentials file.
		/// </summary>
		/// <exception cref="AmazonClientException">There is no such profile.</exception>
		public StoredProfileAWSCredentials()
		{
			var profileName = Environment.GetEnvironmentVariable("AWS_PROFILE") ?? "default";
			if (!new CredentialProfileStoreChain().TryGetAWSCredentials(profileName, out profileCredentials))
			{
				throw new AmazonClientException("No stored profile named " + profileName + " was found.");
			}
		}

		/// <summary>
		/// Gets the profile's keys.
		/// </summary>
		/// <returns>The profile's keys</returns>
		public override ImmutableCredentials GetCredentials()
		{
			return profileCredentials.GetCredentials();
		}

		/// <summary>
		/// The credentials that the profile describes.
		/// </summary>
		private readonly AWSCredentials profileCredentials;
	}
}
