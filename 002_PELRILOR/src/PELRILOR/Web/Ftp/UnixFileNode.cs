namespace PELRILOR.Web.Ftp {
	using System;
	using System.Text;
	using System.Collections;
	using System.Globalization;
	using System.IO;

	/// <summary>
	/// Files and directories that are stored on a Unix-based FTP server.
	/// </summary>
	/// <remarks>
	/// Extensions can be sorted and filtered
	/// </remarks>
	public class UnixFileNode : FileNode {
		/// <summary>
		/// The file or directory that the symbolic link points to
		/// </summary>
		private string linksTo;

		/// <summary>
		/// UNIX format permissions, e.g. "-rwxrwxrwx"
		/// </summary>
		private string permissions;

		/// <summary>
		/// The username of the file or directory owner
		/// </summary>
		private string owner;

		/// <summary>
		/// The user group associated with the file or directory
		/// </summary>
		private string group;

		/// <summary>
		/// Whether or not this UnixFileNode is a symbolic link
		/// </summary>
		private bool isLink;

		/// <summary>
		/// Number of hard links to the file, or the amount of files in a directory
		/// </summary>
		private int numLinks;

		/// <summary>
		/// Constructs an empty UnixFileNode
		/// </summary>
		public UnixFileNode() : base() {// Calling parent contructors.
			isLink = false;
			owner = "";
			group = "";
			linksTo = "";
			// Ten characters, matching the length Parse requires of the permissions column.
			permissions = "----------";
			numLinks = 0;
		}

		/// <summary>
		/// Constructs a UnixFileNode with the given parameters
		/// </summary>
		/// <param name="name">Name of the file or directory</param>
		/// <param name="fullname">The full path and name associated with the file or directory</param>
		/// <param name="isDirectory">Whether or not the file or directory is a directory</param>
		/// <param name="ext">The extension of the file or directory</param>
		/// <param name="lastWriteTime">The time the file or directory was last satisfactorily changed</param>
		/// <param name="length">The size of the file</param>
		/// <param name="dirName">The name of the directory in which the file or directory resides</param>
		/// <param name="isLink">Whether or not the file or directory pointed to is a symbolic link</param>
		/// <param name="owner">The owner of the file or directory</param>
		/// <param name="group">The user group of the file or directory</param>
		/// <param name="linksTo">The file or directory the symbolic link points to</param>
		/// <param name="permissions">The permissions associated with the file or directory (e.g. -rwxrwxrw-)</param>
		/// <param name="links">The number of hard links to this file or number of files in a directory</param>
		public UnixFileNode(string name, string fullname, bool isDirectory, string ext, DateTime lastWriteTime, long length, string dirName, bool isLink, string owner, string group, string linksTo, string permissions, int links) : base(name, fullname, isDirectory, lastWriteTime, length, dirName, ext) {
			this.isLink = isLink;
			this.owner = owner;
			this.group = group;
			this.linksTo = linksTo;
			this.permissions = permissions;
			numLinks = links;
		}

		/// <summary>
		/// Constructs a copy of the given UnixFileNode object.
		/// </summary>
		/// <param name="unixFileNode">
		/// UnixFileNode to copy the values from into a new object.
		/// </param>
		public UnixFileNode(UnixFileNode unixFileNode) : base(unixFileNode) {
			if (unixFileNode == null) { // Contract
				throw new ArgumentNullException("unixFileNode");
			}

			isLink = unixFileNode.isLink;
			owner = unixFileNode.owner;
			group = unixFileNode.group;
			linksTo = unixFileNode.linksTo;
			permissions = unixFileNode.permissions;
			numLinks = unixFileNode.numLinks;
		}

		/// <returns>
		/// Whether or not this file is a symbolic link
		/// </returns>
		public bool IsSymbolicLink {
			get { return isLink; }
		}

		/// <returns>A copy of this instance of FileNode</returns>
		public override Object Clone() {
			return new UnixFileNode(this);
		}

		/// <returns>
		/// Owner of the file or directory
		/// </returns>
		public string Owner {
			get { return owner; }
		}

		/// <returns>
		/// User group associated with the file or directory
		/// </returns>
		public string Group {
			get { return group; }
		}

		/// <returns>
		/// File or directory that the symbolic link points to or empty string
		/// </returns>
		public string SymbolicLinkTo {
			get { return linksTo; }
		}

		/// <returns>
		/// Number of hard links to the file or the number of files present in a directory
		/// </returns>
		public int Links {
			get { return numLinks; }
		}

		/// <returns>
		/// A string with the permissions associated with the file or directory (e.g. "-rwxrwxrwx")
		/// </returns>
		public string Permissions {
			get { return permissions; }
		}

		/// <summary>
		/// Parses a line of a list as a UnixFileNode.  
		/// This method can be used to convert a line of a Unix-based FTP server file list to a UnixFileNode.
		/// </summary>
		/// <param name="text">The text containing the file or directory list from a Unix server</param>
		/// <param name="absolutePath">The absolute path</param>
		/// <returns>A UnixFileNode object that conforms to the format of a file or directory list from a Unix FTP server.</returns>
		/// <exception cref="ArgumentNullException">
		/// Thrown when <i>text</i> or <i>absolutePath</i> is a null reference.
		/// </exception>
		/// <exception cref="FormatException">
		/// Thrown when <i>text</i> was not a recognized file (or other Unix object) list format
		/// and a cast from the server returned an error.
		/// </exception>
		public override FileNode Parse(string text, string absolutePath) {
			string orgText = text;
			if (text == null) { // Contract
				throw new ArgumentNullException("text");
			}
			if (absolutePath == null) { // Contract
				throw new ArgumentNullException("absolutePath");
			}

			try {
				string realAbsolutePath = absolutePath;
				bool directory = false; // Determines if directory
				bool isLink = false;    // Determines if file is a symbolic link.   
				int year;               // Year
				string extension = "";

				// At least nine space-separated pieces are needed: permissions, links, owner,
				// group, size, month, day, time or year, and name.
				if (text.Split(' ').Length < 9) {
					throw new ApplicationException();
				}

				string[] tokens = new string[9];

				// Some listings leave out the group column.
				//
				// To check for this, we have to see if the filename falls outside of the normal parsing
				// mechanism.
				try {
					for (int i = 0; i < 8; i++) { // Parsing information from the filenode.  All info 
												  // except for the name is space delimited.
						tokens[i] = text.Substring(0, text.IndexOf(" "));
						text = text.Remove(0, text.IndexOf(" "));
						while (text.IndexOf(" ") == 0) {
							text = text.Remove(0, 1);
						}
					}
					// The remainder after eight columns is the name, kept whole so names with
					// spaces survive; for links it still holds "name -> target".
					tokens[8] = text; // Rest of it is name. May include spaces though.
				} catch {
					text = orgText;
					for (int i = 0; i < 8; i++) { // Parsing information from the filenode.  All info 
												  // except for the name is space delimited.
						if (i == 3) {
							tokens[i] = "";
							continue;
						}
						tokens[i] = text.Substring(0, text.IndexOf(" "));
						text = text.Remove(0, text.IndexOf(" "));
						while (text.IndexOf(" ") == 0) {
							text = text.Remove(0, 1);
						}
					}
					tokens[8] = text; // Rest of it is name. May include spaces though.
				}
				string permissions = tokens[0];

				// A permissions string that isn't exactly ten characters means the line isn't a
				// Unix listing, so the line is rejected.
				if (permissions.Length != 10) { // Useful for checking whether we pulled in an incorrect
												// listing format.
					throw new ApplicationException();
				} else {
					if (permissions[0] == 'd') { // Directory.  Else, it is a file.
						directory = true;
					} else if (permissions[0] == 'l') { // Symbolic link.  Else no symbolic link.
						// Symbolic links are treated as directories so GetDirectories returns them;
						// Delete and DeleteDirectory remove the link itself, never its target.
						directory = true;
						isLink = true;
					} else {
						directory = false;
						isLink = false;
						if (text.IndexOf(".") >= 0) {
							// For plain files the extension is everything from the first dot, e.g.
							// "a.tar.gz" gives ".tar.gz".
							extension = text.Substring(text.IndexOf(".")); // Extension Parsing...
						}
					}
				}

				int links = int.Parse(tokens[1]);    // Number of links on the file or directory               
				string owner = tokens[2];            // Owner of file or directory
				string group = tokens[3];            // User group file or directory is associated with
				long length = long.Parse(tokens[4]); // Length of the file (bytes)
				string mmm = tokens[5];              // Month that the file was last modified
				string dd = tokens[6];               // Day that the file was last modified

				int hour;
				int minute;

				// Time of the file in hh:mm for recent entries, otherwise the year.
				if (tokens[7].IndexOf(":") == -1) {   // No Time: colon ... NO Recent Activity
					year = int.Parse(tokens[7]);      // The time is actually the year, so put it in the year space.
					hour = 0;
					minute = 0;
				} else {
					year = DateTime.Now.Year;                             // It's in the current year!
					hour = int.Parse(tokens[7].Substring(0, tokens[7].IndexOf(":")));	// Parsing the hour
					minute = int.Parse(tokens[7].Substring(tokens[7].IndexOf(":") + 1)); // Parsing the minute
				}


				// Determine the symbolic link and correct name of the file or directory based on the real path.
				string linkTarget = null;

				string name = text;
				if (isLink) {
					// The name ends one character before "->" and the target starts three after
					// it, assuming single spaces, e.g. "lnk -> /x" gives "lnk" and "/x".
					name = text.Substring(0, text.IndexOf("->") - 1);
					linkTarget = text.Substring(text.IndexOf("->") + 3);
				}
				// A link's full name is the path of the link itself; its target is SymbolicLinkTo.
				if (realAbsolutePath.EndsWith("/")) {
					realAbsolutePath += name;
				} else {
					realAbsolutePath += "/" + name;
				}

				// Convert Date corresponding to above information.
				DateTime lastWriteTime = DateTime.Parse(mmm + " " + dd + " " + year.ToString(), new CultureInfo("en-US"));
				// A time-stamped entry has no year, so a month after the current one must be from
				// last year, e.g. "Dec 5 10:00" read in March is December of last year.
				if (tokens[7].IndexOf(":") != -1 && lastWriteTime.Month > DateTime.Now.Month) {
					year--; // A listing without a year that lies in the future belongs to the previous year
				}
				lastWriteTime = new DateTime(year, lastWriteTime.Month, lastWriteTime.Day, hour, minute, 0);

				// Return a UnixFileNode with all the changes and all the options
				return (new UnixFileNode(name, realAbsolutePath, directory, extension, lastWriteTime, length, absolutePath, isLink, owner, group, linkTarget, permissions, links));
			} catch {
				throw new FormatException("A UnixFileNode could not be created using the following text: " + orgText);
			}
		}

		/// <summary>
		/// Creates an array of UnixFileNodes given a text file containing a list
		/// of files and directories reported by a Unix FTP server.
		/// </summary>
		/// <param name="list">A list of files from a Unix FTP server</param>
		/// <param name="path">Path of the directory to list files in</param>
		/// <returns>
		/// An array of new UnixFileNode objects which contain the output file list.
		/// </returns>
		public override FileNode[] FromFtpList(string list, string path) {
			StringReader strReader = null;
			try {
				strReader = new StringReader(list);
				ArrayList nodes = new ArrayList();

				while (strReader.Peek() != -1) {
					string str = strReader.ReadLine();
					// Blank lines and the leading "total N" line of a Unix listing are skipped,
					// not parsed.
					if (str != "" && str.ToUpper().IndexOf("TOTAL") != 0) {
						nodes.Add(Parse(str, path));
					}
				}
				return (UnixFileNode[])nodes.ToArray(typeof(UnixFileNode));
			} finally {
				try {
					strReader.Close();
				} catch {
				}
			}
		}

		/// <summary>
		/// Deletes a file or directory recursively if the UnixFileNode instance
		/// is a directory.
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <remarks>
		/// This method will delete all files and directories in a directory and its 
		/// sub-directories.
		/// </remarks>
		public override void Delete(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			// Directories are emptied depth first, then removed with RMD in the order collected,
			// so children come before their parents. A symbolic link is deleted as a file.
			if (this.IsDirectory && !this.IsSymbolicLink) {
				ArrayList seenDirs = new ArrayList();
				DeleteDirectory(list, clientOutput, serverOutput, seenDirs);
				// RMD replies are logged but not checked.
				foreach (String s in seenDirs) {
					clientOutput.WriteLine(list.Connection.SendCommand(FtpCommand.Rmd, s));
					serverOutput.WriteLine(list.Connection.ReceiveReply());
				}
			} else {
				DeleteFile(list, clientOutput, serverOutput);
			}
		}

		/// <summary>
		/// Deletes a file
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		private void DeleteFile(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			clientOutput.WriteLine(list.Connection.SendCommand(FtpCommand.Dele, FullName));
			serverOutput.WriteLine(list.Connection.ReceiveReply());
		}

		/// <summary>
		/// Deletes a directory
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <param name="seenDirs">The directories in the tree already that should not be followed.</param>
		private void DeleteDirectory(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput, ArrayList seenDirs) {

			foreach (FileNode node in GetFiles(list, clientOutput, serverOutput)) {
				((UnixFileNode)node).DeleteFile(list, clientOutput, serverOutput);
			}

			foreach (UnixFileNode node in GetDirectories(list, clientOutput, serverOutput)) {
				// "." and ".." must be skipped, otherwise the recursion would climb or loop
				// forever.
				if ((node.Name != ".") && (node.Name != "..")) {
					if (node.IsSymbolicLink) {
						// Links are not followed but deleted themselves, so a link cycle cannot
						// recurse without end and the target stays as it is.
						node.DeleteFile(list, clientOutput, serverOutput);
					} else {
						node.DeleteDirectory(list, clientOutput, serverOutput, seenDirs);
					}
				}
			}
			// This directory is added after its subdirectories, so its RMD is sent after theirs.
			if (!seenDirs.Contains(this.FullName)) {
				seenDirs.Add(this.FullName);
			}
		}

		/// <summary>
		/// Gets the child directories for this directory UnixFileNode object.
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <returns>
		/// An array of UnixFileNodes with information about all the child directories in
		/// the FullName path.
		/// </returns>
		public override FileNode[] GetDirectories(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			// Each call runs a fresh LIST on the server, so GetFiles and GetDirectories together
			// list the same directory twice.
			byte[] data = list.GetList(FullName, clientOutput, serverOutput);

			ArrayList nodes = new ArrayList(FromFtpList(Encoding.ASCII.GetString(data), FullName));

			for (int i = 0; i < nodes.Count; i++) {
				if (!((FileNode)nodes[i]).IsDirectory) {
					// RemoveAt shifts later items down, so i is stepped back to look at the next
					// item again.
					nodes.RemoveAt(i--);
				}
			}

			return (UnixFileNode[])nodes.ToArray(typeof(UnixFileNode));
		}

		/// <summary>
		/// Gets the child files for this directory UnixFileNode object.
		/// </summary>
		/// <param name="list">The DirectoryList this node came from</param>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <returns>
		/// An array of UnixFileNodes with information about all the child files in
		/// the FullName path.
		/// </returns>
		public override FileNode[] GetFiles(DirectoryList list, TextWriter clientOutput, TextWriter serverOutput) {
			byte[] data = list.GetList(FullName, clientOutput, serverOutput);
			ArrayList nodes = new ArrayList(FromFtpList(Encoding.ASCII.GetString(data), FullName));

			for (int i = 0; i < nodes.Count; i++) {
				if (((FileNode)nodes[i]).IsDirectory) {
					nodes.RemoveAt(i--);
				}
			}

			return (UnixFileNode[])nodes.ToArray(typeof(UnixFileNode));
		}

		/// <summary>
		/// Prints the UnixFileNode to an output format that is similar to a UnixFileNode that is
		/// received from a Unix FTP server.
		/// </summary>
		/// <returns>
		/// A string containing the UnixFileNode in a text-format file listing
		/// similar to what would be included in a return value from an FTP connection
		/// to a Unix server.
		/// </returns>
		public override string ToString() {
			StringBuilder sb = new StringBuilder(Permissions + " ");
			sb = sb.Append(LeftPad(this.Links.ToString(), 3) + " ");
			sb = sb.Append(RightPad(this.Owner, 8) + " ");
			sb = sb.Append(RightPad(this.Group, 8) + " ");
			sb = sb.Append(LeftPad(this.Length.ToString(), 8));
			// Mirrors ls: entries from the last six months show the time, older ones the year.
			if (LastWriteTime > DateTime.Now.AddMonths(-6)) {
				sb = sb.Append(LastWriteTime.ToString(" MMM dd HH:mm "));
			} else {
				sb = sb.Append(LastWriteTime.ToString(" MMM dd  yyyy "));
			}

			if (this.IsSymbolicLink) {
				sb = sb.Append(this.Name + " -> " + this.SymbolicLinkTo);
			} else {
				sb = sb.Append(this.Name);
			}

			return sb.ToString();
		}
	} // Close class UnixFileNode
}
