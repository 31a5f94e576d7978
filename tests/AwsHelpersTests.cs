/*
 * Each test calls a helper against the loopback servers that the shared AwsStandIn fixture starts,
 * after creating the EC2 instance, bucket or Auto Scaling group it needs there. Instances are made
 * through the SDK in RunTaggedInstance, and groups through the aws CLI, with DescribeGroup reading
 * them back. The "aws" collection runs these tests one at a time on one fixture, so a test that
 * swaps Console.Error, kills the metadata server or rewrites the credentials file leaves that
 * state for the tests after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.S3;
using PutObjectRequest = Amazon.S3.Model.PutObjectRequest;
using Xunit;

namespace Talmevel.Aws.Tests
{
	/// <summary>
	/// The helpers against moto and the instance-metadata stand-in.
	/// </summary>
	[Collection("aws")]
	public class AwsHelpersTests
	{
		/// <summary>
		/// Keys that moto takes.
		/// </summary>
		private static readonly AWSCredentials Credentials = new BasicAWSCredentials("testing", "testing");

		/// <summary>
		/// Constructor for AwsHelpersTests
		/// </summary>
		public AwsHelpersTests(AwsStandIn standIn)
		{
			// xUnit passes the collection's one AwsStandIn, so every test here shares the same
			// servers and credentials file.
			this.standIn = standIn;
		}

		[Fact]
		public async Task GetTagFromInstance_MatchesTheNameIgnoringCase_AndThrowsForAMissingTag()
		{
			var instanceId = await RunTaggedInstance();

			// RunTaggedInstance sets "Name", so "NAME" only matches if case is ignored; "Owner" is
			// never set, and a single-tag lookup of it must throw.
			Assert.Equal("web", AwsHelpers.GetTagFromInstance(Credentials, "us-east-1", instanceId, "NAME"));
			Assert.Throws<KeyNotFoundException>(() => AwsHelpers.GetTagFromInstance(Credentials, "us-east-1", instanceId, "Owner"));
		}

		[Fact]
		public async Task GetTagsFromInstanceAsync_GivesOnlyTheRequestedTagsThatExist()
		{
			var instanceId = await RunTaggedInstance();

			var tags = await AwsHelpers.GetTagsFromInstanceAsync(Credentials, instanceId, new[] { "Name", "Owner" });
			// This overload takes a client instead of credentials; asking only for an absent tag
			// gives an empty result rather than an exception.
			var none = await AwsHelpers.GetTagsFromInstanceAsync(new AmazonEC2Client(Credentials), instanceId, new[] { "Owner" });

			Assert.Equal(new Dictionary<string, string> { ["Name"] = "web" }, tags);
			Assert.Empty(none);
		}

		[Fact]
		public async Task GetObjectsAsync_GivesEveryKeyUnderThePrefixOnce_AndAnEmptySetForAnEmptyPrefix()
		{
			var s3Client = new AmazonS3Client(Credentials);
			await s3Client.PutBucketAsync("objects");
			// The two "logs/" keys that differ only in case should collapse to one entry, and
			// "other/c.txt" lies outside the prefix.
			foreach (var (key, content) in new[] { ("logs/A.TXT", "123456789"), ("logs/a.txt", "12345"), ("logs/sub/b.txt", "12"), ("other/c.txt", "1") })
			{
				await s3Client.PutObjectAsync(new PutObjectRequest { BucketName = "objects", Key = key, ContentBody = content });
			}

			var objects = await s3Client.GetObjectsAsync("objects", "logs/", CancellationToken.None);
			var empty = await s3Client.GetObjectsAsync("objects", "none/", CancellationToken.None);

			// S3 lists "logs/A.TXT" before "logs/a.txt", so the first one's size is kept.
			Assert.Equal(new[] { "logs/A.TXT 9", "logs/sub/b.txt 2" }, objects.Select(o => $"{o} {o.Size}"));
			Assert.Empty(empty);
		}

		[Fact]
		public void ScaleInInstance_TakesTheInstanceOutOfItsGroup_AndLowersTheCapacityOnlyWhenAsked()
		{
			AwsStandIn.Aws("autoscaling create-launch-configuration --launch-configuration-name scale-in --image-id ami-12c6146b --instance-type t2.micro");
			AwsStandIn.Aws("autoscaling create-auto-scaling-group --auto-scaling-group-name scale-in --launch-configuration-name scale-in --min-size 0 --max-size 4 --desired-capacity 2 --availability-zones us-east-1a");
			// DescribeGroup gives the desired capacity first, so skipping it leaves the ids of the
			// two instances that a capacity of 2 launched.
			var instanceIds = DescribeGroup().Skip(1).ToList();

			Assert.True(AwsHelpers.ScaleInInstance(Credentials, "us-east-1", instanceIds[0], false));
			var kept = DescribeGroup();
			Assert.True(AwsHelpers.ScaleInInstance(Credentials, "us-east-1", instanceIds[1], true));
			var lowered = DescribeGroup();

			// Passing false keeps the capacity at 2, while passing true lowers it from 2 to 1.
			Assert.Equal("2", kept[0]);
			Assert.DoesNotContain(instanceIds[0], kept);
			Assert.Equal("1", lowered[0]);
			Assert.DoesNotContain(instanceIds[1], lowered);
		}

		[Fact]
		public void GetSecurityCredential_GivesTheRoleKeys_AndNullWithALogLineWhenTheServiceIsDown()
		{
			var credential = AwsHelpers.GetSecurityCredential();
			// WaitForExit makes sure the port is closed before the second call, and the server
			// stays down for later tests in the collection.
			standIn.Metadata.Kill();
			standIn.Metadata.WaitForExit();
			var error = new StringWriter();
			var standardError = Console.Error;
			// Console.Error is swapped to capture the log line, and the finally block restores it
			// even when the assert fails.
			Console.SetError(error);
			try
			{
				Assert.Null(AwsHelpers.GetSecurityCredential());
			}
			finally
			{
				Console.SetError(standardError);
			}

			Assert.Equal((AwsStandIn.RoleAccessKey, AwsStandIn.RoleSecretKey), (credential.AccessKey, credential.SecretKey));
			Assert.StartsWith("Recorder_FailedToGetSecurityCredential: ", error.ToString());
		}

		[Fact]
		public void GetAWSCredentialsFromCurrentMachine_OffTheHostedInfrastructure_GivesTheStoredProfile()
		{
			// This replaces the empty file made by the fixture with a profile named "default",
			// which StoredProfileAWSCredentials reads when AWS_PROFILE is unset.
			File.WriteAllText(standIn.CredentialsFile, "[default]\naws_access_key_id = PROFILEACCESSKEY\naws_secret_access_key = profile-secret\n");

			var keys = AwsHelpers.GetAWSCredentialsFromCurrentMachine().GetCredentials();

			Assert.Equal(("PROFILEACCESSKEY", "profile-secret"), (keys.AccessKey, keys.SecretKey));
		}

		/// <summary>
		/// Starts an instance tagged Name=web and Role=api.
		/// </summary>
		private static async Task<string> RunTaggedInstance()
		{
			var ec2Client = new AmazonEC2Client(Credentials);
			var response = await ec2Client.RunInstancesAsync(new RunInstancesRequest
			{
				ImageId = "ami-12c6146b",
				MinCount = 1,
				MaxCount = 1,
				TagSpecifications = new List<TagSpecification>
				{
					new TagSpecification { ResourceType = ResourceType.Instance, Tags = new List<Tag> { new Tag("Name", "web"), new Tag("Role", "api") } }
				}
			});
			return response.Reservation.Instances[0].InstanceId;
		}

		/// <summary>
		/// The desired capacity of the group scale-in, then its instances.
		/// </summary>
		private static string[] DescribeGroup()
		{
			// Text output separates the values with whitespace, so a null separator with
			// RemoveEmptyEntries turns "2 i-a i-b" into ["2", "i-a", "i-b"].
			return AwsStandIn.Aws("autoscaling describe-auto-scaling-groups --auto-scaling-group-names scale-in --query \"AutoScalingGroups[0].[DesiredCapacity, Instances[].InstanceId]\"").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// The stand-ins.
		/// </summary>
		private readonly AwsStandIn standIn;
	}
}
