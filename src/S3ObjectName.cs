using System;
using Microsoft.Extensions.Primitives;

namespace Talmevel.Aws
{
	/// <summary>
	/// An object in S3 used for NDA deployment, usually is read from config file.
	/// The atomic file path on S3 consists of two parts, part1.directory name, part2.file name; 
	/// P.S. the file path always begins with '/' so we strip that part off
	/// e.g. "Microsoft Windows Server 2012 R2 with Desired State Configuration Pull Server.template" is 
	/// given, then directory name is : "Microsoft Windows Server 2012 R2 with Desired State Configuration Pull Server.template"
	/// file name : "NA"
	/// Size: -1(Since it is a directory object)
	/// </summary>
	public readonly struct S3ObjectName :
		IComparable<S3ObjectName>,
		IEquatable<S3ObjectName>
	{
		/// <summary>
		/// Constructor for S3ObjectName
		/// </summary>
		/// <param name="directoryName">The directory name, which is the first half of the full S3 object file name</param>
		/// <param name="fileName">The file name, which is the second half of the full S3 object file name</param>
		/// <param name="size">The file size</param>
		public S3ObjectName
		(
			StringSegment directoryName,
			string fileName,
			long size
		)
		{
			// DirectoryName keeps its trailing '/', and it is empty for a key with no '/'.
			DirectoryName = directoryName;
			FileName = fileName;
			Size = size;
		}

		/// <summary>
		/// Compare two S3ObjectName for equality
		/// </summary>
		/// <param name="obj">The other object to be compared with the current one</param>
		/// <returns>Whether the other S3ObjectName is equal to the current one</returns>
		public override bool Equals(object obj)
		{
			// Null and values of any other type are never equal.
			return (obj is S3ObjectName objectName) && Equals(objectName);
		}

		/// <summary>
		/// Compare two S3ObjectName for equality
		/// </summary>
		/// <param name="other">the other object to be compared with the current one</param>
		/// <returns>Whether the other S3ObjectName is equal to the current one</returns>
		public bool Equals(S3ObjectName other)
		{
			// Size is ignored and case is ignored, so "a/B.txt" with size 5 equals "A/b.txt" with
			// size 9. This matches CompareTo, so a SortedSet treats them as one entry.
			return StringSegment.Equals(DirectoryName, other.DirectoryName, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(FileName, other.FileName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Inequality operator overload
		/// </summary>
		/// <param name="lhs">The other object to be compared with the current one</param>
		/// <param name="rhs">The other object to be compared with the current one</param>
		/// <returns>Whether the other S3ObjectName is not equal to the current one</returns>
		public static bool operator !=(S3ObjectName lhs, S3ObjectName rhs)
		{
			return !lhs.Equals(rhs);
		}

		/// <summary>
		/// Equality operator overload
		/// </summary>
		/// <param name="lhs">The other object to be compared with the current one</param>
		/// <param name="rhs">The other object to be compared with the current one</param>
		/// <returns>Whether the other S3ObjectName is equal to the current one</returns>
		public static bool operator ==(S3ObjectName lhs, S3ObjectName rhs)
		{
			return lhs.Equals(rhs);
		}

		/// <summary>
		/// String representation of the S3ObjectName
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// The directory part keeps its trailing slash, so this rebuilds the key, e.g. "logs/"
			// + "a.txt" gives "logs/a.txt".
			return $"{DirectoryName}{FileName}";
		}

		/// <summary>
		/// Compare the current S3ObjectName with the given one. Used for SortedSet implementation
		/// </summary>
		/// <param name="other">The other object being compared with the current object</param>
		/// <returns>-1 the current one is less than the other, 0 equal, 1 the current one is larger than the other</returns>
		public int CompareTo(S3ObjectName other)
		{
			// The directory is compared first, so all entries of a directory sort next to each
			// other. GetDirectory's range query depends on this ordering.
			var comparison = StringSegment.Compare(DirectoryName, other.DirectoryName, StringComparison.OrdinalIgnoreCase);
			if (comparison == 0)
			{
				comparison = string.Compare(FileName, other.FileName, StringComparison.OrdinalIgnoreCase);
			}

			// Only the sign matters, because the value comes straight from the ordinal
			// comparisons.
			return comparison;
		}

		#region Member variables
		/// <summary>
		///  The directory name, the first half of the full S3 object file path name
		/// </summary>
		public readonly StringSegment DirectoryName;

		/// <summary>
		/// The file name, the second half of the full S3 object file path name
		/// </summary>
		public readonly string FileName;

		/// <summary>
		/// The file Size
		/// </summary>
		public readonly long Size;
		#endregion
	}
}
