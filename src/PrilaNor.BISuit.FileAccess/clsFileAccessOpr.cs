/*
 * Provides a base for file operations against a data source, holding the source category, a
 * connection credential, a root folder and a relative subfolder whose value is passed through
 * clsString.CleanNewLineEnterTab when set. The upload, download, listing, folder and path methods
 * are virtual and throw until a subclass overrides them. A helper pulls an error message out of
 * the JSON body of a failed HTTP response. clsFolderInfo pairs a folder name with its file names
 * and is the item type GetFileList returns.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using PrilaNor.BISuit.Framework;
using PrilaNor.BISuit.DataAccess;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#endregion

namespace PrilaNor.BISuit.FileAccess
{
	public class clsFileAccessOpr : MarshalByRefObject, IDisposable
	{
        #region Fields
        public enuDataSourceCategory _dataSourceCategory = enuDataSourceCategory.Mock;

        public clsConnectionCredential _connCred = new clsConnectionCredential();

        public string _rootFolderName = string.Empty;

        private string _relativedFldName = string.Empty;

        /// <summary>
        /// Reads return the value as stored by the setter, so it may differ from what was assigned.
        /// </summary>
        public string _relativedSubFolderName
        {
            get
            {
                return _relativedFldName;
            }
            set
            {
                _relativedFldName = clsString.CleanNewLineEnterTab(value);
            }
        }
        #endregion
        #region Proterties

        #endregion
        #region Contructors
        /// <summary>
        /// Replaces the field defaults of Mock and a new credential with the given values, while
        /// both folder names stay empty until set.
        /// </summary>
        public clsFileAccessOpr(enuDataSourceCategory sourceCategory, clsConnectionCredential connCred)
        {
            _dataSourceCategory = sourceCategory;
            _connCred = connCred;
        }
        #endregion
        #region virtual Methods

        /// <summary>
        /// Calling this or any of the virtual methods below on this type itself throws a plain
        /// Exception.
        /// </summary>
        public virtual int UploadFile(string dstFolderName, string fileName, byte[] arrFileContent, bool isOverwriteExistingFile)
        {
            throw new Exception("Not implemented");
        }

        public virtual byte[] DownloadFile(string sourceFolderName, string fileName)
        {
            throw new Exception("Not implemented");
        }

        public virtual List<clsFolderInfo> GetFileList(string relativedDstFolder, string fileNameFilter, bool includingSubFolder)
        {
            throw new Exception("Not implemented");
        }

        public virtual void CreateFolder(string subFolderName)
        {
            throw new Exception("Not implemented");
        }

        public virtual string CombinePath(string firstPath, string secondPath)
        {
            throw new Exception("Not implemented");
        }

        public virtual string ConvertFullPathToRelatived(string pathName)
        {
            throw new Exception("Not implemented");
        }
        #endregion
        #region IDisposable Members

        public void Dispose()
        {
        }
        #endregion

        /// <summary>
        /// Returns an empty string when the exception has no HTTP response or stream. Otherwise it
        /// reads the body as UTF-8 and expects the path error.message.value, and a body that is not
        /// JSON or lacks that path throws.
        /// </summary>
        public string GetWebExceptionErrMsg(WebException ex)
        {
            string errMsg = string.Empty;

            HttpWebResponse webResponse = ex.Response as HttpWebResponse;
            Stream resStream = webResponse == null ? null : webResponse.GetResponseStream();
            if (resStream != null)
            {
                using (StreamReader sr = new StreamReader(resStream, Encoding.UTF8))
                {
                    errMsg = JObject.Parse(sr.ReadToEnd())["error"]["message"]["value"].ToString();
                }
            }

            return errMsg;
        }
	}
    public class clsFolderInfo
    {
        public string mFolderName { get; set; }

        public List<string> mFileList = new List<string>();

        /// <summary>
        /// Counts every name added, duplicates included.
        /// </summary>
        public int Count()
        {
            return mFileList.Count;
        }

        public void AddFile(string fileName)
        {
            mFileList.Add(fileName);
        }
    }
}
