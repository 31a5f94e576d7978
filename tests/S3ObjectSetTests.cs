using System.Linq;
using Amazon.S3.Model;
using Xunit;

namespace Talmevel.Aws.Tests
{
	/// <summary>
	/// S3ObjectSet's lookups and views, which ignore case.
	/// </summary>
	public class S3ObjectSetTests
	{
		/// <summary>
		/// A set of keys in nested directories, in a directory whose name starts the same, and at the root.
		/// </summary>
		private static S3ObjectSet MakeSet()
		{
			var set = new S3ObjectSet();
			set.AddRange(new[] { "a/b/c.txt", "a/d.txt", "ab/e.txt", "x.txt" }.Select((key, i) => new S3Object { Key = key, Size = i + 1 }));
			return set;
		}

		[Fact]
		public void Lookups_IgnoreCase()
		{
			var set = MakeSet();

			Assert.Equal(2, set["A/D.TXT"].Size);
			Assert.True(set.TryGetValue("A/B/C.TXT", out var value));
			Assert.Equal(1, value.Size);
			Assert.True(set.ContainsKey("AB/e.txt"));
			Assert.False(set.ContainsKey("a/e.txt"));
		}

		[Fact]
		public void Enumeration_SortsByDirectoryThenFileName()
		{
			Assert.Equal(new[] { "x.txt", "a/d.txt", "a/b/c.txt", "ab/e.txt" }, MakeSet().Select(o => o.ToString()));
		}

		[Fact]
		public void GetDirectory_HoldsThatDirectoryAndThoseUnderIt_AndNothingElse()
		{
			var directory = MakeSet().GetDirectory("A/");

			Assert.Equal(new[] { "a/d.txt", "a/b/c.txt" }, directory.Select(o => o.ToString()));
			Assert.True(directory.ContainsKey("a/b/C.txt"));
			Assert.False(directory.ContainsKey("ab/e.txt"));
		}
	}
}
