/*
 * Wraps FtpWebRequest calls to create remote folder chains, delete, rename, download and upload
 * files, and list a folder's contents as typed rows. The transfer methods catch errors raised
 * during the transfer and report through the out parameters resultValue and resultMsg. When debug
 * is set they send progress lines through the OnQuasalorFtpCommandsAction event. Upload first
 * builds the remote folders with FtpCreateDir and may finish through FtpDeleteFile and FtpRename.
 * Download may upload its local file again with FtpUploadFile and remove the source with
 * FtpDeleteFile. Listing is static: FtpListDir builds the row objects and FillRow_FtpListDir
 * spreads one row over out parameters.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.IO;
using System.Net;
using PELRILOR.Web.Ftp;

namespace valtaLio.FTP
{
    public class QuasalorFtpCommands
    {

        /// <summary>
        /// Raised once for each debug log line. With no subscriber the lines are dropped.
        /// </summary>
        public event QuasalorFtpCommandsActionEventHandler OnQuasalorFtpCommandsAction;

        public delegate void QuasalorFtpCommandsActionEventHandler(QuasalorFtpCommands sender, QuasalorFtpCommandsActionEventArgs e);

        /// <summary>
        /// dgLogLine is the only action this class raises.
        /// </summary>
        public enum QuasalorFtpCommandsActionType
        {
            dgLogLine = 0,
        };

        public class QuasalorFtpCommandsActionEventArgs : EventArgs
        {
            public QuasalorFtpCommandsActionType Action { get; private set; }
            public string ActionInfo { get; private set; }
            /// <summary>
            /// Log lines sent through NotifyQuasalorFtpCommandsLogLine always carry null here.
            /// </summary>
            public Dictionary<string, object> CallerTags { get; private set; }

            public QuasalorFtpCommandsActionEventArgs(QuasalorFtpCommandsActionType _action, string _actionInfo, Dictionary<string, object> _callerTags)
            {
                Action = _action;
                ActionInfo = _actionInfo;
                CallerTags = _callerTags;
            }
        }
        #region events

        /// <summary>
        /// Skips the call when nothing is subscribed, because invoking a null event delegate would
        /// throw.
        /// </summary>
        public void NotifyQuasalorFtpCommandsAction(QuasalorFtpCommandsActionEventArgs _args)
        {
            if (OnQuasalorFtpCommandsAction != null)
            {
                OnQuasalorFtpCommandsAction(this, _args);
            }
        }

        public void NotifyQuasalorFtpCommandsLogLine(string _logLine)
        {
            NotifyQuasalorFtpCommandsAction(new QuasalorFtpCommandsActionEventArgs(QuasalorFtpCommandsActionType.dgLogLine, _logLine, null));
        }
        #endregion events

        /// <summary>
        /// resultValue always ends as 0 once the loop completes, whatever the server replied.
        /// resultMsg keeps the message from the last level that failed, or stays empty. A failure
        /// on one level, for example a level that already exists, does not stop the later levels.
        /// </summary>
        public void FtpCreateDir(out int resultValue, out string resultMsg, bool debug, string hostName, string usr, string pwd, string ftpDir)
        {
            FtpWebRequest ftpRequest = null;
            FtpWebResponse ftpResponse = null;
            resultValue = -1;
            resultMsg = "";

            if (debug) { NotifyQuasalorFtpCommandsLogLine("----------- QuasalorFtpCommands.FtpCreateDir -----------"); }

            // The request URL is hostName + ftpDir with no separator added, so hostName must end
            // in a slash.
            if (!hostName.EndsWith("/")) { hostName += "/"; }
            if (!ftpDir.EndsWith("/")) { ftpDir += "/"; }

            // The password is never logged; "***" is printed in its place.
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("hostName: [{0}] usr: [{1}] pwd: [{2}]", hostName, usr, "***")); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpDir + ftpDir: [{0}{1}]", hostName, ftpDir)); }

            // The path is rebuilt one level at a time and MKD is sent for each prefix, because one
            // MKD cannot create several missing levels. For example, "a/b/c/" gives MKD "a", then
            // "a/b", then "a/b/c", below hostName's folder as the upload's path is. Empty segments
            // from doubled or trailing slashes are skipped.
            string[] dirs = ftpDir.Split('/');
            // ftpDir is reused from here on to hold the prefix built so far.
            ftpDir = "";
            foreach (String d in dirs)
            {
                if (d.Trim().Length > 0)
                {
                    // No slash goes before the first segment, so the prefix never starts with one.
                    ftpDir += (ftpDir.Length > 0 ? "/" : "") + d;
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("will create path: [{0}{1}]", hostName, ftpDir)); }

                    try
                    {
                        ftpRequest = (System.Net.FtpWebRequest)WebRequest.Create((hostName + ftpDir));
                        ftpRequest.Proxy = null; // disable proxy
                        ftpRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
                        ftpRequest.Credentials = new NetworkCredential(usr, pwd);
                        ftpRequest.UsePassive = true;
                        ftpRequest.UseBinary = true;
                        // With KeepAlive false the control connection closes after each request,
                        // so every level logs in again.
                        ftpRequest.KeepAlive = false;

                        if (debug) { NotifyQuasalorFtpCommandsLogLine("Connecting ... "); }
                        ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();

                        if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("response code: [{0}] description: [{1}]", ftpResponse.StatusCode, ftpResponse.StatusDescription)); }
                        resultValue = 0;
                    }
                    catch (Exception ex)
                    {
                        resultMsg = ex.Message;
                        if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Error: [{0}]", resultMsg)); }
                    }
                    finally
                    {
                        if (ftpResponse != null)
                        {
                            ftpResponse.Close();
                        }
                    }
                }
            }
            resultValue = 0;
        }

        /// <summary>
        /// resultValue is 0 when the server accepts the delete and -1 otherwise, with the exception
        /// message in resultMsg. ftpFile is a path below hostName's folder. Callers in this class
        /// pass ftpDir + ftpFile.
        /// </summary>
        public void FtpDeleteFile(out int resultValue, out string resultMsg, bool debug, string hostName, string usr, string pwd, string ftpFile)
        {
            FtpWebRequest ftpRequest = null;
            FtpWebResponse ftpResponse = null;
            resultValue = -1;
            resultMsg = "";

            if (debug) { NotifyQuasalorFtpCommandsLogLine("----------- QuasalorFtpCommands.FtpDeleteFile -----------"); }

            if (!hostName.EndsWith("/")) { hostName += "/"; }

            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("hostName: [{0}] usr: [{1}] pwd: [{2}]", hostName, usr, "***")); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpFile: [{0}]", ftpFile)); }

            try
            {
                ftpRequest = (System.Net.FtpWebRequest)WebRequest.Create((hostName + ftpFile));
                ftpRequest.Proxy = null; // disable proxy
                ftpRequest.Method = WebRequestMethods.Ftp.DeleteFile;
                ftpRequest.Credentials = new NetworkCredential(usr, pwd);
                ftpRequest.UsePassive = true;
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = false;

                if (debug) { NotifyQuasalorFtpCommandsLogLine("Connecting ... "); }
                ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();

                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("response code: [{0}] description: [{1}]", ftpResponse.StatusCode, ftpResponse.StatusDescription)); }
                resultValue = 0;
            }
            catch (Exception ex)
            {
                resultMsg = ex.Message;
                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Error: [{0}]", resultMsg)); }
            }
            finally
            {
                if (ftpResponse != null)
                {
                    ftpResponse.Close();
                }
            }
        }

        /// <summary>
        /// Downloads hostName + ftpFile to a local file. It can then upload that local file again
        /// into ftpDirCopyDownloadedTo and delete the remote original. resultValue is the byte
        /// count on success, so an empty remote file gives 0, and it stays -1 on failure. Only the
        /// download itself decides the result; the follow-up steps just log their outcome.
        /// </summary>
        public void FtpGetFile(out int resultValue, out string resultMsg, bool debug, string hostName, string usr, string pwd, string ftpFile, string localFile, string localDir, string ftpDirCopyDownloadedTo, bool deleteDownloadedFromFtp)
        {
            resultValue = -1;
            resultMsg = "";

            if (debug) { NotifyQuasalorFtpCommandsLogLine("----------- QuasalorFtpCommands.FtpGetFile -----------"); }

            // Chunk size used for both the network read and the file write.
            int buffLength = 2048;
            int totalBytesRead = 0;
            FileStream localStream = null;
            Stream ftpStream = null;
            FtpWebResponse ftpResponse = null;
            // Stays true until the local file is fully written and closed. While it is true, any
            // exception deletes the partial local file.
            bool fileDeleteOnExceptionNotFinished = true;
            string localFileFull = "";

            if (!hostName.EndsWith("/")) { hostName += "/"; }

            // With no local name, the remote path is reused as given. For example, "in/a.txt"
            // becomes a relative local path, and localDir below becomes the "in" folder under the
            // current folder, which is created if missing.
            if (localFile.Length == 0) { localFile = ftpFile; }

            localFileFull = localFile;
            // Example on Windows: localDir "C:\data" and localFile "a.txt" give "C:\data\a.txt".
            if (localDir.Length > 0) { localFileFull = Path.Join(localDir, localFileFull); }
            else { localDir = Path.GetDirectoryName(Path.GetFullPath(localFileFull)); } // a bare name: the current folder


            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("hostName: [{0}] usr: [{1}] pwd: [{2}]", hostName, usr, "***")); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpFile: [{0}]", ftpFile)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("localFileFull: [{0}]", localFileFull)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpDirCopyDownloadedTo: [{0}]", ftpDirCopyDownloadedTo)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("deleteDownloadedFromFtp: [{0}]", deleteDownloadedFromFtp.ToString())); }

            try
            {
                FtpWebRequest ftpRequest = (System.Net.FtpWebRequest)WebRequest.Create((hostName + ftpFile));
                ftpRequest.Proxy = null; // disable proxy
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpRequest.Credentials = new NetworkCredential(usr, pwd);
                ftpRequest.UsePassive = true;
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = false;

                if (debug) { NotifyQuasalorFtpCommandsLogLine("Connecting ... "); }
                // The remote file is opened before any local folder or file is touched, so a
                // missing remote file leaves nothing behind locally.
                ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();

                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("response code: [{0}] description: [{1}]", ftpResponse.StatusCode, ftpResponse.StatusDescription)); }

                ftpStream = ftpResponse.GetResponseStream();

                if (!Directory.Exists(localDir))
                {
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("local dir not found, will be created: [{0}]", localDir)); }
                    Directory.CreateDirectory(localDir);
                }
                if (!Directory.Exists(localDir))
                {
                    throw (new Exception("Local directory [" + localDir + "] not found."));
                }

                // FileMode.Create truncates an existing file of the same name, so an earlier
                // download there is overwritten.
                localStream = new FileStream(localFileFull, FileMode.Create);

                byte[] buffer = new byte[buffLength];
                // Read returns 0 only at the end of the stream, which ends the loop. A chunk may
                // be shorter than buffLength.
                int bytesRead = ftpStream.Read(buffer, 0, buffLength);
                while (bytesRead > 0)
                {
                    localStream.Write(buffer, 0, bytesRead);
                    totalBytesRead += bytesRead;
                    bytesRead = ftpStream.Read(buffer, 0, buffLength);
                    // The logged bytesRead is the size of the next chunk, so the last debug line
                    // shows 0.
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("bytesRead: [{0}] total: [{1}]", bytesRead.ToString(), totalBytesRead.ToString())); }
                }
                if (debug) { NotifyQuasalorFtpCommandsLogLine("Downloaded ... "); }

                // The local file is closed, and so complete, before it is checked and copied.
                localStream.Close();
                localStream = null;

                // From here on a failure no longer deletes the local file, because it is complete.
                fileDeleteOnExceptionNotFinished = false;

                if (!File.Exists(localFileFull))
                {
                    throw (new Exception("Downloaded file [" + localFileFull + "] not found."));
                }
                if (debug) { NotifyQuasalorFtpCommandsLogLine("Downloaded file exists ... "); }

                resultValue = totalBytesRead;

                // copies file to another path once completed
                if (ftpDirCopyDownloadedTo.Length > 0)
                {
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will upload file [{0}] to [{1}] for ftpDirCopyDownloadedTo  ... ", localFileFull, ftpDirCopyDownloadedTo)); }

                    int r;
                    string m;
                    // The copy step reuses the file that was just downloaded, uploading it again
                    // into ftpDirCopyDownloadedTo under the remote file's own name. Its result is
                    // only logged and never changes resultValue. The file is handed on by its full
                    // path, which FtpUploadFile splits into folder and name.
                    FtpUploadFile(out r, out m, debug, hostName, usr, pwd, ftpDirCopyDownloadedTo, Path.GetFileName(ftpFile), "", localFileFull, "", "", false);

                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("QuasalorFtpCommands.UploadFile returned: r [{0}] m [{1}]", r.ToString(), m)); }
                }

                // FtpDeleteFile catches its own errors, so a failed remote delete never reaches
                // the catch below.
                if (deleteDownloadedFromFtp)
                {
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will delete file [{0}] for deleteDownloadedFromFtp  ... ", ftpFile)); }

                    int r;
                    string m;
                    FtpDeleteFile(out r, out m, debug, hostName, usr, pwd, ftpFile);

                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("QuasalorFtpCommands.DeleteFile returned: r [{0}] m [{1}]", r.ToString(), m)); }
                }
            }
            catch (Exception ex)
            {
                resultMsg = ex.Message;
                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Error: [{0}]", resultMsg)); }

                if (fileDeleteOnExceptionNotFinished)
                {
                    // Errors during cleanup are swallowed so that resultMsg keeps the download
                    // error.
                    try
                    {
                        if (File.Exists(localFileFull)) // delete file if exists && exception => because is a bad download!
                        {
                            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Delete bad file: [{0}]", localFileFull)); }
                            // The write handle is closed first, because a file this process still
                            // holds open cannot be deleted on Windows.
                            if (localStream != null) { localStream.Close(); localStream = null; }
                            File.Delete(localFileFull);
                        }
                    }
                    catch { }
                }

            }
            finally
            {
                // Closes whatever is still open, in reverse order of opening. A stream that was
                // never opened, or was already closed and set to null, is skipped.
                if (localStream != null) { localStream.Close(); }
                if (ftpStream != null) { ftpStream.Close(); }
                if (ftpResponse != null) { ftpResponse.Close(); }
            }

        }


        /// <summary>
        /// Renames hostName + ftpOldFile to ftpNewFile; the new name is sent as given, without
        /// hostName. resultValue is 0 on success and -1 with the message otherwise. FtpUploadFile
        /// relies on that -1 to fail an upload.
        /// </summary>
        public void FtpRename(out int resultValue, out string resultMsg, bool debug, string hostName, string usr, string pwd, string ftpOldFile, string ftpNewFile)
        {
            FtpWebRequest ftpRequest = null;
            FtpWebResponse ftpResponse = null;
            resultValue = -1;
            resultMsg = "";

            if (debug) { NotifyQuasalorFtpCommandsLogLine("----------- QuasalorFtpCommands.FtpRename -----------"); }

            if (!hostName.EndsWith("/")) { hostName += "/"; }

            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("hostName: [{0}] usr: [{1}] pwd: [{2}]", hostName, usr, "***")); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpOldFile: [{0}]", ftpOldFile)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpNewFile: [{0}]", ftpNewFile)); }

            try
            {
                ftpRequest = (System.Net.FtpWebRequest)WebRequest.Create((hostName + ftpOldFile));
                ftpRequest.Proxy = null; // disable proxy
                ftpRequest.Method = WebRequestMethods.Ftp.Rename;
                ftpRequest.Credentials = new NetworkCredential(usr, pwd);
                ftpRequest.UsePassive = true;
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = false;

                ftpRequest.RenameTo = ftpNewFile;

                if (debug) { NotifyQuasalorFtpCommandsLogLine("Connecting ... "); }
                ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();

                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("response code: [{0}] description: [{1}]", ftpResponse.StatusCode, ftpResponse.StatusDescription)); }
                resultValue = 0;
            }
            catch (Exception ex)
            {
                resultMsg = ex.Message;
                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Error: [{0}]", resultMsg)); }
            }
            finally
            {
                if (ftpResponse != null)
                {
                    ftpResponse.Close();
                }
            }
        }

        /// <summary>
        /// Uploads a local file to ftpDir + ftpFile under hostName, optionally through a temporary
        /// remote name. It can then copy the local file to copyUploadedToLocalDir and delete it.
        /// resultValue is the number of bytes sent on success and -1 on failure. Example: ftpDir
        /// "in", ftpFile "data.csv" and tempFtpFileName "data.tmp" send the file to "in/data.tmp",
        /// delete "in/data.csv", then rename "in/data.tmp" to "data.csv".
        /// </summary>
        public void FtpUploadFile(out int resultValue, out string resultMsg, bool debug, string hostName, string usr, string pwd, string ftpDir, string ftpFile, string localDir, string localFile, string tempFtpFileName, string copyUploadedToLocalDir, bool deleteLocalUploaded)
        {
            resultValue = -1;
            resultMsg = "";

            Stream requestStream = null;
            FileStream uploadStream = null;

            int buffLength = 2048;
            int totalBytesWritten = 0;

            if (debug) { NotifyQuasalorFtpCommandsLogLine("----------- QuasalorFtpCommands.FtpUploadFile -----------"); }

            string localFileFull = "";

            if (!hostName.EndsWith("/")) { hostName += "/"; }
            if (!ftpDir.EndsWith("/")) { ftpDir += "/"; }


            localFileFull = localFile;

            // With no localDir, localFile is taken as a full path and split into folder and name,
            // so the later local copy keeps just the name. FtpGetFile calls in this form.
            if (localDir.Length > 0) { localFileFull = Path.Join(localDir, localFileFull); }
            else { localDir = Path.GetDirectoryName(localFileFull); localFile = Path.GetFileName(localFileFull); }

            // A blank temporary name means the upload goes straight to ftpFile, which skips the
            // delete and rename below.
            if (tempFtpFileName.Trim().Length == 0) { tempFtpFileName = ftpFile; }

            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("hostName: [{0}] usr: [{1}] pwd: [{2}]", hostName, usr, "***")); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("ftpDir + ftpDir [{0}{1}] ftpFile: [{2}]", hostName, ftpDir, ftpFile)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("localDir: [{0}] localFile: [{1}]", localDir, localFile)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("localFileFull: [{0}]", localFileFull)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("tempFileName: [{0}]", tempFtpFileName)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("copyUploadedToLocalDir: [{0}]", copyUploadedToLocalDir)); }
            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("deleteuploaded: [{0}]", deleteLocalUploaded.ToString())); }

            if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will create dir for uploading files: [{0}]", ftpDir)); }
            int r1; string m1;
            // The folder chain is made before the transfer, because STOR does not create missing
            // folders. Its result does not stop the upload; a folder that is still missing shows
            // up as a failure of the upload itself.
            FtpCreateDir(out r1, out m1, debug, hostName, usr, pwd, ftpDir);

            try
            {
                // create local dir for copying if not exists
                if (copyUploadedToLocalDir.Trim().Length > 0)
                {
                    // The local copy folder is made before anything is sent, so a folder that
                    // cannot be made fails the whole call with no transfer.
                    if (!Directory.Exists(copyUploadedToLocalDir))
                    {
                        Directory.CreateDirectory(copyUploadedToLocalDir);
                        if (!Directory.Exists(copyUploadedToLocalDir))
                        {
                            throw (new Exception("Directory [" + copyUploadedToLocalDir + "] not created.."));
                        }
                    }

                }

                FtpWebRequest reqFTP;
                reqFTP = (FtpWebRequest)FtpWebRequest.Create(hostName + ftpDir + tempFtpFileName);
                reqFTP.Proxy = null; // disable proxy
                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                reqFTP.Credentials = new NetworkCredential(usr, pwd);
                reqFTP.UsePassive = true;
                reqFTP.UseBinary = true;
                reqFTP.KeepAlive = false;

                if (debug) { NotifyQuasalorFtpCommandsLogLine("Connecting ... "); }
                // GetRequestStream connects and starts the transfer; bytes written to the stream
                // go to the server.
                requestStream = reqFTP.GetRequestStream();
                if (debug) { NotifyQuasalorFtpCommandsLogLine("responseStream ok"); }

                // FileMode.Open throws if the local file does not exist.
                uploadStream = new FileStream(localFileFull, FileMode.Open);

                // buffer
                byte[] buffer = new byte[buffLength];
                int bytesRead = uploadStream.Read(buffer, 0, buffLength);
                while (bytesRead != 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                    totalBytesWritten += bytesRead;
                    bytesRead = uploadStream.Read(buffer, 0, buffLength);
                }


                if (!tempFtpFileName.Equals(ftpFile))
                {
                    // The temporary file must be complete on the server before it is renamed, so
                    // the transfer is finished first.
                    if (requestStream != null) { requestStream.Close(); requestStream = null; }

                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will delete file in ftp [{0}] because will be renamed", ftpFile)); }
                    int r2; string m2;
                    // The old target is removed first, because some servers refuse a rename onto
                    // an existing name. A failed delete, such as when there is no target yet, is
                    // only logged.
                    FtpDeleteFile(out r2, out m2, debug, hostName, usr, pwd, ftpDir + ftpFile);

                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("QuasalorFtpCommands.DeleteFile returned: r [{0}] m [{1}]", r2.ToString(), m2)); }
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will rename file in ftp from [{0}] to [{1}]", tempFtpFileName, ftpFile)); }
                    int r; string m;
                    FtpRename(out r, out m, debug, hostName, usr, pwd, ftpDir + tempFtpFileName, ftpFile);

                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("QuasalorFtpCommands.Rename returned: r [{0}] m [{1}]", r.ToString(), m)); }
                    // Only a failed rename fails the upload. resultValue then stays -1 and the
                    // file stays on the server under its temporary name.
                    if (r < 0) { throw (new Exception("Error renaming ftp file: [" + m + "]")); }
                }

                // Closing the request stream reads the server's final reply to the transfer, so a
                // refused upload fails here, before it counts as done.
                if (requestStream != null) { requestStream.Close(); requestStream = null; }

                resultValue = totalBytesWritten;

                // Copy and delete errors are caught here and only logged, so the upload still
                // reports its byte count.
                try
                {
                    if (copyUploadedToLocalDir.Trim().Length > 0)
                    {
                        if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will copy uploaded to: [{0}] -> [{1}\\{2}]..", localFileFull, copyUploadedToLocalDir, localFile)); }
                        // Overwrites any file of the same name in the copy folder.
                        File.Copy(localFileFull, Path.Join(copyUploadedToLocalDir, localFile), true);
                    }

                    if (deleteLocalUploaded)
                    {
                        if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Will delete uploaded: [{0}]", localFileFull)); }
                        // The read handle is closed before the delete, since a file still open in
                        // this process cannot be deleted on Windows.
                        if (uploadStream != null) { uploadStream.Close(); uploadStream = null; }
                        File.Delete(localFileFull);
                    }
                }
                catch (Exception ex)
                {
                    if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Error copying or deleting: [{0}]", ex.Message)); }
                }


            }
            catch (Exception ex)
            {
                resultMsg = ex.Message;
                if (debug) { NotifyQuasalorFtpCommandsLogLine(string.Format("Error: [{0}]", resultMsg)); }
            }
            finally
            {
                // Only streams not already closed and set to null are closed here.
                if (uploadStream != null) { uploadStream.Close(); }
                if (requestStream != null) { requestStream.Close(); }
            }

        }

        /// <summary>
        /// One row of a folder listing or of an error report. It is held in SqlTypes so a column
        /// can be NULL, as Size is for files too large for an int.
        /// </summary>
        private class FtpListingLine
        {
            public SqlString StatusCode;
            public SqlInt32 Size;
            public SqlString FullLine;
            public SqlDateTime CreateDate;
            public SqlBoolean IsDirectory;
            public SqlString FileName;
            public SqlString FileExtention;
            public SqlString Group;
            public SqlString DirectoryName;
            public SqlBoolean IsSymbolicLink;
            public SqlString Permissions;
            public SqlString Owner;

            public FtpListingLine(SqlString statusCode, SqlString fullLine, SqlInt32 size, SqlDateTime createDate, SqlBoolean isDirectory, SqlString fileName, SqlString fileExtention, SqlString group, SqlString directoryName, SqlBoolean isSymbolicLink, SqlString permissions, SqlString owner)
            {
                StatusCode = statusCode;
                Size = size;
                FullLine = fullLine;
                CreateDate = createDate;
                IsDirectory = isDirectory;
                FileName = fileName;
                FileExtention = fileExtention;
                Group = group;
                DirectoryName = directoryName;
                IsSymbolicLink = isSymbolicLink;
                Permissions = permissions;
                Owner = owner;
            }
        }

        public static IEnumerable FtpListDir(string hostName, string usr, string pwd, string dir)
        {
            ArrayList lines = new ArrayList();

            StreamReader sr = null;
            Stream stream = null;
            FtpWebResponse response = null;

            if (dir.Length > 0)
            {
                if (!dir.StartsWith("/")) { dir = "/" + dir; }
            }



            try
            {
                FtpWebRequest reqFTP;

                reqFTP = (FtpWebRequest)WebRequest.Create((hostName + dir));
                // "LIST" asks for detailed lines with permissions, owner, size and date, not just
                // names, which the parser below needs.
                reqFTP.Method = "LIST";
                reqFTP.Credentials = new NetworkCredential(usr, pwd);
                reqFTP.UsePassive = true;
                reqFTP.UseBinary = true;
                reqFTP.KeepAlive = false;

                response = (FtpWebResponse)reqFTP.GetResponse();
                stream = response.GetResponseStream();
                // ReadToEnd decodes the whole listing as UTF-8, the StreamReader default, before
                // parsing.
                sr = new StreamReader(stream);
                // The dir argument is passed to the parser as well, which fills DirectoryName
                // for each entry.
                UnixFileNode[] list = (UnixFileNode[])new UnixFileNode().FromFtpList(sr.ReadToEnd(), dir);


                foreach (UnixFileNode item in list)
                {
                    // Each parsed entry becomes one row with status "ok", and FullLine holds the
                    // entry's ToString text. SqlDateTime has a narrower range than DateTime, so a
                    // timestamp outside it throws into the catch, which keeps the rows already
                    // added.
                    lines.Add(
                        new FtpListingLine(new SqlString("ok"),
                            new SqlString(item.ToString()),
                            // A size beyond the INT column is NULL, and the row is kept.
                            item.Length <= int.MaxValue ? new SqlInt32((int)item.Length) : SqlInt32.Null,

                            new SqlDateTime(item.LastWriteTime),
                            item.IsDirectory,
                            new SqlString(item.Name),
                            new SqlString(item.Extension),
                            new SqlString(item.Group),
                             new SqlString(item.DirectoryName),
                            item.IsSymbolicLink,
                            new SqlString(item.Permissions),
                            new SqlString(item.Owner)
                        ));
                }
            }
            catch (Exception ex)
            {
                // First error row: StatusCode "dgCLR.Exception" with the message in FullLine, and
                // the other columns empty, false or zero.
                lines.Add(
                    new FtpListingLine(new SqlString("dgCLR.Exception"),
                        new SqlString(ex.Message),
                        new SqlInt32(0),
                        new SqlDateTime(DateTime.Parse("1900-01-01")),
                        new SqlBoolean(false),
                        new SqlString(""),
                        new SqlString(""),
                        new SqlString(""),
                        new SqlString(""),
                        new SqlBoolean(false),
                        new SqlString(""),
                        new SqlString("")
                    ));

                // response is set only after GetResponse succeeded. This second row, carrying the
                // FTP status code, therefore appears only when the failure came later, while
                // reading or parsing the listing.
                if (response != null)
                {
                    lines.Add(
                        new FtpListingLine(new SqlString("errCode=" + response.StatusCode.ToString()),
                            new SqlString(ex.Message),
                            new SqlInt32(0),
                            new SqlDateTime(DateTime.Parse("1900-01-01")),
                            new SqlBoolean(false),
                            new SqlString(""),
                            new SqlString(""),
                            new SqlString(""),
                            new SqlString(""),
                            new SqlBoolean(false),
                            new SqlString(""),
                            new SqlString("")
                        ));
                }

            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }

            // On failure the list holds the error rows after any entry rows already added.
            return lines;

        }

        /// <summary>
        /// Takes one object from FtpListDir's list and spreads it over the out parameters, one per
        /// output column, in the fill-row shape that SQL Server CLR table-valued functions use. obj
        /// must be an FtpListingLine, or the cast throws.
        /// </summary>
        public static void FillRow_FtpListDir(Object obj, out System.Data.SqlTypes.SqlChars statusCode, out System.Data.SqlTypes.SqlChars fullLine, out System.Data.SqlTypes.SqlChars fileName, out System.Data.SqlTypes.SqlChars fileNameWithoutExt, out System.Data.SqlTypes.SqlChars fileExtention, out System.Data.SqlTypes.SqlInt32 size, out System.Data.SqlTypes.SqlDateTime createDate, out System.Data.SqlTypes.SqlBoolean isDirectory, out System.Data.SqlTypes.SqlChars directoryName, out System.Data.SqlTypes.SqlChars group, out System.Data.SqlTypes.SqlChars permissions, out System.Data.SqlTypes.SqlBoolean isSymbolicLink, out System.Data.SqlTypes.SqlChars owner)
        {
            FtpListingLine line = (FtpListingLine)obj;

            string ext = "";
            string filenamewithoutext = "";

            statusCode = new System.Data.SqlTypes.SqlChars(line.StatusCode);
            fullLine = new System.Data.SqlTypes.SqlChars(line.FullLine);
            createDate = line.CreateDate;
            size = line.Size;
            isDirectory = line.IsDirectory;

            fileName = new System.Data.SqlTypes.SqlChars(line.FileName);

            // Directories get an empty extension and base name. Example: "report.tar.gz" gives
            // extension "gz" and base name "report.tar". Error rows have an empty FileName, so
            // they get empty values too.
            if (!line.IsDirectory.IsTrue)
            {
                ext = Path.GetExtension(line.FileName.Value);
                // GetExtension keeps the leading dot, which is cut off here. A name with no
                // extension gives "" and is left alone.
                if (ext.StartsWith(".")) { ext = ext.Substring(1, ext.Length - 1); }

                filenamewithoutext = Path.GetFileNameWithoutExtension(line.FileName.Value);
            }
            fileNameWithoutExt = new SqlChars((SqlString)filenamewithoutext);

            fileExtention = new System.Data.SqlTypes.SqlChars((System.Data.SqlTypes.SqlString)ext);
            directoryName = new System.Data.SqlTypes.SqlChars(line.DirectoryName);
            group = new System.Data.SqlTypes.SqlChars(line.Group);
            permissions = new System.Data.SqlTypes.SqlChars(line.Permissions);

            isSymbolicLink = line.IsSymbolicLink;
            owner = new System.Data.SqlTypes.SqlChars(line.Owner);
        }




    }
}
