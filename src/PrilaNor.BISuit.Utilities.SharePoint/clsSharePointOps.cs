/*
 * Reads and writes files in a SharePoint document library over its REST web API. The constructor
 * fixes the site URL and the library's root folder. Every operation builds an API path under the
 * site's /_api/web/ and sends it through MakeRequest, which authenticates with the credential's
 * account and returns the raw response bytes. Listings are read from the verbose OData JSON
 * through GetResults, and ScanFolder walks folders recursively to build the list that GetFileList
 * returns. Folder names in that list are full server-relative URLs, so they can be passed straight
 * back to DownloadFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using PrilaNor.BISuit.BizLogic.MarkHelper;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.FileAccess;
using PrilaNor.BISuit.Framework;

namespace PrilaNor.BISuit.Utilities.SharePoint
{
    /// <summary>
    /// Files of a SharePoint document library through its REST interface: DataSourceName is the site URL,
    /// DatabaseName the library's folder under the site
    /// </summary>
    public class clsSharePointOps : clsFileAccessOpr
    {
        /// <summary>
        /// Kept without a trailing slash, so MakeRequest's format puts exactly one '/' before _api.
        /// </summary>
        private string _siteURL = string.Empty;

        public clsSharePointOps(clsConnectionCredential connCred)
            : base(enuDataSourceCategory.SharePoint, connCred)
        {
            _siteURL = connCred.DataSourceName.TrimEnd('/');
            // The path part of the site URL joined with DatabaseName, which makes the root
            // server-relative, the form the GetFolderByServerRelativeUrl calls expect.
            _rootFolderName = clsString.CombinePathWithSlash(new Uri(_siteURL).AbsolutePath, connCred.DatabaseName);
        }

        public override int UploadFile(string dstFolderName, string fileName, byte[] arrFileContent, bool isOverwriteExistingFile)
        {
            // The destination folder chain is created first, so an upload into a new subfolder has
            // a folder to land in.
            CreateFolder(dstFolderName);
            string folderURL = GetServerRelativeURL(dstFolderName);
            // When overwriting is off and the name is already in the folder (exact, case-sensitive
            // match), nothing is uploaded and 0 is returned. Otherwise the add call always asks
            // SharePoint to overwrite, and 1 is returned for the one file.
            if (!isOverwriteExistingFile && GetFileNames(folderURL).Contains(fileName))
            {
                return 0;
            }
            MakeRequest(string.Format("GetFolderByServerRelativeUrl('{0}')/Files/add(url='{1}',overwrite=true)", folderURL, EscapeFileName(fileName)), "POST", arrFileContent);
            return 1;
        }

        public override byte[] DownloadFile(string sourceFolderName, string fileName)
        {
            // sourceFolderName is used as a server-relative URL, as in the folder names from
            // GetFileList, not as a path under the root.
            return MakeRequest(string.Format("GetFileByServerRelativeUrl('{0}')/$value", clsString.CombinePathWithSlash(sourceFolderName, EscapeFileName(fileName))), "GET", null);
        }

        public override List<clsFolderInfo> GetFileList(string relativedDstFolder, string fileNameFilter, bool includingSubFolder)
        {
            List<clsFolderInfo> folderList = new List<clsFolderInfo>();
            // The trailing slash is trimmed so the starting URL has the same form as the subfolder
            // URLs the server returns.
            ScanFolder(clsString.CombinePathWithSlash(_rootFolderName, relativedDstFolder).TrimEnd('/'), new clsFileNameMatcher(fileNameFilter), includingSubFolder, folderList);
            return folderList;
        }

        public override void CreateFolder(string subFolderName)
        {
            string folderPath = string.Empty;
            // Splits on both kinds of slash and posts each prefix in turn, so parents are created
            // before children: "a/b" posts root/a and then root/a/b.
            foreach (string folderName in clsString.CombinePathWithSlash(_relativedSubFolderName, subFolderName).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folderPath = clsString.CombinePathWithSlash(folderPath, folderName);
                string body = string.Format("{{\"__metadata\":{{\"type\":\"SP.Folder\"}},\"ServerRelativeUrl\":\"{0}\"}}", clsString.CombinePathWithSlash(_rootFolderName, folderPath));
                MakeRequest("folders", "POST", Encoding.UTF8.GetBytes(body));
            }
        }

        public override string ConvertFullPathToRelatived(string pathName)
        {
            string rootFolder = GetServerRelativeURL(string.Empty);
            // The prefix match ignores case under the current culture. A null or blank path, or
            // one outside the root, gives an empty string. If the root is "/sites/t/Docs", then
            // "/sites/t/Docs/x/y.csv" gives "/x/y.csv".
            if (!string.IsNullOrWhiteSpace(pathName) && pathName.StartsWith(rootFolder, StringComparison.CurrentCultureIgnoreCase))
            {
                return pathName.Substring(rootFolder.Length);
            }
            return string.Empty;
        }

        #region REST Helper
        /// <summary>
        /// A file name inside a quoted REST parameter: its quotes doubled, then escaped for the URL
        /// </summary>
        private static string EscapeFileName(string fileName)
        {
            // For example, O'Neil.csv becomes O''Neil.csv, so the quote does not end the quoted
            // parameter.
            return Uri.EscapeDataString(fileName.Replace("'", "''"));
        }

        private string GetServerRelativeURL(string relativedPath)
        {
            // Joins the root, the base class's subfolder and the given path with its separators
            // turned into '/', then drops the trailing slash.
            return clsString.CombinePathWithSlash(clsString.CombinePathWithSlash(_rootFolderName, _relativedSubFolderName), clsString.StdPathWithSplitChar(relativedPath, "/")).TrimEnd('/');
        }

        private void ScanFolder(string folderURL, clsFileNameMatcher fileMatcher, bool includingSubFolder, List<clsFolderInfo> folderList)
        {
            // Each scanned folder keeps its full server-relative URL as its name.
            clsFolderInfo folderInfo = new clsFolderInfo();
            folderInfo.mFolderName = folderURL;
            foreach (string fileName in GetFileNames(folderURL))
            {
                if (fileMatcher.IsScope(fileName))
                {
                    folderInfo.AddFile(fileName);
                }
            }
            // Only folders with at least one matching file go into the list.
            if (folderInfo.Count() > 0)
            {
                folderList.Add(folderInfo);
            }
            // Depth-first: a folder's own entry comes before those of its subfolders, and each
            // subfolder URL is taken from the response's ServerRelativeUrl.
            if (includingSubFolder)
            {
                foreach (JToken folder in GetResults(string.Format("GetFolderByServerRelativeUrl('{0}')/Folders", folderURL)))
                {
                    ScanFolder((string)folder["ServerRelativeUrl"], fileMatcher, includingSubFolder, folderList);
                }
            }
        }

        private List<string> GetFileNames(string folderURL)
        {
            List<string> fileNames = new List<string>();
            foreach (JToken file in GetResults(string.Format("GetFolderByServerRelativeUrl('{0}')/Files", folderURL)))
            {
                fileNames.Add((string)file["Name"]);
            }
            return fileNames;
        }

        private JArray GetResults(string apiPath)
        {
            // Verbose OData wraps collections in d.results, which is cast to an array here.
            return (JArray)JObject.Parse(Encoding.UTF8.GetString(MakeRequest(apiPath, "GET", null)))["d"]["results"];
        }

        private byte[] MakeRequest(string apiPath, string method, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/_api/web/{1}", _siteURL, apiPath));
            request.Method = method;
            // The verbose OData format yields the d.results shape that GetResults reads.
            request.Accept = "application/json;odata=verbose";
            request.Credentials = new NetworkCredential(_connCred.AccountName, _connCred.AccountPwd);
            // Sends the credentials with later requests to the same URI without waiting for a
            // challenge.
            request.PreAuthenticate = true;
            // Only requests with a body set the content type and length; GET calls pass null.
            if (body != null)
            {
                request.ContentType = "application/json;odata=verbose";
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }
            // GetResponse throws WebException for an error status, so a failing call reaches the
            // caller. Otherwise the whole response is buffered in memory and returned.
            using (WebResponse response = request.GetResponse())
            using (MemoryStream content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return content.ToArray();
            }
        }
        #endregion
    }
}
