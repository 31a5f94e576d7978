// Stand-in for the Auto Scaling client of AWSSDK.AutoScaling, which no registry here serves.
// It makes the real call: a Query API POST signed with Signature Version 4 through AWSSDK.Core.
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Amazon.AutoScaling.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Auth;
using Amazon.Util;

namespace Amazon.AutoScaling
{
	/// <summary>
	/// A client of the Auto Scaling service.
	/// </summary>
	public class AmazonAutoScalingClient : IDisposable
	{
		/// <summary>
		/// Constructor for AmazonAutoScalingClient
		/// </summary>
		/// <param name="credentials">The credentials that sign each request</param>
		/// <param name="region">The region of the service</param>
		public AmazonAutoScalingClient(AWSCredentials credentials, RegionEndpoint region)
		{
			this.credentials = credentials;
			this.region = region;
		}

		/// <summary>
		/// Terminates an instance and takes it out of its Auto Scaling group.
		/// </summary>
		/// <param name="request">The instance and whether the group's desired capacity drops</param>
		/// <returns>The response, with the scaling activity that the call started</returns>
		/// <exception cref="AmazonServiceException">The service answered with an error.</exception>
		public async Task<TerminateInstanceInAutoScalingGroupResponse> TerminateInstanceInAutoScalingGroupAsync(TerminateInstanceInAutoScalingGroupRequest request)
		{
			var body = "Action=TerminateInstanceInAutoScalingGroup&Version=2011-01-01"
				+ "&InstanceId=" + AWSSDKUtils.UrlEncode(request.InstanceId, false)
				+ "&ShouldDecrementDesiredCapacity=" + (request.ShouldDecrementDesiredCapacity ? "true" : "false");

			// AWS_ENDPOINT_URL points every client at one endpoint, as the SDK's own clients honour it.
			var endpoint = new Uri(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") ?? $"https://autoscaling.{region.SystemName}.amazonaws.com/");
			var keys = await credentials.GetCredentialsAsync().ConfigureAwait(false);
			var signedAt = DateTime.UtcNow;

			var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
			{
				Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")
			};
			message.Headers.Add("X-Amz-Date", signedAt.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
			if (keys.UseToken)
			{
				message.Headers.Add("X-Amz-Security-Token", keys.Token);
			}

			// The canonical request lists the signed headers sorted by lower-case name, each with the
			// exact value that goes on the wire.
			var headers = new[] { "content-type:" + message.Content.Headers.ContentType, "host:" + endpoint.Authority }
				.Concat(message.Headers.Select(h => h.Key.ToLowerInvariant() + ":" + h.Value.Single()))
				.OrderBy(h => h, StringComparer.Ordinal)
				.ToList();
			var signedHeaders = string.Join(";", headers.Select(h => h.Substring(0, h.IndexOf(':'))));
			var canonicalRequest = $"POST\n{endpoint.AbsolutePath}\n\n{string.Join("\n", headers)}\n\n{signedHeaders}\n{AWSSDKUtils.ToHex(AWS4Signer.ComputeHash(body), true)}";
			var signature = AWS4Signer.ComputeSignature(keys, region.SystemName, signedAt, "autoscaling", signedHeaders, canonicalRequest);
			message.Headers.TryAddWithoutValidation("Authorization", signature.ForAuthorizationHeader);

			using (var reply = await httpClient.SendAsync(message).ConfigureAwait(false))
			{
				var document = XDocument.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false));
				string Read(string name) => document.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

				if (!reply.IsSuccessStatusCode)
				{
					throw new AmazonServiceException(Read("Message"), ErrorType.Unknown, Read("Code"), Read("RequestId"), reply.StatusCode);
				}

				return new TerminateInstanceInAutoScalingGroupResponse
				{
					HttpStatusCode = reply.StatusCode,
					Activity = new Activity { StatusMessage = Read("StatusMessage") }
				};
			}
		}

		/// <summary>
		/// Releases the client's HTTP connections.
		/// </summary>
		public void Dispose()
		{
			httpClient.Dispose();
		}

		#region Member variables
		/// <summary>
		/// The credentials that sign each request.
		/// </summary>
		private readonly AWSCredentials credentials;

		/// <summary>
		/// The region of the service, also the region of the signature.
		/// </summary>
		private readonly RegionEndpoint region;

		/// <summary>
		/// The HTTP client of the calls.
		/// </summary>
		private readonly HttpClient httpClient = new HttpClient();
		#endregion
	}
}
