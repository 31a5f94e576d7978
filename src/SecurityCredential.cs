namespace Talmevel.Aws
{
	/// <summary>
	/// A set of AWS IAM Credentials used to communicate with the CloudWatch Logging Service.
	/// </summary>
	public class SecurityCredential
	{
		/// <summary>
		/// The Access Key, created on IAM
		/// </summary>
		public string AccessKey { get; }

		/// <summary>
		/// The Secret Key, created on IAM
		/// </summary>
		public string SecretKey { get; }

		/// <summary>
		///  Constructor for Security Credential
		/// </summary>
		/// <param name="accessKey">The Access Key</param>
		/// <param name="secretKey">The Secret Key</param>
		public SecurityCredential(string accessKey, string secretKey) { AccessKey = accessKey; SecretKey = secretKey; }
	}
}
