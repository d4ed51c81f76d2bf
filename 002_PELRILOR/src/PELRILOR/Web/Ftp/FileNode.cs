using System;
using System.Text;
using System.Globalization;
using System.IO;

namespace PELRILOR.Web.Ftp
	{
	/// <summary>
	/// Represents a directory or file on an FTP server.
	/// </summary>
	public abstract class FileNode: IComparable, ICloneable
		{
		#region FileNode: Private Variables

		/// <summary>
		/// Used by ToString with the "n" format. NumberDecimalDigits 0 gives grouping without
		/// decimals, for example 1234567 becomes "1,234,567".
		/// </summary>
		private static readonly NumberFormatInfo numFormat;

		private bool isDir;
		private long size;
		private string filename;
		private string ext;
		private string fullPath;
		private string dirName;
		private DateTime dt;

		#endregion FileNode: Private Variables

		#region FileNode: Public Abstract Methods

		/// <summary>
		/// Deletes the directory or file.
		/// </summary>
		/// <param name="list">The listing data transfer object.</param>
		/// <param name="clientOutput">The TextWriter to use to display messages sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages received from the FTP server.</param>
		public abstract void Delete(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput);

		/// <summary>
		/// Gets the directories under this directory.
		/// </summary>
		/// <param name="list">The listing data transfer object.</param>
		/// <param name="clientOutput">The TextWriter to use to display messages sent to the  FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages received from the FTP server.</param>
		/// <returns></returns>
		public abstract FileNode[] GetDirectories(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput);

		/// <summary>
		/// Gets the files under this directory.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="clientOutput">The TextWriter to use to display messages sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages received from the FTP server.</param>
		/// <returns></returns>
		public abstract FileNode[] GetFiles(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput);

		/// <summary>
		/// Creates an array of FileNode objects that represent the files specifed
		/// in the list argument.
		/// </summary>
		/// <param name="list">The directory list data sent from the FTP LIST command of
		/// the FTP API.</param>
		/// <param name="path">The absolute path of the user when FTP LIST was last called.</param>
		/// <returns>Returns an array of FileNode objects.</returns>
		public abstract FileNode[] FromFtpList(string list, string path);

		/// <summary>
		/// Given a single line in a list, this method parses it into a FileNode.
		/// </summary>
		/// <param name="text">The string to parse.</param>
		/// <param name="absolutePath">The absolute path when this list was requested.</param>
		/// <returns>Returns the parsed FileNode.</returns>
		public abstract FileNode Parse(string text, string absolutePath);

		/// <summary>
		/// Clones this object.
		/// </summary>
		/// <returns>Returns a clone of this object.</returns>
		public abstract object Clone();
		#endregion FileNode: Public Abstract Methods

		#region FileNode: Construction

		/// <summary>
		/// Initializes the object to its default property attributes.
		/// </summary>
		public FileNode()
			{
			// Empty strings rather than null, so ToString and the comparisons never meet a null
			// name or path.
			filename = "";
			fullPath = "";
			isDir = false;
			dt = DateTime.MinValue;
			size = 0;
			dirName = "";
			ext = "";
			}

		/// <summary>
		/// Initializes the FileNode.
		/// </summary>
		/// <param name="name">The name of the file of directory.</param>
		/// <param name="fullname">The absolute path to the file or directory.</param>
		/// <param name="isDirectory">True if a directory.</param>
		/// <param name="lastWriteTime">When this object was last modified.</param>
		/// <param name="length">The length.</param>
		/// <param name="dirName">The directory the file is in.</param>
		/// <param name="ext">The file's extension.</param>
		public FileNode(string name, string fullname, bool isDirectory, DateTime lastWriteTime, long length, string dirName, string ext)
			{
			if (name == null)
				throw new ArgumentNullException("name");

			if (fullname == null)
				throw new ArgumentNullException("fullname");

			if (dirName == null)
				throw new ArgumentNullException("dirName");

			this.filename = name;
			this.fullPath = fullname;
			this.isDir = isDirectory;
			this.dt = lastWriteTime;
			this.size = length;
			this.dirName = dirName;
			// ext is not null-checked and may be null, unlike the other strings.
			this.ext = ext;
			}

		/// <summary>
		/// The copy constructor.
		/// </summary>
		/// <param name="fileNode">The object to copy.</param>
		public FileNode(FileNode fileNode)
			{
			if (fileNode == null)
				throw new ArgumentNullException("fileNode");

			this.dirName = fileNode.dirName;
			this.dt = fileNode.dt;
			this.filename = fileNode.filename;
			this.fullPath = fileNode.fullPath;
			this.isDir = fileNode.isDir;
			this.size = fileNode.size;
			this.ext = fileNode.ext;
			}

		/// <summary>
		/// Performs the static initialization.
		/// </summary>
		static FileNode()
			{
			numFormat = new NumberFormatInfo();
			numFormat.NumberDecimalDigits = 0;
			}

		#endregion FileNode: Construction

		#region FileNode: Public Properties

		/// <summary>
		/// Gets the extension of the file.
		/// </summary>
		public string Extension
			{
			get
				{
				return this.ext;
				}
			}

		/// <summary>
		/// Gets if this is a directory.
		/// </summary>
		public bool IsDirectory
			{
			get
				{
				return this.isDir;
				}
			}

		/// <summary>
		/// Gets the directory name.
		/// </summary>
		public string DirectoryName
			{
			get
				{
				return this.dirName;
				}
			}

		/// <summary>
		/// Gets the name of the file or directory.
		/// </summary>
		public string Name
			{
			get
				{
				return this.filename;
				}
			}

		/// <summary>
		/// Gets the fullpath to the file.
		/// </summary>
		public string FullName
			{
			get
				{
				return this.fullPath;
				}
			}

		/// <summary>
		/// Gets the length of the file.
		/// </summary>
		public long Length
			{
			get
				{
				return this.size;
				}
			}

		/// <summary>
		/// Gets the last modificiation time stamp.
		/// </summary>
		public DateTime LastWriteTime
			{
			get
				{
				return this.dt;
				}
			}

		#endregion FileNode: Public Properties

		#region FileNode: Public Methods

		/// <summary>
		/// Compares two objects and returns an int, like C strcmp.
		/// </summary>
		/// <param name="obj">The object to compare to.</param>
		/// <returns></returns>
		public int CompareTo(object obj)
			{
			FileNode tmp = obj as FileNode;
			if (tmp == null)
				throw new ArgumentException("obj is not of type FileNode.", "obj");

			// Compares this node's name to the other one, so sorting puts names in ascending
			// order. String.CompareTo is culture-sensitive.
			return this.Name.CompareTo(tmp.Name);
			}

		/// <summary>
		/// Determines if the object is equal to another.
		/// </summary>
		/// <param name="obj">The object to compare to.</param>
		/// <returns></returns>
		public override bool Equals(object obj)
			{
			// Equality depends only on FullName, through operator==.
			return obj is FileNode && (this == (FileNode)obj);
			}

		/// <summary>
		/// Gets the hashcode for the object.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
			{
			// From FullName, as Equals is, so equal nodes hash alike.
			return FullName.GetHashCode();
			}

		/// <summary>
		/// Determines if two objects are equal.
		/// </summary>
		/// <param name="lhs">The object to compare against.</param>
		/// <param name="rhs">The object to be compared with.</param>
		/// <returns></returns>
		public static bool operator==(FileNode lhs, FileNode rhs)
			{
			// The casts to object stop these null checks from calling this operator recursively.
			if ((object)lhs == null && (object)rhs == null)
				return true;
			if ((object)lhs == null || (object)rhs == null)
				return false;

			return (lhs.FullName == rhs.FullName);
			}

		/// <summary>
		/// Determines if two objects are not equal.
		/// </summary>
		/// <param name="lhs">The object to compare against.</param>
		/// <param name="rhs">The object to be compared with.</param>
		/// <returns></returns>
		public static bool operator!=(FileNode lhs, FileNode rhs)
			{
			// object.Equals handles nulls and otherwise calls Equals, which uses operator==, so !=
			// is always the negation of ==.
			return !(object.Equals(lhs, rhs));
			}

		/// <summary>
		/// Returns a string representation of this object (same as LIST command).
		/// </summary>
		/// <returns></returns>
		public override string ToString()
			{
			// hh is the 12-hour clock. t keeps only the first letter of the AM/PM designator,
			// which ToLower turns into a or p.
			StringBuilder sb = new StringBuilder(this.LastWriteTime.ToString("MM/dd/yyyy  hh:mmt      ").ToLower());

			if (this.IsDirectory)
				sb = sb.Append("<DIR>          ");
			else
				sb = sb.Append(this.LeftPad(this.Length.ToString("n", numFormat), 14) + " ");

			sb = sb.Append(this.Name);
			return sb.ToString();
			}

		/// <summary>
		/// Left pads the string. A longer value, a number in every caller, is kept whole.
		/// </summary>
		/// <param name="value">The value to be padded.</param>
		/// <param name="length">The length to pad up to.</param>
		/// <returns></returns>
		protected string LeftPad(string value, int length)
			{
			// Adds spaces on the left up to length. For example "1,024" padded to 14 gets 9
			// leading spaces.
			while (value.Length < length)
				value = " " + value;

			return value;
			}

		/// <summary>
		/// Right pads the string.
		/// </summary>
		/// <param name="value">The value to be padded.</param>
		/// <param name="length">The length to pad up to.</param>
		/// <returns></returns>
		protected string RightPad(string value, int length)
			{
			if (value.Length > length)
				value = value.Substring(0, length);

			// Adds spaces on the right up to length. For example "abc" padded to 6 becomes "abc
			// ".
			while (value.Length < length)
				value += " ";

			return value;
			}

		#endregion FileNode: Public Methods

		}
	}
