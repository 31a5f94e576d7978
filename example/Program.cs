using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;

namespace Talmevel.Aws.Example
{
	/// <summary>
	/// Lists the objects under a prefix of a bucket, then the given tags of an instance.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Runs the example.
		/// </summary>
		/// <param name="args">The bucket, the prefix, the instance id, then the tag names</param>
		/// <returns>0 when done, 2 when the arguments are missing</returns>
		public static async Task<int> Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: <bucket> <prefix> <instance-id> <tag>...");
				return 2;
			}

			// The stored profile here; the instance role on a hosted machine.
			var credentials = AwsHelpers.GetAWSCredentialsFromCurrentMachine();

			using (var s3Client = new AmazonS3Client(credentials))
			{
				foreach (var s3Object in await s3Client.GetObjectsAsync(args[0], args[1], CancellationToken.None))
				{
					Console.WriteLine($"{s3Object} {s3Object.Size}");
				}
			}

			foreach (var tag in await AwsHelpers.GetTagsFromInstanceAsync(credentials, args[2], args.Skip(3)))
			{
				Console.WriteLine($"{tag.Key}={tag.Value}");
			}

			return 0;
		}
	}
}
