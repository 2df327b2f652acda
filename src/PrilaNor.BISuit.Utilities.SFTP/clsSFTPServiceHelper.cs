/*
 * Wraps one SSH.NET SftpClient so that each remote operation connects, does its work, and
 * disconnects in a finally block, with no session held between calls. The server's host key is
 * accepted only if it matches an entry in the current user's OpenSSH known_hosts file. Uploads,
 * downloads, deletes, moves and folder creation go straight to the client. Listing walks folders
 * recursively, groups matching file names per folder into clsFolderInfo records, and returns the
 * total count. Failures are rethrown either as clsException or as a plain Exception that carries
 * only the inner message.
 */
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.FileAccess;
using PrilaNor.BISuit.Framework;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrilaNor.BISuit.BizLogic.MarkHelper;

namespace PrilaNor.BISuit.Utilities.SFTP
{
    internal class clsSFTPServiceHelper
    {
        #region Fields

        private SftpClient sftp;

        public bool Connected
        {
            get { return sftp.IsConnected; }
        }

        private string _actionName = "SFTP Ops";

        #endregion

        #region Constructor

        public clsSFTPServiceHelper(clsConnectionCredential connSFTPCred)
        {
            // Password authentication with host, port, account and password taken from the
            // credential.
            sftp = new SftpClient(connSFTPCred.DataSourceName,
                connSFTPCred.ServicePort, connSFTPCred.AccountName, connSFTPCred.AccountPwd);
            //trust the server only with the host key that the known hosts file of the service account holds for it
            string knownHost = connSFTPCred.ServicePort == 22 ? connSFTPCred.DataSourceName
                : string.Format("[{0}]:{1}", connSFTPCred.DataSourceName, connSFTPCred.ServicePort);
            string knownHostsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
            // Read again on each handshake. A line matches when its first space-separated field
            // lists the host among comma-separated names, its second equals the key type, and its
            // third equals the Base64 of the received key. Without a file or a match the key is
            // refused and connecting fails.
            sftp.HostKeyReceived += (sender, e) => e.CanTrust = System.IO.File.Exists(knownHostsFile)
                && System.IO.File.ReadAllLines(knownHostsFile).Select(line => line.Split(' ')).Any(item => item.Length > 2
                    && item[0].Split(',').Contains(knownHost) && item[1] == e.HostKeyName && item[2] == Convert.ToBase64String(e.HostKey));
        }

        #endregion

        #region Help Function

        public bool Connect()
        {
            try
            {
                // Makes Connect safe to call repeatedly, so nested or recursive operations reuse
                // an open session.
                if (!Connected)
                {
                    sftp.Connect();
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new clsException(_actionName, "Failed to connect the SFTP", ex);
            }
        }

        public void Disconnect()
        {
            try
            {
                // Disconnect is a no-op when already closed, which lets methods disconnect early
                // and again in finally.
                if (sftp != null && Connected)
                {
                    sftp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                throw new clsException(_actionName, "Failed to disconnect the SFTP", ex);
            }
        }

        #endregion

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localPath">本地路径</param>
        /// <param name="remotePath">服务器路径</param>
        public void Put(string localPath, string remotePath)
        {
            try
            {
                // The local file is opened before connecting, so a missing local file never opens
                // a session.
                using (FileStream uploadfileStream = System.IO.File.OpenRead(localPath))
                {
                    Connect();
                    sftp.UploadFile(uploadfileStream, remotePath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("SFTP文件上传失败，原因：{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="dstFolderName">服务器目录</param>
        /// <param name="fileName">文件名</param>
        /// <param name="fileContentData">文件内容</param>
        /// <param name="isOverwriteExistingFile">an existing file is kept (0 returned) unless this is set</param>
        public int UploadFile(string dstFolderName, string fileName, byte[] fileContentData, bool isOverwriteExistingFile)
        {
            try
            {
                using (MemoryStream uploadfileStream = new MemoryStream(fileContentData))
                {
                    Connect();
                    string remotePath = clsString.CombinePathWithSlash(dstFolderName, fileName);
                    // Keeping an existing file returns 0 from inside the using block; the stream
                    // is still disposed and the finally still disconnects.
                    if (!isOverwriteExistingFile && sftp.Exists(remotePath))
                    {
                        return 0;
                    }
                    sftp.UploadFile(uploadfileStream, remotePath);
                }
                return 1;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("SFTP文件上传失败，原因：{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="remotePath">服务器路径</param>
        /// <param name="localPath">本地路径</param>
        public void GetFile(string remotePath, string localPath)
        {
            try
            {
                Connect();
                byte[] files = sftp.ReadAllBytes(remotePath);
                // Closes the session before the local write, so a slow or failing disk write does
                // not hold the connection open.
                Disconnect();
                System.IO.File.WriteAllBytes(localPath, files);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("SFTP文件获取失败，原因：{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        public byte[] GetFileContent(string remoteFileName)
        {
            try
            {
                Connect();
                return sftp.ReadAllBytes(remoteFileName);
            }
            catch (Exception ex)
            {
                throw new clsException(_actionName, remoteFileName, string.Format("Failed to read the file content:{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="remoteFile">服务器文件地址</param>
        public void Delete(string remoteFile)
        {
            try
            {
                Connect();
                sftp.Delete(remoteFile);
                Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("SFTP文件删除失败，原因：{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// 返回包括子目录在内的所有文件列表
        /// </summary>
        /// <returns>the number retrieved file</returns>
        public int GetFileList(string remoteDstFolder, clsFileNameMatcher fileMatcher,
            bool includingSubFolder, ref List<clsFolderInfo> arrRetrivedFileList)
        {
            int iCountofRetrivedFile = 0;
            try
            {
                remoteDstFolder = clsString.CleanNewLineEnterTab(remoteDstFolder);
                // The root is replaced by an empty path, so child paths are built without a
                // leading slash ("in", then "in/x"), relative to the login folder.
                if (string.Equals(remoteDstFolder, "/"))
                {
                    remoteDstFolder = string.Empty;
                }
                Connect();
                // The listing is taken and the session closed before the loop, so each recursive
                // call below opens its own connection.
                IEnumerable<SftpFile> sftpFiles = sftp.ListDirectory(remoteDstFolder);
                Disconnect();
                //Scan files
                var folderInfo = new clsFolderInfo();
                folderInfo.mFolderName = remoteDstFolder;
                foreach (SftpFile file in sftpFiles)
                {
                    //有子目录
                    if (file.IsDirectory)
                    {
                        // Skipping "." and ".." via IsSystemFolder is what keeps recursion from
                        // looping on the folder itself or climbing to its parent.
                        if (!IsSystemFolder(file.Name) && includingSubFolder)
                        {
                            string currentProcessingRemotePath = (string.IsNullOrWhiteSpace(remoteDstFolder) ? "" : remoteDstFolder + "/")
                                + file.Name;
                            // The recursive count is added to this folder's count, so the return
                            // value is the total across the whole subtree.
                            iCountofRetrivedFile = iCountofRetrivedFile +
                                GetFileList(currentProcessingRemotePath, fileMatcher, includingSubFolder, ref arrRetrivedFileList);
                        }
                    }
                    else
                    {
                        if (fileMatcher.IsScope(file.Name))
                        {
                            folderInfo.AddFile(file.Name);
                            iCountofRetrivedFile++;
                        }
                    }
                }
                // Folders with no matching files add no entry. Since subfolders are added during
                // the loop, a child's entry appears in the list before its parent's.
                if (folderInfo.Count() > 0)
                {
                    arrRetrivedFileList.Add(folderInfo);
                }
            }
            catch (Exception ex)
            {
                throw new clsException("GetFileList", "", "Fetch file list failed:" + ex.Message);
            }
            finally
            {
                Disconnect();
            }
            return iCountofRetrivedFile;
        }

        /// <summary>
        /// 将文件移动备份
        /// </summary>
        /// <param name="oldRemotePath">旧目录</param>
        /// <param name="newRemotePath">要备份的目的地</param>
        public void Move(string oldRemotePath, string newRemotePath)
        {
            try
            {
                Connect();
                sftp.RenameFile(oldRemotePath, newRemotePath);
                Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("SFTP文件移动失败，原因：{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        public void CreateFolder(string folderName)
        {
            try
            {
                Connect();
                if (!sftp.Exists(folderName))
                {
                    // Checking first keeps repeated calls along the cumulative path from failing
                    // on folders that already exist.
                    sftp.CreateDirectory(folderName);
                }
            }
            catch (Exception ex)
            {
                throw new clsException("CreateSFTPFolder", folderName, string.Format("Create folder failed:{0}", ex.Message));
            }
            finally
            {
                Disconnect();
            }
        }

        #region Internal Helper

        public bool IsSystemFolder(string fldName)
        {
            // Lowercased before comparison, so ".Cache" and ".BASHRC" are treated like their
            // lowercase forms.
            fldName = clsString.CleanNewLineEnterTab(fldName).ToLower();
            if (fldName.Equals(".bash_logout") ||
                    fldName.Equals(".bash_profile") ||
                    fldName.Equals(".bashrc") ||
                    fldName.Equals(".kshrc") ||
                    fldName.Equals(".mozilla") ||
                    fldName.Equals(".config/abrt") ||
                    fldName.Equals(".config") ||
                    fldName.Equals(".cache/abrt") ||
                    fldName.Equals(".cache") ||
                    fldName.Equals(".") ||
                    fldName.Equals(".."))
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
