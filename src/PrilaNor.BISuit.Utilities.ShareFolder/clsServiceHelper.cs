/*
 * Shared-folder file access for the clsFileAccessOpr base: clsShareFolderOps turns relative folder
 * names into paths under a root built from the credential's DataSourceName and DatabaseName, and
 * clsShareFolderServiceHelper does the listing, reading and writing inside a clsSecurityManagerExt
 * scope opened with the same credential. Every path is made by putting CONST_Header_ShareFolder in
 * front of pieces joined with CombinePathWithChar and a backslash. Listing walks subfolders
 * recursively, reading loads a whole file into memory, and writing creates the target folder first
 * and can leave an existing file alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaNor.BISuit.Utilities.ShareFolder;
using PrilaNor.BISuit.BizLogic.MarkHelper;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;
using PrilaNor.BISuit.FileAccess;
using System.IO;

namespace PrilaNor.BISuit.Utilities.ShareFolder
{
    public class clsShareFolderOps:clsFileAccessOpr
    {
        /// <summary>
        /// One helper per instance, built from the same credential as the base class, so every call
        /// made through it uses that credential.
        /// </summary>
        private clsShareFolderServiceHelper _objSF;
        public clsShareFolderOps(clsConnectionCredential connCred)
            : base(enuDataSourceCategory.SharedFolder, connCred)
        {
            _objSF = new clsShareFolderServiceHelper(connCred);
            // The root is the share prefix followed by DataSourceName and DatabaseName. Later
            // methods add the relative parts after this root.
            _rootFolderName =_objSF.CONST_Header_ShareFolder+ clsString.CombinePathWithChar(connCred.DataSourceName, connCred.DatabaseName, '\\');
        }

        public override byte[] DownloadFile(string sourceFolderName, string fileName)
        {
            return _objSF.GetFileContent(sourceFolderName, fileName);
        }

        public override List<clsFolderInfo> GetFileList(string relativedDstFolder, string fileNameFilter, bool includingSubFolder)
        {
            //get clsFileNameMatcher of the file name filter
            clsFileNameMatcher matchFileName = new clsFileNameMatcher(fileNameFilter);

            //declare the list to store the result
            List<clsFolderInfo> arrRef = new List<clsFolderInfo>();

            //get the full computed path name
            string fullPathName = _objSF.CONST_Header_ShareFolder + clsString.CombinePathWithChar(_rootFolderName, relativedDstFolder, '\\');
            // The helper appends to arrRef through the ref parameter and does not replace it. Its
            // integer return value is ignored here.
            _objSF.GetFileList(fullPathName,matchFileName, includingSubFolder, ref arrRef);

            return arrRef;
        }

        /// <summary>
        /// 获得相对于共享文件夹路径的文件的路径格式
        /// </summary>
        /// <param name="pathName"></param>
        /// <returns></returns>
        public override string ConvertFullPathToRelatived(string pathName)
        {
            // The prefix is rebuilt on each call from the current _relativedSubFolderName, so the
            // result follows any change to that sub folder.
            string prefix=_objSF.CONST_Header_ShareFolder+ clsString.CombinePathWithChar(_rootFolderName,_relativedSubFolderName, '\\');
            // Only the length of the path is checked, not its content. A blank path, or one
            // shorter than the prefix, gives an empty string.
            if(!string.IsNullOrWhiteSpace(pathName) && pathName.Length>=prefix.Length)
                return pathName.Substring(prefix.Length-1);

            return string.Empty;
        }

        public override void CreateFolder(string subFolderName)
        {
            // Both '\\' and '/' split the path and empty pieces are dropped. For example, "a//b\\"
            // becomes { "a", "b" }.
            string[] arrFolders=clsString.CombinePathWithChar(_relativedSubFolderName,subFolderName,'\\').Split(new char[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries);
            if(arrFolders!=null && arrFolders.Length>0)
            {
                string curLocation = String.Empty;
                for(int i=0;i<arrFolders.Length;i++)
                {
                    //计算总的目录
                    curLocation = clsString.CombinePathWithChar(curLocation, arrFolders[i], '\\');

                    // Each pass adds one more level. For { "a", "b" } it checks root\a and then
                    // root\a\b, so parents are made before their children.
                    string curFolder= _objSF.CONST_Header_ShareFolder+clsString.CombinePathWithChar(_rootFolderName,curLocation,'\\');
                    if (!Directory.Exists(curFolder))
                          Directory.CreateDirectory(curFolder);
                }
            }
        }

        /// <summary>
        /// 得到路径全称的文件上传到指定的服务器上
        /// </summary>
        /// <param name="dstFolderName"></param>
        /// <param name="fileName"></param>
        /// <param name="arrFileContent"></param>
        /// <param name="isOverwriteExistingFile"></param>
        /// <returns></returns>
        public override int UploadFile(string dstFolderName, string fileName, byte[] arrFileContent, bool isOverwriteExistingFile)
        {
            //std the folder location
            dstFolderName = clsString.StdPathWithSplitChar(dstFolderName, "\\");

            //compute the full distination folder.
            string fullFolderName=clsString.CombinePathWithChar(_relativedSubFolderName, dstFolderName, '\\');
            // The final folder is root, then the sub folder, then the cleaned dstFolderName. The
            // helper receives this full path and not a relative one.
            fullFolderName = _objSF.CONST_Header_ShareFolder + clsString.CombinePathWithChar(_rootFolderName, fullFolderName, '\\');

            //call to save
            return _objSF.UploadFile(fullFolderName, fileName, arrFileContent, isOverwriteExistingFile);
        }
    }

    public class clsShareFolderServiceHelper
    {
        clsConnectionCredential _curConnCred;
        /// <summary>
        /// The value is a verbatim string holding two backslashes, the start of a UNC path. It is a
        /// public field, so callers can change it.
        /// </summary>
        public string CONST_Header_ShareFolder = @"\\";

        public clsShareFolderServiceHelper(clsConnectionCredential connShareFolderCred)
        {
            _curConnCred=connShareFolderCred;
        }

        /// <summary>
        /// 获得一个共享文件夹下面的所有文件列表
        /// </summary>
        /// <param name="fullPathName"></param>
        /// <param name="fileMatcher"></param>
        /// <param name="includingSubFolder"></param>
        /// <param name="arrRetrivedFileList"></param>
        public int GetFileList(string fullPathName, clsFileNameMatcher fileMatcher, bool includingSubFolder, ref List<clsFolderInfo> arrRetrivedFileList)
        {
            // This name is put into any clsException thrown from here, and it is the same at every
            // level of the recursion.
            const string C_CurFunctionName = "GetFileList";
            int retCount = 0;

            try
            {
                fullPathName = clsString.CleanNewLineEnterTab(fullPathName);

                //make access granted
                using (clsSecurityManagerExt secureMgr = new clsSecurityManagerExt(_curConnCred))
                {
                    // Impersonation starts before any directory access. Each recursive call opens
                    // its own scope inside its parent's scope.
                    secureMgr.BeginImpersonate();

                    //获得当前路径的文件夹内容
                    clsFolderInfo arrFileList = new clsFolderInfo();
                    arrFileList.mFolderName = fullPathName;

                    DirectoryInfo di = new DirectoryInfo(fullPathName);

                    //get file list whatever exists matched or not 
                    foreach (System.IO.FileInfo file in di.GetFiles())
                    {
                        //if matched
                        if (fileMatcher.IsScope(file.Name))
                        {
                            arrFileList.AddFile(file.Name);
                        }
                    }

                    //add the current folder file
                    if (arrFileList.Count() > 0)
                        arrRetrivedFileList.Add(arrFileList);

                    //need to handle all subfolder
                    if (includingSubFolder)
                    {
                        foreach (var folder in di.GetDirectories())
                        {
                            string curPathName= folder.FullName;
                            // FullName is already a full path, so no prefix is added before
                            // recursing.
                            retCount += GetFileList(curPathName, fileMatcher, includingSubFolder, ref arrRetrivedFileList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one already wrapped at a deeper level, is wrapped again
                // with only ex.Message kept, so the message grows with each level.
                throw new clsException(C_CurFunctionName, "", "Fetch file list failed:" + ex.Message);
            }
            return retCount;
        }

        public byte[] GetFileContent(string fullPathName, string fileName)
        {
            byte[] fileContent = null;
            using(clsSecurityManagerExt secureMgr=new clsSecurityManagerExt(_curConnCred))
            {
                secureMgr.BeginImpersonate();

                // The share prefix is added to the folder passed in, and the file is opened for
                // reading in full. A missing file throws here; there is no catch.
                var fs = new FileStream(CONST_Header_ShareFolder + clsString.CombinePathWithChar(fullPathName, fileName, '\\'), FileMode.Open);
                fileContent = new Byte[fs.Length];
                // A single Read call asked for the whole stream length fills the buffer.
                fs.Read(fileContent, 0, fileContent.Length);
                fs.Close();
                fs.Dispose();
            }
            return fileContent;
        }

        //Upload File To Server
        public int UploadFile(string dstFolderName, string fileName, byte[] arrFileContent, bool isOverwriteExistingFile)
        {
            int ret = 0;
            using(clsSecurityManagerExt secureMgr=new clsSecurityManagerExt(_curConnCred))
            {
                secureMgr.BeginImpersonate();

                // A missing target folder is created under the impersonated identity before the
                // write. A blank folder name skips this step.
                if(!string.IsNullOrWhiteSpace(dstFolderName) && !Directory.Exists(dstFolderName))
                    Directory.CreateDirectory(dstFolderName);

                string fullFileName = clsString.CombinePathWithChar(dstFolderName, fileName, '\\');
                // Returns 0 without writing when overwriting is off and the file exists. Returns 1
                // after a write.
                if (!isOverwriteExistingFile && File.Exists(fullFileName))
                    return ret;

                File.WriteAllBytes(fullFileName, arrFileContent);
                ret = 1;
            }
            return ret;
        }
    }
}
