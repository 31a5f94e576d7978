using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Talmevel.Aws.Tests
{
	/// <summary>
	/// Starts moto (for EC2, S3 and Auto Scaling) and the instance-metadata stand-in on loopback, and
	/// points the SDK at them before any SDK call, so nothing leaves the machine.
	/// </summary>
	public sealed class AwsStandIn : IDisposable
	{
		/// <summary>
		/// The keys that the instance-metadata stand-in hands out as the instance role's.
		/// </summary>
		public const string RoleAccessKey = "ROLEACCESSKEY", RoleSecretKey = "role-secret";

		/// <summary>
		/// Starts both servers and waits until they listen.
		/// </summary>
		public AwsStandIn()
		{
			int motoPort = FreePort(), metadataPort = FreePort();
			Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", $"http://127.0.0.1:{motoPort}");
			Environment.SetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT", $"http://127.0.0.1:{metadataPort}/");
			Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
			Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
			Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
			// The SDK takes this path once per process, and only if the file exists then; a test writes its profiles.
			File.WriteAllText(CredentialsFile, string.Empty);
			Environment.SetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE", CredentialsFile);

			moto = Start($"-m moto.server -H 127.0.0.1 -p {motoPort}", motoPort);
			Metadata = Start($"instance_metadata.py {metadataPort}", metadataPort);
		}

		/// <summary>
		/// The shared credentials file that the SDK reads.
		/// </summary>
		public string CredentialsFile { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".credentials");

		/// <summary>
		/// The instance-metadata stand-in, which a test may stop.
		/// </summary>
		public Process Metadata { get; }

		/// <summary>
		/// Runs the aws CLI against moto.
		/// </summary>
		/// <param name="arguments">The CLI's arguments, without the region</param>
		/// <returns>What the CLI printed, trimmed</returns>
		public static string Aws(string arguments)
		{
			var info = new ProcessStartInfo("aws", arguments + " --region us-east-1 --output text") { RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(info))
			{
				var output = process.StandardOutput.ReadToEnd();
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, $"aws {arguments}: {error}");
				return output.Trim();
			}
		}

		/// <summary>
		/// Stops both servers.
		/// </summary>
		public void Dispose()
		{
			moto.Kill(true);
			Metadata.Kill(true);
			File.Delete(CredentialsFile);
		}

		/// <summary>
		/// Starts a Python server, with the role's keys as its own, and waits up to a minute for it to listen on its port.
		/// </summary>
		private static Process Start(string arguments, int port)
		{
			var info = new ProcessStartInfo("python3", arguments) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
			// The metadata stand-in hands these out; moto takes any keys.
			info.Environment["AWS_ACCESS_KEY_ID"] = RoleAccessKey;
			info.Environment["AWS_SECRET_ACCESS_KEY"] = RoleSecretKey;
			var process = Process.Start(info);
			// The servers log every request; reading their output keeps their pipes from filling.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < TimeSpan.FromMinutes(1) && !process.HasExited; Thread.Sleep(200))
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
					{
						return process;
					}
				}
				catch (SocketException)
				{
				}
			}

			throw new InvalidOperationException($"python3 {arguments} did not start listening.");
		}

		/// <summary>
		/// A loopback port that nothing listens on.
		/// </summary>
		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// The moto server.
		/// </summary>
		private readonly Process moto;
	}

	/// <summary>
	/// The tests that share the stand-ins; they run one at a time, since they change the process's environment.
	/// </summary>
	[CollectionDefinition("aws")]
	public class AwsCollection : ICollectionFixture<AwsStandIn>
	{
	}
}
