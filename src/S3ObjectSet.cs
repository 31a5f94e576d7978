using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.S3.Model;
using Microsoft.Extensions.Primitives;

namespace Talmevel.Aws
{
	/// <summary>
	/// A representation of the Talmevel files on S3, used to compare with the files on the local disk.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Count = {Count}")]
	public sealed class S3ObjectSet : IEnumerable<S3ObjectName>
	{
		/// <summary>
		/// A view from GetDirectory stays backed by the parent's set, so adds through it reach the
		/// parent, and keys outside its range throw.
		/// </summary>
		private S3ObjectSet
		(
			SortedSet<S3ObjectName> objectNames,
			HashSet<StringSegment> directoryNames
		)
		{
			innerSet = objectNames;
			this.directoryNames = directoryNames;
		}

		/// <summary>
		/// Default constructor for S3ObjectSet
		/// </summary>
		public S3ObjectSet()
		{ }

		/// <summary>
		/// Add an S3Object(s3Bucket, s3object)
		/// </summary>
		/// <param name="s3Object">The current S3 object being added</param>
		public void Add(S3Object s3Object)
		{
			// Reuses the directory segment already stored for this directory, so entries in one
			// directory share one backing string.
			var tmpObjectName = this.ConvertToObjectName(s3Object.Key, s3Object.Size ?? 0);

			var directoryName = tmpObjectName.DirectoryName;
			this.directoryNames.Add(directoryName);

			// If an equal entry ignoring case is already present, this add is ignored and the
			// first object's size is kept.
			this.innerSet.Add(new S3ObjectName(directoryName, tmpObjectName.FileName, tmpObjectName.Size));
		}

		/// <summary>
		///  Size of the inner set
		/// </summary>
		public int Count => this.innerSet.Count;

		/// <summary>
		/// Gets an object name with a specified key
		/// </summary>
		/// <param name="key">The key of the object</param>
		/// <returns>The object associated with the key, the default value if not found </returns>
		public S3ObjectName this[string key] => innerSet.FirstOrDefault(r => r.Equals(ConvertToObjectName(key)));

		/// <summary>
		/// Gets the S3ObjectSet for the given directory
		/// </summary>
		/// <param name="path">The directory of which to filter results</param>
		/// <returns>S3ObjectSet object of objects in the directory </returns>
		public S3ObjectSet GetDirectory(string path)
		{
			return new S3ObjectSet
			(
				// This method does a strong binary search on the result set
				this.innerSet.GetViewBetween
				(
					new S3ObjectName(path, string.Empty, 0),
					new S3ObjectName(path + "\u007F", string.Empty, 0)
				),
				new HashSet<StringSegment>(this.directoryNames)
			);
		}

		/// <summary>
		/// Checks wether the object set contains a certain key
		/// </summary>
		/// <param name="key">The key to check</param>
		/// <returns>True if the key is present, false otherwise</returns>
		public bool ContainsKey(string key)
		{
			return TryGetValue(key, out _);
		}

		/// <summary>
		/// Tries to get a value and returns whether it is present
		/// </summary>
		/// <param name="key">The S3Object Key</param>
		/// <param name="value">The S3Object Value</param>
		/// <returns>True when the key is present, false when it is not</returns>
		public bool TryGetValue(string key, out S3ObjectName value)
		{
			bool found = false;

			// The lookup uses size 0, which the comparison ignores, so a stored entry of any size
			// matches.
			var objectName = ConvertToObjectName(key);
			if (innerSet.Contains(objectName))
			{
				found = true;
			}

			// The stored entry is fetched to get its real size, and default(S3ObjectName) is
			// returned when it is absent.
			value = innerSet.FirstOrDefault(r => r.Equals(objectName));
			return found;
		}

		private S3ObjectName ConvertToObjectName(string key, long size = 0)
		{
			// This is the index just past the last '/', or 0 if there is none. "a/b/c.txt" gives
			// 4, so the directory is "a/b/" and the file is "c.txt". "c.txt" gives an empty
			// directory, and "a/" gives an empty file name.
			var lastSlashIndex = key.LastIndexOf('/') + 1;
			var directoryName = new StringSegment(key, 0, lastSlashIndex);

			// This lookup uses StringSegment's default ordinal equality, so case matters here,
			// unlike in the set's own comparison.
			if (this.directoryNames.Contains(directoryName))
			{
				directoryName = this.directoryNames.FirstOrDefault(r => r.Equals(directoryName));
			}

			return new S3ObjectName(directoryName, key.Substring(lastSlashIndex), size);
		}

		/// <summary>
		/// Equivalent to multiple Add()'s.  Adds a range of S3Objects to the S3ObjectSet
		/// </summary>
		/// <param name="enumerable">An enumeration of S3Objects to add to the set</param>
		public void AddRange(IEnumerable<S3Object> enumerable)
		{
			foreach (var s3Object in enumerable)
			{
				Add(s3Object);
			}
		}

		/// <summary>
		/// Enumerates through the elements of the innerSet
		/// </summary>
		/// <returns>The enumerator for the innerSet</returns>
		public IEnumerator<S3ObjectName> GetEnumerator()
		{
			return innerSet.GetEnumerator();
		}

		/// <summary>
		/// Enumerates through the elements of the innerSet
		/// </summary>
		/// <returns>The enumerator for the innerSet</returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<S3ObjectName>)innerSet).GetEnumerator();
		}

		#region Member variables
		/// <summary>
		/// The object names of the set, kept sorted by directory name and file name.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.RootHidden)]
		private readonly SortedSet<S3ObjectName> innerSet = new SortedSet<S3ObjectName>();

		/// <summary>
		/// Directory segments seen so far, kept so that entries can share a single backing string
		/// per directory.
		/// </summary>
		private readonly HashSet<StringSegment> directoryNames = new HashSet<StringSegment>();
		#endregion
	}
}
