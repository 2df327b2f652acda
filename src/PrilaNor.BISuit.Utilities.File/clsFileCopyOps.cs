/*
 * Runs one file-copy execution task. It loads the task definition and its file-copy detail row,
 * then expands customized parameters in the scripts, folder pattern and filters. It builds a
 * destination file accessor from the destination credential's data source category and copies each
 * configured source into it. Folder-based sources (SharePoint, share folder, SFTP) are scanned and
 * copied file by file; other sources upload a single byte payload taken from a generator or from
 * the stored row. Optional pre and post SQL scripts run against the case's working database under
 * impersonation, and the finally block writes the task status.
 */
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.FileAccess;
using PrilaNor.BISuit.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace PrilaNor.BISuit.Utilities.File
{
    /// <summary>
    /// Depends on the base class for _ObjExecProvider, _ObjResProvider, _CurDataProvider and for
    /// the Record_SvcOpsLog, Update_ExecTask_Status and Check_ExecTask_IsProcessing helpers used
    /// throughout.
    /// </summary>
    public class clsFileCopyOps : clsServiceBasicDataOpr
    {
        /// <summary>
        /// Returns nothing; the outcome is reported through the ops log and the status update in
        /// finally. Exceptions raised in the main body are caught and logged rather than rethrown,
        /// and taskCategory is only passed through to log entries.
        /// </summary>
        public void FileCopy(string execCaseID, string execTaskID, string taskCategory, string taskID)
        {
            // Starts true and is cleared only by the catch blocks, so finally can choose between
            // Completed and Error status.
            bool isSucceed = true;
            string errMsg = string.Empty;
            string funcName = "FileCopy";

            //task info
            string designTaskID = string.Empty;
            // These task fields are declared outside the try so the catch and finally log calls
            // can use whatever was loaded before a failure; an invalid ExecTaskID, for example,
            // leaves taskName empty in the error entry.
            string taskName = string.Empty;
            string preScriptOnDst = string.Empty;
            string postScriptOnDst = string.Empty;
            string dstDatabaseID = string.Empty;
            int dataVersion = 0;

            string fileCopyID = string.Empty;
            string dstFolderPattern = string.Empty;
            string fileFilters = string.Empty;
            bool isIncludedSubFolder = false;
            bool isOverwrite = false;
            // Sums fileCopiedInStep over all sources and is reported only in the success entry
            // written in finally.
            int totalFileCopiedInTask = 0;


            // resConnCred and resAccessOpr stay null when the case has no working database ID, and
            // that null accessor is what skips both the pre and the post script.
            clsConnectionCredential resConnCred = null;
            clsDataAccessOpr resAccessOpr = null;
            clsConnectionCredential dstConnCred = null;
            // Read by the WebException handler to format the error message, so it is null if the
            // failure happens before the destination accessor is built.
            clsFileAccessOpr dstFileAccess = null;
            clsFileAccessOpr srcFileAccess = null;

            try
            {
                dtEXECTaskListVw objDesignTask = null;

                //reset task workingDBID according the taskID
                string contextDBID = _ObjExecProvider.GetExecCaseWorkingDBID(execCaseID);
                // A blank working database ID is not an error; the task continues without a script
                // connection.
                if (!string.IsNullOrWhiteSpace(contextDBID))
                {
                    resConnCred = _ObjResProvider.GetConnectionCredForDatabase(contextDBID
                        , enuAccountCategory.Administrator
                        , enuDataAccessLevel.AllowSelectInsertUpdatePlusObjects);
                    // Builds the data access object from the credential's data source category and
                    // connection string; the scripts later run through this object.
                    resAccessOpr = GetSpeicalDataSourceAccessOpr(resConnCred.DataSourceCategory, resConnCred.GetConnectionString());
                }

                //check task exists         
                objDesignTask = new dtBaseOpr(new dtEXECTaskListVw(new typLoginUserInfo()), _CurDataProvider).
                    SearchByID(execTaskID) as dtEXECTaskListVw;
                // A missing execution row throws clsException, which the clsException handler logs
                // with funcName as the action name.
                if (objDesignTask != null)
                {
                    designTaskID = objDesignTask.mTaskID;
                    taskName = objDesignTask.mTaskName;
                    dstDatabaseID = objDesignTask.mDstDatabaseID;
                    preScriptOnDst = objDesignTask.mPreScriptOnDst;
                    postScriptOnDst = objDesignTask.mFinScriptOnDst;
                    dataVersion = objDesignTask.mTaskDataVersion;

                    //select wrapped detail objects
                    dtBaseOpr objPKG = new dtBaseOpr(new dtPKGTaskFileCopy(new typLoginUserInfo()) 
                        , _CurDataProvider);
                    clsQuery taskPKGQuery = objPKG.mCurDataInfo.GetQuerySet();
                    // Filters on the design task ID read from the execution row, not on
                    // execTaskID.
                    taskPKGQuery.mWhereSet.AddItem("TaskID", designTaskID);
                    ArrayList objDetailSet = objPKG.SearchIntoArrayList(taskPKGQuery);
                    if (objDetailSet != null && objDetailSet.Count > 0)
                    {
                        // Only the first matching detail row is read; any further rows for the
                        // same task are ignored.
                        Hashtable objDetail = objDetailSet[0] as Hashtable;
                        fileCopyID = clsArrayOpr.GetHashTableString(objDetail, "FileCopyID");
                        dstFolderPattern = clsArrayOpr.GetHashTableString(objDetail, "DstFolderPattern");
                        fileFilters = clsArrayOpr.GetHashTableString(objDetail, "FileFilters");
                        // Stored integer flags count as true when greater than zero, so 1 enables
                        // and 0 disables subfolder scanning and overwriting.
                        isIncludedSubFolder = clsArrayOpr.GetHashTableInt(objDetail, "IsIncludedSubFolder") > 0;
                        isOverwrite = clsArrayOpr.GetHashTableInt(objDetail, "IsOverwrite") > 0;
                    }
                    else
                        throw new clsException(funcName, "", "Invalid File Copy TaskID");
                }
                else
                    throw new clsException(funcName, "", "Invalid ExecTaskID");


                //customized parameters
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, preScriptOnDst, ref preScriptOnDst);
                // Each value is passed both as input and as the ref output, so it is replaced in
                // place by its expanded form; the pre script, expanded in the line above, is
                // treated the same way.
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, postScriptOnDst, ref postScriptOnDst);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, dstFolderPattern, ref dstFolderPattern);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, fileFilters, ref fileFilters);

                //dst location
                dstConnCred = _ObjResProvider.GetConnectionCredForDatabase(dstDatabaseID
                    , enuAccountCategory.Administrator
                    , enuDataAccessLevel.AllowSelectInsert);
                // An empty destination credential throws before any script runs or any file is
                // copied.
                if (dstConnCred.IsEmpty)
                    throw new clsException(funcName, dstDatabaseID, "Invalid dst database connection");
                else
                {
                    // The destination accessor type follows the credential's data source category;
                    // all three supported kinds share the clsFileAccessOpr surface used below.
                    switch (dstConnCred.DataSourceCategory)
                    {
                        case enuDataSourceCategory.ShareFolder:
                            dstFileAccess = new ShareFolder.clsShareFolderOps(dstConnCred);
                            break;

                        case enuDataSourceCategory.SharePoint:
                            dstFileAccess = new SharePoint.clsSharePointOps(dstConnCred);
                            break;

                        case enuDataSourceCategory.SFTP:
                            dstFileAccess = new SFTP.clsSFTPOps(dstConnCred);
                            break;
                        // Any other category throws here, so an unsupported destination also stops
                        // the task before the pre script.
                        default:
                            throw new clsException(funcName, dstConnCred.DataSourceCategory.ToString()
                                , "Not supported data source category.");
                    }
                    // Assigned after parameter expansion so the destination accessor works with
                    // the expanded folder pattern.
                    dstFileAccess._relativedSubFolderName = dstFolderPattern;

                    //Pre script on dst
                    if (!string.IsNullOrWhiteSpace(preScriptOnDst) && resAccessOpr != null)
                    {
                        // The pre script runs only when it is non-blank and a working database
                        // accessor exists. The processing check runs first, then the data version
                        // check inside the impersonation scope, and the script executes after both
                        // calls return.
                        Check_ExecTask_IsProcessing(funcName, execTaskID);
                        // The using block ends the impersonation when the script finishes or
                        // throws.
                        using (clsSecurityManagerExt secImp = new clsSecurityManagerExt(resConnCred)) 
                        {
                            secImp.BeginImpersonate();
                            _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, dataVersion);
                            resAccessOpr.ExecuteNonQuery(preScriptOnDst);
                        }
                    }



                    //get file copy source
                    dtBaseOpr objFileCopySrcDTO = new dtBaseOpr(new dtPKGTaskFileCopySrcItemsVw(new typLoginUserInfo())
                    , _CurDataProvider);
                    clsQuery srcQs = objFileCopySrcDTO.mCurDataInfo.GetQuerySet();
                    srcQs.mWhereSet.AddItem("FileCopyID", fileCopyID);
                    // Source rows are processed one after another; anything thrown outside the
                    // per-file try below leaves this loop and skips the post script.
                    foreach (Hashtable objSrcItem in objFileCopySrcDTO.SearchIntoArrayList(srcQs))
                    {
                        int fileCopiedInStep = 0;
                        string srcCategory = clsArrayOpr.GetHashTableString(objSrcItem, "LocationCategory");
                        string srcDatabaseID = clsArrayOpr.GetHashTableString(objSrcItem, "SrcLocationID");
                        string srcSubFolderName = clsArrayOpr.GetHashTableString(objSrcItem, "SubFolderName");
                        string srcDSName = clsArrayOpr.GetHashTableString(objSrcItem, "DSName");
                        string srcDatabaseName = clsArrayOpr.GetHashTableString(objSrcItem, "DatabaseName");
                        string specificFileName = clsArrayOpr.GetHashTableString(objSrcItem, "SpecificFileName");
                        string genTaskNo = clsArrayOpr.GetHashTableString(objSrcItem, "GenTaskNo");  //for generator only
                        string genTaskName = clsArrayOpr.GetHashTableString(objSrcItem, "GenTaskName");  //for generator only

                        string srcName = string.Empty;
                        // The subfolder name is expanded in place like the task-level values
                        // before it is made path-safe.
                        _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, srcSubFolderName, ref srcSubFolderName);

                        //diff file pick up for different data source location
                        clsConnectionCredential srcConnCred = new clsConnectionCredential();
                        // The sanitized name is used both as the source accessor's relative folder
                        // and as the scan root passed to GetFileList.
                        srcSubFolderName = clsString.GetSaftyPathName(srcSubFolderName);
                        // Categories are matched case-insensitively against the enum names, so a
                        // stored "sharepoint" selects the SharePoint branch.
                        if (srcCategory.Equals(enuDataSourceCategory.SharePoint.ToString(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Source credentials are requested with DenyAccess as the access
                            // level, unlike the destination, which asks for AllowSelectInsert.
                            srcFileAccess = new SharePoint.clsSharePointOps(_ObjResProvider.GetConnectionCredForDatabase(srcDatabaseID
                                , enuAccountCategory.Administrator
                                , enuDataAccessLevel.DenyAccess));
                            srcFileAccess._relativedSubFolderName = srcSubFolderName;
                            srcName = string.Format("[{0}]-[{1}]-[{2}]", srcDSName, srcDatabaseName, srcSubFolderName);
                        }
                        else if (srcCategory.Equals(enuDataSourceCategory.ShareFolder.ToString(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            srcFileAccess = new ShareFolder.clsShareFolderOps(_ObjResProvider.GetConnectionCredForDatabase(srcDatabaseID
                                , enuAccountCategory.Administrator
                                , enuDataAccessLevel.DenyAccess));
                            srcFileAccess._relativedSubFolderName = srcSubFolderName;
                            srcName = string.Format("[{0}]-[{1}]-[{2}]", srcDSName, srcDatabaseName, srcSubFolderName);
                        }
                        else if (srcCategory.Equals(enuDataSourceCategory.SFTP.ToString(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            srcFileAccess = new SFTP.clsSFTPOps(_ObjResProvider.GetConnectionCredForDatabase(srcDatabaseID
                                , enuAccountCategory.Administrator
                                , enuDataAccessLevel.DenyAccess));
                            srcFileAccess._relativedSubFolderName = srcSubFolderName;
                            srcName = string.Format("[{0}]-[{1}]-[{2}]", srcDSName, srcDatabaseName, srcSubFolderName);
                        }
                        else
                        {
                            // Reset to null so the folder-scan block below is skipped for this row
                            // and an accessor left from a previous row is not reused.
                            srcFileAccess = null;
                            byte[] fileData = null;

                            //data source comes from Generator
                            if (srcCategory.IndexOf("Generate", StringComparison.CurrentCultureIgnoreCase) > -1)
                            {
                                // specificFileName is passed by ref, so the generator lookup can
                                // change the name used for the upload below.
                                fileData = PickUpGeneratorFile(srcDatabaseID, execCaseID, ref specificFileName);
                                srcName = string.Format("[{0}]-[{1}]", genTaskNo, genTaskName);
                            }
                            else  //data source comes from customization
                            {
                                fileData = clsArrayOpr.GetHashTableByteArray(objSrcItem, "FileByteData");
                                srcName = specificFileName;
                            }

                            //transfer file
                            fileCopiedInStep = dstFileAccess.UploadFile(string.Empty, specificFileName, fileData, isOverwrite);
                        }

                        // Only the three folder-based source kinds set srcFileAccess, so only they
                        // reach the scan and copy section.
                        if (srcFileAccess != null)
                        {
                            //>>---------------Planning-------------------
                            Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                                , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                                , dataVersion, enuTaskStatusCategory.Completed.ToString()
                                , "Scanning", 0);

                            //in order to scan the sub folders included in the folder and get the files.
                            List<clsFolderInfo> scanResult = srcFileAccess.GetFileList(srcSubFolderName
                                , fileFilters, isIncludedSubFolder);
                            //statistic of files
                            int totalFileInStep = 0;
                            // Adds up the file count of every scanned folder, e.g. three folders
                            // of ten files give totalFileInStep 30.
                            foreach (clsFolderInfo folder in scanResult)
                            {
                                totalFileInStep += folder.Count();
                            }

                            Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                                , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                                , dataVersion, enuTaskStatusCategory.Completed.ToString()
                                , string.Format("{1} files and {0} folders Scanned", scanResult.Count, totalFileInStep), 0);

                            //<<-------------- Planning ------------------

                            //>>----------------prepare file before copy------
                            foreach (clsFolderInfo folder in scanResult)
                            {
                                // The folder path is made relative to the source root so the
                                // destination mirrors the source structure under its own folder
                                // pattern.
                                string folderRelativedPath = srcFileAccess.ConvertFullPathToRelatived(folder.mFolderName);
                                folderRelativedPath = clsString.GetSaftyPathNameConvert(folderRelativedPath);

                                Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                                        , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                                        , dataVersion, enuTaskStatusCategory.Completed.ToString()
                                        , string.Format("{0} start syncronized", folderRelativedPath), 0);

                                // The folder is created before any of its files are uploaded.
                                dstFileAccess.CreateFolder(folderRelativedPath);

                                int fileCopyInFolder = 0;
                                foreach (string fileName in folder.mFileList)
                                {
                                    try
                                    {
                                        // A file that fails to download or upload is logged with
                                        // its folder and name as action data and skipped, adds
                                        // nothing to the count, and the loop moves on to the next
                                        // file.
                                        byte[] fileData = srcFileAccess.DownloadFile(folder.mFolderName, fileName);
                                        fileCopyInFolder += dstFileAccess.UploadFile(folderRelativedPath, fileName, fileData, isOverwrite);

                                        //post a reslut every 50 files
                                        if (fileCopyInFolder % 50 == 0)
                                        {
                                            // The interim entry fires whenever the running count
                                            // is a multiple of 50 after an upload, e.g. at 50 and
                                            // 100. Because the count only grows by what UploadFile
                                            // returns, a zero return on the first file also hits 0
                                            // and logs.
                                            Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                                                , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                                                , dataVersion, enuTaskStatusCategory.Completed.ToString()
                                                , string.Format("{0} files copied from {1}", fileCopyInFolder, folder.mFolderName), fileCopyInFolder);

                                            // This check sits inside the per-file try, so anything
                                            // it throws is logged as that file's error and copying
                                            // continues.
                                            Check_ExecTask_IsProcessing(funcName, execTaskID);
                                        }
                                    }
                                    catch (Exception eSync)
                                    {
                                        //<<----  FileCopy Error --
                                        Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory, execCaseID, execTaskID, designTaskID
                                        , taskName, funcName, string.Format("[{0}]-[{1}]", folder.mFolderName, fileName)
                                        , dataVersion, enuTaskStatusCategory.Error.ToString()
                                        , eSync.Message, 0);
                                        //>>---------------------
                                    }
                                }

                                // The folder total only includes files whose upload returned a
                                // count.
                                fileCopiedInStep += fileCopyInFolder;

                                Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                                        , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                                        , dataVersion, enuTaskStatusCategory.Completed.ToString()
                                        , string.Format("{0} files copied from {1}", fileCopyInFolder, folder.mFolderName), fileCopyInFolder);
                                // This check runs after each folder outside the per-file try, so a
                                // throw here leaves the source loop and reaches the outer
                                // handlers.
                                Check_ExecTask_IsProcessing(funcName, execTaskID);
                            }
                            // For folder sources the summary entry names the accessor's root
                            // folder instead of the bracketed label built earlier.
                            srcName = srcFileAccess._rootFolderName;
                            //<<-------------- Prepare file before copy ------------
                        }

                        // Added for every source row, whether its files came from a folder scan or
                        // a single byte upload.
                        totalFileCopiedInTask += fileCopiedInStep;
                        Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                                    , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                                    , dataVersion, enuTaskStatusCategory.Completed.ToString()
                                    , string.Format("{0} files copied from {1}", fileCopiedInStep, srcName), fileCopiedInStep);
                    }

                    //Task Post Script
                    if (!string.IsNullOrWhiteSpace(postScriptOnDst) && resAccessOpr != null)
                    {
                        // Same guards and order as the pre script, but it runs only after every
                        // source has been processed without an escaping exception.
                        Check_ExecTask_IsProcessing(funcName, execTaskID);
                        using (clsSecurityManagerExt secImp = new clsSecurityManagerExt(resConnCred))
                        {
                            secImp.BeginImpersonate();
                            _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, dataVersion);
                            resAccessOpr.ExecuteNonQuery(postScriptOnDst);
                        }
                    }
                }
            }
            catch (WebException eWeb)
            {
                isSucceed = false;
                // Prefers the destination accessor's own formatting of the web error and falls
                // back to the exception message when no accessor exists or it returns empty.
                string message = dstFileAccess == null ? string.Empty : dstFileAccess.GetWebExceptionErrMsg(eWeb);
                // The chained assignment stores the chosen text in both errMsg for the status
                // update and message for the log entry.
                errMsg = message = string.IsNullOrEmpty(message) ? eWeb.Message : message;
                //ActiveTask error
                Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                        , execCaseID, execTaskID, designTaskID, taskName, funcName, string.Empty
                        , dataVersion, enuTaskStatusCategory.Error.ToString(), message, 0);
            }
            catch (clsException eCls)
            {
                // Logs the exception's own action name and data instead of funcName, so entries
                // carry the context given where it was thrown.
                isSucceed = false;
                errMsg = eCls.Message;

                //ActiveTask error
                Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                        , execCaseID, execTaskID, designTaskID, taskName, eCls.mActionName, eCls.mActionData
                        , dataVersion, enuTaskStatusCategory.Error.ToString(), eCls.Message, 0);
            }
            catch (Exception e)
            {
                // Catches everything else, including WebException subclasses not matched above,
                // and logs through the overload that takes a bool status.
                isSucceed = false;
                errMsg = e.Message;

                //ActiveTask error
                Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                        , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                        , dataVersion, false, errMsg, 0);
            }
            finally
            {
                // Written on every exit path with the recorded error text, or an empty string on
                // success, and a count of 0.
                Update_ExecTask_Status(execTaskID
                    , isSucceed ? enuTaskStatusCategory.Completed : enuTaskStatusCategory.Error
                    , errMsg, 0);
                // The success entry is the only place the task-wide copy total is reported.
                if (isSucceed)
                {
                    Record_SvcOpsLog(enuServiceCategory.ActiveTask.ToString(), taskCategory
                        , execCaseID, execTaskID, designTaskID, taskName, funcName, ""
                        , dataVersion, true, "File copy completed", totalFileCopiedInTask);
                }
            }
        }
    }
}
