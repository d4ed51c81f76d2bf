namespace PELRILOR.Web.Ftp {
	using System;
	using System.Text;
	using System.Collections;
	using System.Globalization;
	using System.IO;

	/// <summary>
	/// Files and directories that are stored on a Windows-based FTP server.
	/// </summary>
	/// <remarks>
	/// Extensions can be sorted and filtered.
	/// </remarks>
	public class WindowsFileNode : FileNode {
		private static readonly NumberFormatInfo numFormat;

		/// <summary>
		/// Constructs a WindowsFileNode with the given parameters
		/// </summary>
		/// <param name="name">Name of the file or directory</param>
		/// <param name="fullname">The full path and name associated with the file or directory</param>
		/// <param name="isDirectory">Whether or not the file or directory is a directory</param>
		/// <param name="ext">The extension of the file or directory</param>
		/// <param name="lastWriteTime">The time the file or directory was last satisfactorily changed</param>
		/// <param name="length">The length of the file or 0 for a directory</param>
		/// <param name="dirName">The name of the directory in which the file or directory resides</param>
		public WindowsFileNode(string name, string fullname, bool isDirectory, string ext, DateTime lastWriteTime, long length, string dirName) : base(name, fullname, isDirectory, lastWriteTime, length, dirName, ext) { }

		/// <summary>
		/// Constructs a WindowsFileNode with no data
		/// </summary>
		public WindowsFileNode() {
		}

		/// <summary>
		/// Constructs a copy of the given WindowsFileNode object.
		/// </summary>
		/// <param name="node">
		/// WindowsFileNode to copy the values from into a new object.
		/// </param>
		public WindowsFileNode(WindowsFileNode node) : base(node) {
		}

		/// <summary>
		/// Static constructor
		/// </summary>
		static WindowsFileNode() {
			numFormat = new NumberFormatInfo();
			// Zero decimal digits makes the "n" format print sizes with group separators but no
			// fraction, e.g. 39316 as "39,316".
			numFormat.NumberDecimalDigits = 0;
		}

		/// <summary>
		/// Parses a line of a list as a WindowsFileNode.  This method can be used to
		/// convert a line of a Windows based FTP server file list to a WindowsFileNode.
		/// </summary>
		/// <param name="text">A text containing the file or directory list from a Windows server</param>
		/// <param name="absolutePath">The absolute in the path to the file</param>
		/// <returns>A WindowsFileNode object that conforms to the format of a file or directory list from a Windows FTP server.</returns>
		/// <exception cref="FormatException">
		/// Thrown when <i>text</i> was not a recognized file (or other Windows object) list format
		/// and a cast from the server returned an error.
		/// </exception>
		public override FileNode Parse(string text, string absolutePath) {
			/*
			  The list is expected in the format:
				07-26-01  10:55AM      <DIR>          Sample Folder
				02-09-95  02:51PM               39316 SETUP._EX
				02-09-95  02:51PM               29663 SETUP._TX
				02-09-95  02:51PM               12483 SETUP.EXE
			 */

			try {
				string ext = "";
				string month;
				string day;
				string year;
				string hour;
				string minutes;
				string amPm;
				bool isDirectory;
				long size = 0;

				if (text.Split(' ').Length < 6) {
					throw new ApplicationException();
				}

				string restText; // Remaining text in the FTP node listing

				// Get the date...
				restText = text;

				// Fixed columns of "MM-dd-yy  hh:mmTT": month at 0, day at 3, year at 6, hour at
				// 10, minutes at 13, AM/PM at 15; shorter or shifted lines throw and become
				// FormatException.
				month = restText.Substring(0, 2);
				day = restText.Substring(3, 2);
				year = restText.Substring(6, 2);
				hour = restText.Substring(10, 2);
				minutes = restText.Substring(13, 2);
				amPm = restText.Substring(15, 2);
				restText = restText.Substring(17);

				while (restText.StartsWith(" ")) {
					restText = restText.Substring(1);
				}

				// Get the size (if not a folder)
				if (restText.StartsWith("<DIR>")) { // Directory
					isDirectory = true;
					size = 0;
					restText = restText.Substring(5);
				} else { // File
					isDirectory = false;
					size = long.Parse(restText.Split(' ')[0]);
					restText = restText.Substring(restText.Split(' ')[0].Length);
				}

				while (restText.StartsWith(" ")) {
					restText = restText.Substring(1);
				}

				string name = restText;

				// As in UnixFileNode, a file's extension is its name from the first dot on.
				if (!isDirectory && name.IndexOf(".") >= 0) {
					ext = name.Substring(name.IndexOf("."));
				}

				// Two-digit years below 70 count as 20xx, others as 19xx, e.g. "01" becomes 2001
				// and "95" becomes 1995.
				if (int.Parse(year) < 70) { // Y2K
					year = "20" + year;
				} else {
					year = "19" + year;
				}

				// Hour Adjustment...
				int hr = int.Parse(hour);
				// Converts 12-hour time to 24-hour time: 12AM becomes 0 and 12PM stays 12, e.g.
				// 02:51PM becomes 14:51.
				if (amPm.ToUpper() == "PM") {
					if (hr != 12) {
						hr += 12;
					}
				} else {
					if (hr == 12) {
						hr = 0;
					}
				}

				// Date Conversion
				DateTime dt = DateTime.Parse(month + " " + day + " " + year, new CultureInfo("en-US"));
				dt = new DateTime(dt.Year, dt.Month, dt.Day, hr, int.Parse(minutes), 0);

				// Real name string
				string realAbsolutePath = absolutePath;
				if (realAbsolutePath.EndsWith("/")) {
					realAbsolutePath += name;
				} else {
					realAbsolutePath += "/" + name;
				}

				// Return to Caller
				return (new WindowsFileNode(name, realAbsolutePath, isDirectory, ext, dt, size, absolutePath));
			} catch {
				throw new FormatException("A WindowsFileNode could not be created using the following text: " + text);
			}
		}

		/// <summary>
		/// Creates an array of WindowsFileNodes given a text file containing a list
		/// of files and directories reported by a Windows-based FTP server.
		/// </summary>
		/// <param name="list">A list of files from a Windows FTP server</param>
		/// <param name="path">The path to list files from</param>
		/// <returns>
		/// An array of new WindowsFileNode objects which contain the output file list.
		/// </returns>
		public override FileNode[] FromFtpList(string list, string path) {
			StringReader strReader = null;
			try {
				strReader = new StringReader(list);
				ArrayList nodes = new ArrayList();

				while (strReader.Peek() != -1) {
					string str = strReader.ReadLine();
					// Unlike the Unix parser, no line is skipped, so one blank line makes the
					// whole list fail with FormatException.
					nodes.Add(Parse(str, path));
				}

				return (WindowsFileNode[])nodes.ToArray(typeof(WindowsFileNode));
			} finally {
				try {
					strReader.Close();
				} catch {
				}
			}
		}

		/// <summary>
		/// Deletes a file, or a directory after the files and directories under it.
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		public override void Delete(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			if (IsDirectory) {
				foreach (FileNode node in GetFiles(list, clientOutput, serverOutput)) {
					node.Delete(list, clientOutput, serverOutput);
				}
				foreach (FileNode node in GetDirectories(list, clientOutput, serverOutput)) {
					node.Delete(list, clientOutput, serverOutput);
				}
				clientOutput.WriteLine(list.Connection.SendCommand(FtpCommand.Rmd, FullName));
			} else {
				clientOutput.WriteLine(list.Connection.SendCommand(FtpCommand.Dele, FullName));
			}
			serverOutput.WriteLine(list.Connection.ReceiveReply());
		}

		/// <summary>
		/// Gets the child directories for this directory WindowsFileNode object.
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <returns>
		/// An array of directory WindowsFileNodes containing the child directories from a 
		/// directory list.
		/// </returns>
		public override FileNode[] GetDirectories(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			byte[] data = list.GetList(FullName, clientOutput, serverOutput);
			ArrayList nodes = new ArrayList(FromFtpList(Encoding.ASCII.GetString(data), FullName));

			for (int i = 0; i < nodes.Count; i++) {
				if (!((FileNode)nodes[i]).IsDirectory) {
					nodes.RemoveAt(i--);
				}
			}

			return (WindowsFileNode[])nodes.ToArray(typeof(WindowsFileNode));
		}

		/// <summary>
		/// Gets the child files for this directory WindowsFileNode object.
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <returns>
		/// An array of file WindowsFileNodes containing a list of child files from a file
		/// list.
		/// </returns>
		public override FileNode[] GetFiles(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			byte[] data = list.GetList(FullName, clientOutput, serverOutput);

			ArrayList nodes = new ArrayList(FromFtpList(Encoding.ASCII.GetString(data), FullName));

			for (int i = 0; i < nodes.Count; i++) {
				if (((FileNode)nodes[i]).IsDirectory) {
					nodes.RemoveAt(i--);
				}
			}

			return (WindowsFileNode[])nodes.ToArray(typeof(WindowsFileNode));
		}

		/// <summary>
		/// Prints the WindowsFileNode to an output format that is similar to a WindowsFileNode that 
		/// is received from a Windows FTP server.
		/// </summary>
		/// <returns>
		/// A string containing the WindowsFileNode in a text-format file listing
		/// similar to what would be included in a return value from an FTP connection
		/// to a Windows server.
		/// </returns>
		public override String ToString() {
			// The "t" format gives only "A" or "P", lower-cased here, e.g. "02/09/1995  02:51p".
			StringBuilder sb = new StringBuilder(LastWriteTime.ToString("MM/dd/yyyy  hh:mmt      ").ToLower());
			if (IsDirectory) {
				sb = sb.Append("<DIR>          ");
			} else {
				sb = sb.Append(LeftPad(Length.ToString("n", numFormat), 14) + " ");
			}

			sb = sb.Append(Name);

			return sb.ToString();
		}

		/// <summary>
		/// Copy of this object.
		/// </summary>
		/// <returns>
		/// A copied object with the same state as the original object.
		/// </returns>
		public override Object Clone() {
			return new WindowsFileNode(this);
		}
	} // Close class WindowsFileNode
}
