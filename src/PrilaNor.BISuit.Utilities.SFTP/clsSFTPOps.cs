/*
 * Adapts the shared file-access contract to an SFTP server by turning folder and file names into
 * remote paths and handing each call to one clsSFTPServiceHelper built from the same credential.
 * Names are stripped of newline, carriage-return and tab characters before use, and uploads and
 * folder creation put the base class's relative sub folder in front of the given folder. Folder
 * creation runs before each upload so the whole target path exists. Each helper call opens and
 * closes its own connection.
 */
using PrilaNor.BISuit.BizLogic.MarkHelper;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.FileAccess;
using PrilaNor.BISuit.Framework;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;

namespace PrilaNor.BISuit.Utilities.SFTP
{
    public class clsSFTPOps : clsFileAccessOpr
    {
        /// <summary>
        /// Made once per instance; it holds the only SftpClient, so every operation here shares one
        /// connection setting.
        /// </summary>
        private clsSFTPServiceHelper _objSFTP;

        public clsSFTPOps(clsConnectionCredential connSFTPCred)
            : base(enuDataSourceCategory.SFTP, connSFTPCred)
        {
            _objSFTP = new clsSFTPServiceHelper(connSFTPCred);
        }

        public override byte[] DownloadFile(string sourceFolderName, string fileName)
        {
            sourceFolderName = clsString.CleanNewLineEnterTab(sourceFolderName);
            if (string.IsNullOrWhiteSpace(sourceFolderName))
            {
                sourceFolderName = "/";
            }
            fileName = clsString.CleanNewLineEnterTab(fileName);
            string sftpFileName = string.Empty;
            // The root gives a bare file name, resolved against the session's working folder;
            // otherwise "in" and "a.csv" give "in/a.csv". Unlike uploads, no relative sub folder
            // is put in front.
            if (string.Equals(sourceFolderName, "/", StringComparison.CurrentCultureIgnoreCase))
            {
                sftpFileName = fileName;
            }
            else
            {
                sftpFileName = string.Format("{0}/{1}", sourceFolderName, fileName);
            }
            return _objSFTP.GetFileContent(sftpFileName);
        }

        public override List<clsFolderInfo> GetFileList(string dstFolder, string fileNameFilter, bool includingSubFolder)
        {
            clsFileNameMatcher fileMatcher = new clsFileNameMatcher(fileNameFilter);
            List<clsFolderInfo> retrievedFileList = new List<clsFolderInfo>();
            _objSFTP.GetFileList(dstFolder, fileMatcher, includingSubFolder, ref retrievedFileList);
            return retrievedFileList;
        }

        public override int UploadFile(string dstFolderName, string fileName,
            byte[] arrFileContent, bool isOverwriteExistingFile)
        {
            int resultCode = 0;
            try
            {
                // Creates the folder before the sub folder is added here, because CreateFolder
                // adds it itself.
                CreateFolder(dstFolderName);
                dstFolderName = clsString.CombinePathWithSlash(_relativedSubFolderName, dstFolderName);
                resultCode = _objSFTP.UploadFile(dstFolderName, fileName, arrFileContent, isOverwriteExistingFile);
            }
            catch (Exception ex)
            {
                // Keeps only the inner message, so the helper's own text and stack are not carried
                // over.
                throw new clsException("UploadFile", fileName, ex.Message);
            }
            return resultCode;
        }

        public override void CreateFolder(string subFolderName)
        {
            subFolderName = clsString.CombinePathWithChar(_relativedSubFolderName, subFolderName, '\\');
            // Joins with a backslash but splits on both separators, so mixed input such as "a\b/c"
            // gives "a", "b", "c".
            string[] folderNameList = subFolderName.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (folderNameList != null && folderNameList.Length > 0)
            {
                string outputFolder = string.Empty;
                for (int i = 0; i < folderNameList.Length; i++)
                {
                    // Builds cumulative slash paths "a", "a/b", "a/b/c", so each parent exists
                    // before its child; every step is a separate connect and disconnect.
                    outputFolder = clsString.CombinePathWithSlash(outputFolder, folderNameList[i]);
                    _objSFTP.CreateFolder(outputFolder);
                }
            }
        }

        public override string ConvertFullPathToRelatived(string pathName)
        {
            string rootFolder = clsString.CombinePathWithChar(_rootFolderName, _relativedSubFolderName, '\\');
            if (!string.IsNullOrWhiteSpace(pathName))
            {
                if (pathName.Length >= rootFolder.Length)
                {
                    // Cuts at one less than the root length, so the last character of the root
                    // prefix stays in the result; blank paths, or paths shorter than the root,
                    // give an empty string.
                    return pathName.Substring(rootFolder.Length - 1);
                }
            }
            return string.Empty;
        }
    }
}
