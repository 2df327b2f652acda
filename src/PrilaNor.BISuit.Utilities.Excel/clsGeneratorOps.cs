/*
 * Builds an .xlsx report for one execution task with EPPlus, then publishes it to a shared folder.
 * GenerateReport drives the run. It loads the task and its connection credential and reads the
 * report and sheet definitions through GetReportGenerationInfo. It runs an optional pre-script,
 * then renders raw-data, pivot and chart sheets, in that order, into a local working file. It
 * hands that file to MoveReportFileToProductFolder and finally runs an optional closing script.
 * The three instance path properties are set by GenerateReport and read by the move step, so both
 * must run on the same instance, in that order.
 */
using System;
using System.Linq;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Table;
using OfficeOpenXml.Table.PivotTable;

namespace PrilaNor.BISuit.Utilities.Excel
{
    /// <summary>
    /// Report generator service. The data provider, resource provider and execution provider
    /// members, and the logging and status helpers, are not declared here, so they come from the
    /// base class. The static folder and suffix settings are shared by every instance.
    /// </summary>
    public class clsGeneratorOps : clsServiceBasicDataOpr
    {
        // required attributes for excel generator
        internal static string DefaultNameSuffix = string.Empty;
        /// <summary>
        /// Absolute local parent folder for temporary report files. The static constructor always
        /// leaves it ending in exactly one backslash, so callers can append a sub-folder name
        /// directly. DefaultNameSuffix above is the extension used when a task's generator row
        /// leaves the suffix blank.
        /// </summary>
        internal static string ReportWorkingParentFolder = string.Empty;

        /// <summary>
        /// Per-task scratch folder: ReportWorkingParentFolder plus the exec task ID plus a
        /// backslash. It is set in GenerateReport once the suffix is known to be .xlsx, and
        /// MoveReportFileToProductFolder deletes it after publishing.
        /// </summary>
        internal string ReportLocalWorkingFolder { get; set; }

        /// <summary>
        /// File name with extension, without a folder. It is used both for the local working copy
        /// and for the published copy in the final folder.
        /// </summary>
        internal string ReportFinalName { get; set; }

        /// <summary>
        /// Working folder plus ReportFinalName. EPPlus saves here, and the move step copies from
        /// here and then deletes the file.
        /// </summary>
        internal string ReportLocalFullPath { get; set; }
        #region constructor method

        /// <summary>
        /// Runs once per application domain, before the first use of the class. It reads the two
        /// appSettings keys and falls back to fixed defaults when a key is absent. A key that is
        /// present but empty is taken as is.
        /// </summary>
        static clsGeneratorOps()
        {
            // 获取Excel文件后缀名
            if (ConfigurationManager.AppSettings.AllKeys.Contains("Default_Suffix"))
            {
                DefaultNameSuffix = ConfigurationManager.AppSettings["Default_Suffix"];
            }
            else
            {
                // A missing Default_Suffix key gives .xlsx. GenerateReport rejects every other
                // suffix anyway.
                DefaultNameSuffix = ".xlsx";
            }

            // Normalises the application base directory to end with a single backslash. A base of
            // <base>\ or <base> both give <base>\.
            string strBACKUP_ROOT = AppDomain.CurrentDomain.SetupInformation.ApplicationBase.TrimEnd('\\') + "\\";
            if (ConfigurationManager.AppSettings.AllKeys.Contains("Default_Working_Folder"))
            {
                ReportWorkingParentFolder = ConfigurationManager.AppSettings["Default_Working_Folder"];
            }
            else
            {
                ReportWorkingParentFolder = "WorkingFolder";
            }
            // A relative setting is resolved under the application base. Any trailing backslashes
            // are collapsed to one. With the default value this gives <base>\WorkingFolder\.
            ReportWorkingParentFolder = strBACKUP_ROOT + ReportWorkingParentFolder.TrimEnd('\\') + "\\";
        }
        #endregion

        #region override base class methods
        #endregion
        /// <summary>
        /// Generates and publishes the report for one exec task and always records the outcome. Any
        /// failure inside the try is caught, logged and turned into a HandlingFailed status rather
        /// than being rethrown. The finally block writes the task status with the JSON of the
        /// publish result. execCaseID is passed to every parameter-parsing call, so names and
        /// scripts resolve against the same case.
        /// </summary>
        public void GenerateReport(string execCaseID, string execTaskID, string taskCategory)
        {
            // Starts true and is cleared by either catch block or by a failed final script. The
            // finally block uses it to choose between ReportGenerationSuccessful and
            // HandlingFailed, and to decide whether to write the success log.
            bool finalSvcResult = true;
            string svcActionName = "GenerateExcel";
            string strParseInfo = string.Empty;
            string strErrorInfo = string.Empty;
            string strTaskID = string.Empty;
            string strTaskName = string.Empty;
            string strReportName = string.Empty;
            string strDataSrcConnID = string.Empty;
            string strDataSrcConnName = string.Empty;
            string strPreScript = string.Empty;
            string strFinScript = string.Empty;
            int intTaskDataVersion = 0;
            clsConnectionCredential dataSrcConnCred = null;

            typSupportForCommonGenerator generatorInfo = null;
            // Stays an empty table unless MoveReportFileToProductFolder returns. A failure before
            // or during the move therefore stores an empty JSON object in the task result.
            Hashtable htbResults = new Hashtable();

            clsDataAccessOpr dataSourceAccess = null;
            clsDataAccessOpr dstDataBaseAccess = null;

            try
            {
                // 1. get related infor about the task when get it.
                dtEXECTaskListVw EXECTask_V = new dtBaseOpr(new dtEXECTaskListVw(new typLoginUserInfo()), this._CurDataProvider).SearchByID(execTaskID) as dtEXECTaskListVw;
                // The destination database of the task view is the connection used for the
                // pre-script, the final script and every raw-data sheet query. The data version
                // read here is compared again before each script and each sheet.
                strTaskID = EXECTask_V.mTaskID;
                strTaskName = EXECTask_V.mTaskName;
                strDataSrcConnID = EXECTask_V.mDstDatabaseID;
                strDataSrcConnName = EXECTask_V.mvDstDatabaseName;
                intTaskDataVersion = EXECTask_V.mTaskDataVersion;
                strPreScript = EXECTask_V.mPreScriptOnDst;
                strFinScript = EXECTask_V.mFinScriptOnDst;

                // The credential is requested as an external data source account with read,
                // execute and write level. Writing is needed because the pre- and final scripts
                // run through it.
                dataSrcConnCred = this._ObjResProvider.GetConnectionCredForDatabase(strDataSrcConnID, enuAccountCategory.UseAsExternalDataSourceAccount, enuDataAccessLevel.ReadAndExecuteAndWrite);
                // An empty credential stops the run before any folder or file is touched. The
                // clsException is caught below and logged with the action name GenerateExcel.
                if (dataSrcConnCred.IsEmpty)
                    throw new clsException(svcActionName, "", "Can't found the dest database connection credential infor.");

                // 2. 获取报表生成文件夹生成等细节信息
                generatorInfo = this.GetReportGenerationInfo(execTaskID,
                                                             strTaskID);
                // A blank suffix in the generator row falls back to the configured default. A
                // value such as .XLSX still passes the check below, because the comparison ignores
                // case.
                if (string.IsNullOrWhiteSpace(generatorInfo.FileSuffix))
                {
                    generatorInfo.FileSuffix = DefaultNameSuffix;
                }

                // 2.1 由于LocalWorkingFolder的生成要依据目标文件类型，所以挪到这里
                if (generatorInfo.FileSuffix.Equals(".xlsx", StringComparison.CurrentCultureIgnoreCase))
                {
                    // One sub-folder per exec task keeps concurrent tasks from sharing a working
                    // file. The folder is created later, just before the workbook is opened.
                    this.ReportLocalWorkingFolder = ReportWorkingParentFolder + execTaskID + "\\";
                }
                else
                {
                    // currently only support xlsx
                    throw new clsException(svcActionName, generatorInfo.FileSuffix, "Current service only support to generate the .xlsx file.");
                }

                // 3. 准备开始生成报表
                //    首先执行预脚本，以清空过往产生的历史数据
                dataSourceAccess = base.GetSpeicalDataSourceAccessOpr(dataSrcConnCred);
                // The parsed result is written back into strPreScript through the ref argument.
                // After this call, the variable holds the text that is actually executed.
                this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                           strPreScript,
                                                                           ref strPreScript);

                // A pre-script that is empty or only whitespace after parsing is skipped, together
                // with its version check. Otherwise the task data version is checked first, so the
                // script does not run against a task whose version has changed.
                if (!string.IsNullOrWhiteSpace(strPreScript))
                {
                    this._ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, intTaskDataVersion);
                    try
                    {
                        dataSourceAccess.ExecuteNonQuery(strPreScript);
                    }
                    catch (Exception ex)
                    {
                        // Wrapping under the action name TaskPreScript, with the script text as
                        // action data, lets the clsException handler log exactly which script
                        // failed.
                        throw new clsException("TaskPreScript", strPreScript, ex);
                    }
                }

                // 4. 通过参数信息替换，设置报表和Sheet的名字
                this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                           strFinScript,
                                                                           ref strFinScript);
                // The report name format goes through the same case parameters as the scripts.
                // This overload also returns parse information in strParseInfo.
                this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                           generatorInfo.ReportNameFormat,
                                                                           ref strReportName,
                                                                           ref strParseInfo);
                // Trailing carriage returns and line feeds from parsing are removed before the
                // lower-cased suffix is appended. For example, a parsed name Sales followed by a
                // line feed, with suffix .XLSX, becomes Sales.xlsx.
                ReportFinalName = strReportName.TrimEnd('\r', '\n') + generatorInfo.FileSuffix.ToLower();
                ReportLocalFullPath = this.ReportLocalWorkingFolder + ReportFinalName;

                // 4.1 判断防止缓存EXCEL文件的文件夹是否存在，不存在则创建
                if (!Directory.Exists(this.ReportLocalWorkingFolder))
                {
                    // Creates the per-task working folder on first use. CreateDirectory also
                    // creates any missing parent folders.
                    Directory.CreateDirectory(ReportLocalWorkingFolder);
                }
                // Deleting a leftover file makes EPPlus start a new workbook. Given an existing
                // file, ExcelPackage would open it and add sheets to the old content.
                if (File.Exists(ReportLocalFullPath))
                {
                    File.Delete(ReportLocalFullPath);
                }

                // 4.2 获取生成报表的工作表清单
                dstDataBaseAccess = base.GetSpeicalDataSourceAccessOpr(dataSrcConnCred);
                // The package is bound to ReportLocalFullPath, so Save writes there. Nothing
                // reaches disk before Save.
                using (ExcelPackage ePackage = new ExcelPackage(new FileInfo(ReportLocalFullPath)))
                {
                    // GetReportGenerationInfo appends every raw-data sheet first, then pivot
                    // sheets, then chart sheets. A pivot can therefore read a raw-data sheet
                    // already filled, and a chart can bind to a pivot table already built.
                    foreach (CommonReportWorkSheetInfo sheetInfo in generatorInfo.ReportSheetList)
                    {
                        // The data version is checked before every sheet, so a change to the task
                        // during a long run is caught between sheets rather than only at the
                        // start.
                        this._ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, intTaskDataVersion);
                        // There is no default branch, so a sheet whose type matches none of the
                        // three cases is skipped without error.
                        switch (sheetInfo.SheetType)
                        {
                            case enuReportWorkSheetType.RawData:
                                this.HandleRawDataWorksheetGeneration(execCaseID,
                                                                      execTaskID,
                                                                      sheetInfo,
                                                                      ePackage,
                                                                      dataSrcConnCred,
                                                                      dstDataBaseAccess);
                                break;
                            case enuReportWorkSheetType.Pivot:
                                this.HandlePivotTableWorksheetGeneration(execCaseID,
                                                                         execTaskID,
                                                                         sheetInfo,
                                                                         ePackage);
                                break;
                            case enuReportWorkSheetType.Chart:
                                this.HandlePivotChartWorksheetGeneration(execCaseID,
                                                                         execTaskID,
                                                                         sheetInfo,
                                                                         ePackage);
                                break;
                        }
                    }
                    // Writes the finished workbook to the working file. It must happen before the
                    // move step, which copies that file.
                    ePackage.Save();
                    ePackage.Dispose();
                }
                
                // 5. 将生成好的文件发布到最终目的地文件夹内
                htbResults = this.MoveReportFileToProductFolder(execCaseID,
                                                                execTaskID,
                                                                generatorInfo);

                // 6. 执行收尾脚本
                if (!string.IsNullOrWhiteSpace(strFinScript))
                {
                    // The final script runs only after the file has been published. If it fails,
                    // the task ends as HandlingFailed even though the report already sits in the
                    // final folder.
                    this._ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, intTaskDataVersion);
                    try
                    {
                        dataSourceAccess.ExecuteNonQuery(strFinScript);
                    }
                    catch (Exception ex)
                    {
                        // Clearing the flag before throwing keeps the finally block from reporting
                        // success. The throw jumps to the clsException handler, so the log call
                        // below runs only when the script succeeds.
                        finalSvcResult = false;
                        throw new clsException("FinalScript", strFinScript, ex.Message);
                    }
                    // Logs a successful final script, with its text and data version, under the
                    // task's own category.
                    this.Record_SvcOpsLog(enuServiceCategory.ExceptionMonitoring.ToString(),
                                          taskCategory,
                                          execCaseID,
                                          execTaskID,
                                          strTaskID,
                                          strTaskName,
                                          "TaskFinalScript",
                                          strFinScript,
                                          intTaskDataVersion,
                                          finalSvcResult,
                                          "Task Final Script executed.");
                }
            }
            #region 异常记录处理
            catch (clsException ex)
            {
                // Failures the code raised itself carry their own action name and data, so the log
                // shows which step failed, for example TaskPreScript or MoveToFinalFolder.
                finalSvcResult = false;
                strErrorInfo = ex.Message;
                this.Record_SvcOpsLog(enuServiceCategory.ExceptionMonitoring.ToString(),
                                      taskCategory,
                                      execCaseID,
                                      execTaskID,
                                      strTaskID,
                                      strTaskName,
                                      ex.mActionName,
                                      ex.mActionData,
                                      intTaskDataVersion,
                                      enuTaskStatusCategory.HandlingFailed.ToString(),
                                      ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, such as a file system or EPPlus error, is logged under the
                // generic GenerateExcel action with no action data.
                finalSvcResult = false;
                strErrorInfo = ex.Message;
                this.Record_SvcOpsLog(enuServiceCategory.ExceptionMonitoring.ToString(),
                                      taskCategory,
                                      execCaseID,
                                      execTaskID,
                                      strTaskID,
                                      strTaskName,
                                      svcActionName,
                                      "",
                                      intTaskDataVersion,
                                      false,
                                      strErrorInfo);
            }
            #endregion
            finally
            {
                // Runs on success and on failure, so every run updates the task status exactly
                // once. The result JSON contains ExecTaskID, FileName and FilePath only when the
                // move succeeded.
                string resultsOut = clsJSON.Encode(htbResults);
                this.Update_ExecTask_Status(execTaskID, 
                                            finalSvcResult ? enuTaskStatusCategory.ReportGenerationSuccessful : enuTaskStatusCategory.HandlingFailed, 
                                            false, 
                                            string.Empty, 
                                            strErrorInfo,
                                            string.Empty,
                                            resultsOut);
                // The success log is added only when no catch block and no final-script failure
                // has cleared the flag. Failures were already logged in the catch blocks.
                if (finalSvcResult)
                {
                    this.Record_SvcOpsLog(enuServiceCategory.ExceptionMonitoring.ToString(),
                                          taskCategory,
                                          execCaseID,
                                          execTaskID,
                                          strTaskID,
                                          strTaskName,
                                          svcActionName,
                                          "",
                                          intTaskDataVersion,
                                          true,
                                          "Report file generated");
                }
            }
        }

        #region support method
        #region 获取报表生成的报表sheet清单
        /// <summary>
        /// Collects everything GenerateReport needs into one object: the name format and suffix,
        /// the publish folder and its impersonation account, and the sheet list. The sheet list
        /// holds raw-data sheets, then pivot sheets, then chart sheets, each group ordered by
        /// SheetIndex. Every missing required setting throws a clsException, which GenerateReport
        /// logs.
        /// </summary>
        private typSupportForCommonGenerator GetReportGenerationInfo(string execTaskID,
                                                                     string taskID)
        {
            typSupportForCommonGenerator rtnValue = new typSupportForCommonGenerator();

            #region 获取报表对应的文件名称、生成主目录等信息

            clsQuery objQuery = null;
            dtBaseOpr DT5SUIT_TaskGenerator = new dtBaseOpr(
                                                new dtPKGTaskGenerator(new typLoginUserInfo()),
                                                _CurDataProvider);

            // 1. take datatable's each column in to name
            objQuery = DT5SUIT_TaskGenerator.mCurDataInfo.GetQuerySet();
            // Filters the generator table by TaskID. This is the template task ID from the task
            // view, not the exec task ID.
            objQuery.mWhereSet.AddItem("TaskID", taskID);
            ArrayList resultDs = DT5SUIT_TaskGenerator.SearchIntoArrayList(objQuery);

            // 2. 从接出的结果中提取报表生成需要的参数信息
            if (resultDs != null && resultDs.Count > 0)
            {
                // Only the first matching row is used. Any further generator rows for the same
                // task are ignored.
                Hashtable tmpHashTable = resultDs[0] as Hashtable;
                rtnValue.ReportNameFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "ReportFileName");
                rtnValue.FileSuffix = clsArrayOpr.GetHashTableString(tmpHashTable, "ReportFileSuffix");
                rtnValue.ExecTaskID = execTaskID;
            }
            else
            {
                // Without a generator row there is no name format or suffix, so generation cannot
                // continue.
                throw new clsException("GenerateReport", "", "Invalid TaskID.");
            }

            // 3. 根据当前平台分配的文件发布目的地文件夹
            dtBaseOpr DT5SUIT_PlatformSetting = new dtBaseOpr(
                                                   new dtPLTPlatformConfigure(new typLoginUserInfo()),
                                                   _CurDataProvider);

            // No filter is added, so the whole platform configuration table is read and its first
            // row supplies the publish settings.
            objQuery = DT5SUIT_PlatformSetting.mCurDataInfo.GetQuerySet();

            resultDs = DT5SUIT_PlatformSetting.SearchIntoArrayList(objQuery);

            if (resultDs != null && resultDs.Count > 0)
            {
                // 建议目标文件夹地址不要以斜杠结尾，容易与主机、文件名称冲突
                Hashtable tmpHashTable = resultDs[0] as Hashtable;
                // The publish root. The move step later trims trailing backslashes and appends the
                // exec case ID, so a trailing slash here is harmless.
                rtnValue.FinalReportFolder = clsArrayOpr.GetHashTableString(tmpHashTable, "FolderForGenerator");

                rtnValue.ImpersonorDomain = clsArrayOpr.GetHashTableString(tmpHashTable, "FolderForGeneratorDomain");
                rtnValue.ImpersonorAcc = clsArrayOpr.GetHashTableString(tmpHashTable, "FolderForGeneratorAcc");
                rtnValue.ImpersonorPwd = clsArrayOpr.GetHashTableString(tmpHashTable, "FolderForGeneratorPwd");
            }
            else
            {
                // Publishing cannot happen without a configured folder and account, so the run is
                // stopped before any sheet is built.
                throw new clsException("GetPlatformSetting", "", "Need to initiate the publish folder and related account first.");
            }
            #endregion

            #region 获取报表中包含工作表的信息清单
            dtBaseOpr DT5SUIT_PkgTaskGeneratorSheets = new dtBaseOpr(
                                                        new dtPKGTaskGeneratorSheets(new typLoginUserInfo()),
                                                        _CurDataProvider);

            #region 获取原始数据工作表相关信息
            // 获取原始数据Sheet的名字、查询脚本等内容。
            objQuery = DT5SUIT_PkgTaskGeneratorSheets.mCurDataInfo.GetQuerySet();
            // Raw-data sheets need their ID, to look up column formats, plus name, style, start
            // cell and the SQL that fills them.
            objQuery.mSelectSet.AddSelItem("SheetID");
            objQuery.mSelectSet.AddSelItem("SheetName");
            objQuery.mSelectSet.AddSelItem("SheetStyle");
            objQuery.mSelectSet.AddSelItem("DataLocationX");
            objQuery.mSelectSet.AddSelItem("DataLocationY");
            objQuery.mSelectSet.AddSelItem("DataSourceSQLScript");
            objQuery.mWhereSet.AddItem("TaskID", taskID);
            // Only enabled rows of category RawData for this task are read, ordered by SheetIndex.
            // That ordering becomes the order in which sheets are added to the workbook.
            objQuery.mWhereSet.AddItem("SheetCategory", "RawData");
            objQuery.mWhereSet.AddItem("IsEnabled", 1);
            objQuery.mOrderBySet.AddOrderBy("SheetIndex", false);
            resultDs = DT5SUIT_PkgTaskGeneratorSheets.SearchIntoArrayList(objQuery);

            // The pivot and chart queries are nested inside this branch. A task with no enabled
            // raw-data sheet throws here even if it defines pivots or charts, since those need a
            // raw-data source.
            if (resultDs != null && resultDs.Count > 0)
            {
                #region 转化数据为CommonReportWorkSheetInfo
                // Kept so the per-sheet column format query below can filter by this sheet's ID.
                string strSheetID = string.Empty;   // 获取sheet格式设定的附表使用
                foreach (Hashtable tmpHashTable in resultDs)
                {
                    strSheetID = clsArrayOpr.GetHashTableString(tmpHashTable, "SheetID");
                    // 1. 复制基本设定信息
                    CommonReportWorkSheetInfo tmpSheetInfo = new CommonReportWorkSheetInfo();
                    tmpSheetInfo.SheetNameFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "SheetName");
                    tmpSheetInfo.SheetType = enuReportWorkSheetType.RawData;
                    string strShtStyle = clsArrayOpr.GetHashTableString(tmpHashTable, "SheetStyle");
                    // Empty or unrecognised style names fall back to Medium6. TryParse ignores
                    // case, so medium2 matches Medium2, and it also accepts a numeric string.
                    TableStyles SheetStyle = TableStyles.Medium6;
                    if (string.IsNullOrWhiteSpace(strShtStyle))
                        tmpSheetInfo.TableStyle = TableStyles.Medium6;
                    else if (Enum.TryParse(strShtStyle, true, out SheetStyle))
                        tmpSheetInfo.TableStyle = SheetStyle;
                    else
                        tmpSheetInfo.TableStyle = TableStyles.Medium6;

                    // 2. 获取Sheet对应的数据源查询脚本
                    tmpSheetInfo.QueryContent = clsArrayOpr.GetHashTableString(tmpHashTable, "DataSourceSQLScript");
                    // DataLocationX supplies the row and DataLocationY the column, both 1-based,
                    // defaulting to 1. For example, X=3 and Y=2 puts the header at cell B3.
                    if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataLocationX"))) tmpSheetInfo.StartRowIndex = 1;
                    else tmpSheetInfo.StartRowIndex = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataLocationX");
                    if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataLocationY"))) tmpSheetInfo.StartColumnIndex = 1;
                    else tmpSheetInfo.StartColumnIndex = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataLocationY");

                    // 3. 获取各字段格式
                    dtBaseOpr DT5SUIT_PkgTaskGeneratorSheetFmt = new dtBaseOpr(
                                                            new dtPKGTaskGeneratorSheetFormat(new typLoginUserInfo()),
                                                            _CurDataProvider);

                    // One format query runs per raw-data sheet, returning each enabled column name
                    // with its Excel number format string.
                    objQuery = DT5SUIT_PkgTaskGeneratorSheetFmt.mCurDataInfo.GetQuerySet();
                    objQuery.mSelectSet.AddSelItem("ColumnName");
                    objQuery.mSelectSet.AddSelItem("DataFormat");
                    objQuery.mWhereSet.AddItem("SheetID", strSheetID);
                    objQuery.mWhereSet.AddItem("IsEnabled", 1);
                    ArrayList colFormatList = DT5SUIT_PkgTaskGeneratorSheetFmt.SearchIntoArrayList(objQuery);
                    if (colFormatList != null && colFormatList.Count > 0)
                    {
                        foreach (Hashtable colFmtItem in colFormatList)
                        {
                            // Brackets are trimmed so a stored name like [Amount] matches the
                            // plain DataTable column name Amount when formats are applied.
                            tmpSheetInfo.SheetColumnNumberFormatList.Add(clsArrayOpr.GetHashTableString(colFmtItem, "ColumnName").Trim('[', ']'), clsArrayOpr.GetHashTableString(colFmtItem, "DataFormat"));
                        }
                    }
                    // 4. 加入列表
                    rtnValue.ReportSheetList.Add(tmpSheetInfo);
                }
                #endregion 转化数据为CommonReportWorkSheetInfo
                #endregion 获取原始数据工作表相关信息

                #region 获取数据透视表工作表相关信息
                // 获取数据透视表工作表生成需要的信息
                objQuery = DT5SUIT_PkgTaskGeneratorSheets.mCurDataInfo.GetQuerySet();
                // Pivot sheets need the source sheet name, pivot table name, start cell and the
                // four comma-separated field lists. No SheetID is selected, because pivots have no
                // column formats.
                objQuery.mSelectSet.AddSelItem("SheetName");
                objQuery.mSelectSet.AddSelItem("SheetStyle");
                objQuery.mSelectSet.AddSelItem("DataLocationX");
                objQuery.mSelectSet.AddSelItem("DataLocationY");
                objQuery.mSelectSet.AddSelItem("DataSourceObjectName");
                objQuery.mSelectSet.AddSelItem("DataObjectName");
                objQuery.mSelectSet.AddSelItem("PivotRowFields");
                objQuery.mSelectSet.AddSelItem("PivotColumnFields");
                objQuery.mSelectSet.AddSelItem("PivotFilterFields");
                objQuery.mSelectSet.AddSelItem("PivotValueFields");
                objQuery.mWhereSet.AddItem("TaskID", taskID);
                // Same filter pattern as the raw-data query but with category Pivot, so pivot
                // sheets follow all raw-data sheets in the list.
                objQuery.mWhereSet.AddItem("SheetCategory", "Pivot");
                objQuery.mWhereSet.AddItem("IsEnabled", 1);
                objQuery.mOrderBySet.AddOrderBy("SheetIndex", false);
                resultDs = DT5SUIT_PkgTaskGeneratorSheets.SearchIntoArrayList(objQuery);

                #region 转化数据为CommonReportWorkSheetInfo
                if (resultDs != null && resultDs.Count > 0)
                {
                    foreach (Hashtable tmpHashTable in resultDs)
                    {
                        // 1. 复制基本设定信息
                        CommonReportWorkSheetInfo tmpSheetInfo = new CommonReportWorkSheetInfo();
                        tmpSheetInfo.SheetNameFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "SheetName");
                        // DataObjectName becomes the pivot table's name format. A chart sheet must
                        // later name this same table in its source setting.
                        tmpSheetInfo.PivotTableNameFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "DataObjectName");
                        tmpSheetInfo.SheetType = enuReportWorkSheetType.Pivot;
                        string strSheetStyle = clsArrayOpr.GetHashTableString(tmpHashTable, "SheetStyle");
                        // Pivot styles fall back to Light16 rather than the Medium6 used for
                        // raw-data tables.
                        TableStyles SheetStyle = TableStyles.Light16;
                        if (string.IsNullOrWhiteSpace(strSheetStyle))
                            tmpSheetInfo.TableStyle = TableStyles.Light16;
                        else if (Enum.TryParse(strSheetStyle, true, out SheetStyle))
                            tmpSheetInfo.TableStyle = SheetStyle;
                        else
                        {
                            tmpSheetInfo.TableStyle = TableStyles.Light16;
                        }

                        // 2. 获取Sheet对应的数据源工作表名称
                        tmpSheetInfo.SourceSheetName = clsArrayOpr.GetHashTableString(tmpHashTable, "DataSourceObjectName").Trim('[', ']');
                        // For pivots, the start cell is where the table body begins.
                        // HandlePivotTableWorksheetGeneration may push the row down to make room
                        // for filter fields.
                        if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataLocationX"))) tmpSheetInfo.StartRowIndex = 1;
                        else tmpSheetInfo.StartRowIndex = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataLocationX");
                        if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataLocationY"))) tmpSheetInfo.StartColumnIndex = 1;
                        else tmpSheetInfo.StartColumnIndex = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataLocationY");

                        // The lists are kept as raw text. They are split and validated only when
                        // the pivot is built, so a bad field name fails at generation time.
                        tmpSheetInfo.RowFieldList = clsArrayOpr.GetHashTableString(tmpHashTable, "PivotRowFields");
                        tmpSheetInfo.ColumnFieldList = clsArrayOpr.GetHashTableString(tmpHashTable, "PivotColumnFields");
                        tmpSheetInfo.FilterFieldList = clsArrayOpr.GetHashTableString(tmpHashTable, "PivotFilterFields");
                        tmpSheetInfo.ValueFieldList = clsArrayOpr.GetHashTableString(tmpHashTable, "PivotValueFields");

                        // 4. 加入列表
                        rtnValue.ReportSheetList.Add(tmpSheetInfo);
                    }
                }
                #endregion 转化数据为CommonReportWorkSheetInfo
                #endregion 获取数据透视表工作表相关信息

                #region 获取生成透视图的工作表相关信息
                // 获取生成透视图的工作表相关信息
                objQuery = DT5SUIT_PkgTaskGeneratorSheets.mCurDataInfo.GetQuerySet();
                // Chart sheets need the source "sheet, pivot table" pair, the chart name, type,
                // size, title and style.
                objQuery.mSelectSet.AddSelItem("SheetName");
                objQuery.mSelectSet.AddSelItem("DataLocationX");
                objQuery.mSelectSet.AddSelItem("DataLocationY");
                objQuery.mSelectSet.AddSelItem("DataSourceObjectName");
                objQuery.mSelectSet.AddSelItem("DataObjectName");
                objQuery.mSelectSet.AddSelItem("DataObjectType");
                objQuery.mSelectSet.AddSelItem("DataObjectWidth");
                objQuery.mSelectSet.AddSelItem("DataObjectHeight");
                objQuery.mSelectSet.AddSelItem("ChartTitle");
                objQuery.mSelectSet.AddSelItem("ChartStyle");
                objQuery.mWhereSet.AddItem("TaskID", taskID);
                objQuery.mWhereSet.AddItem("SheetCategory", "Chart");
                objQuery.mWhereSet.AddItem("IsEnabled", 1);
                objQuery.mOrderBySet.AddOrderBy("SheetIndex", false);
                resultDs = DT5SUIT_PkgTaskGeneratorSheets.SearchIntoArrayList(objQuery);

                #region 转化数据为CommonReportWorkSheetInfo
                if (resultDs != null && resultDs.Count > 0)
                {
                    foreach (Hashtable tmpHashTable in resultDs)
                    {
                        // 1. 复制基本设定信息
                        CommonReportWorkSheetInfo tmpSheetInfo = new CommonReportWorkSheetInfo();
                        tmpSheetInfo.SheetNameFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "SheetName");
                        tmpSheetInfo.PivotChartNameFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "DataObjectName");
                        tmpSheetInfo.SheetType = enuReportWorkSheetType.Chart;
                        string strChartType = clsArrayOpr.GetHashTableString(tmpHashTable, "DataObjectType");
                        // A chart type is mandatory. Unlike styles, an empty or unknown type
                        // throws instead of falling back, and the Pie initial value is never kept.
                        // Types that parse but are not Line, Pie or BarClustered are rejected
                        // later.
                        eChartType enuChartType = eChartType.Pie;
                        if (string.IsNullOrWhiteSpace(strChartType))
                            throw new clsException("GenerateReport", "", "User must point out specific chart type.");
                        else if (Enum.TryParse(strChartType, true, out enuChartType))
                            tmpSheetInfo.ChartType = enuChartType;
                        else
                            throw new clsException("GenerateReport", "", "User must point out allowable chart type.");
                        string strChartStyle = clsArrayOpr.GetHashTableString(tmpHashTable, "ChartStyle");
                        // Chart styles fall back to Style26 when empty or unrecognised.
                        eChartStyle chartStyle = eChartStyle.Style26;
                        if (string.IsNullOrWhiteSpace(strChartStyle))
                            tmpSheetInfo.ChartStyle = eChartStyle.Style26;
                        else if (Enum.TryParse(strChartStyle, true, out chartStyle))
                            tmpSheetInfo.ChartStyle = chartStyle;
                        else
                            tmpSheetInfo.ChartStyle = eChartStyle.Style26;

                        // 2. 获取Sheet对应的透视表名称
                        string strTempValue = clsArrayOpr.GetHashTableString(tmpHashTable, "DataSourceObjectName");
                        // Rejects a value with no comma and also one that starts with a comma. For
                        // example, ",Pivot1" gives 0 and "Pivot1" gives -1, so both throw.
                        if (strTempValue.IndexOf(',') <= 0)
                        {
                            throw new clsException("GenerateReport", "", "For pivot chart sheet, user must specify its source that contains of sheet name and pivot table name seperated by comma.");
                        }
                        else
                        {
                            // Splits on commas and brackets, dropping blanks and trimming. For
                            // example, "[Data], [Pivot1]" yields Data and Pivot1.
                            IEnumerable<string> sourceInfo = strTempValue.Split(new char[] { ',', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
                                                                         .Where(e => !string.IsNullOrWhiteSpace(e))
                                                                         .Select(o => o.Trim());
                            // The first part names the source sheet and the last part the pivot
                            // table on it. Any middle parts are ignored.
                            tmpSheetInfo.SourceSheetName = sourceInfo.First();
                            tmpSheetInfo.SourcePivotTableName = sourceInfo.Last();
                        }

                        // 3. 获取对应图表标题及图表样式
                        tmpSheetInfo.ChartTitleFormat = clsArrayOpr.GetHashTableString(tmpHashTable, "ChartTitle");
                        if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataLocationX"))) tmpSheetInfo.StartRowIndex = 1;
                        else tmpSheetInfo.StartRowIndex = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataLocationX");
                        if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataLocationY"))) tmpSheetInfo.StartColumnIndex = 1;
                        else tmpSheetInfo.StartColumnIndex = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataLocationY");

                        // Width and height default to 400 each. They are passed to SetSize when
                        // the chart is drawn.
                        if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataObjectWidth"))) tmpSheetInfo.ChartWidth = 400;
                        else tmpSheetInfo.ChartWidth = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataObjectWidth");
                        if (string.IsNullOrWhiteSpace(clsArrayOpr.GetHashTableString(tmpHashTable, "DataObjectHeight"))) tmpSheetInfo.ChartHeight = 400;
                        else tmpSheetInfo.ChartHeight = clsArrayOpr.GetHashTableInt(tmpHashTable, "DataObjectHeight");

                        // 4. 加入列表
                        rtnValue.ReportSheetList.Add(tmpSheetInfo);
                    }
                }
                #endregion 转化数据为CommonReportWorkSheetInfo
                #endregion 获取生成透视图的工作表相关信息
            }
            else
            {
                // 如果没有获取到具体的要生成的Sheet清单，停止继续
                throw new clsException("GenerateReport", "", "Can't find related data source sheet information");
            }
            #endregion 获取报表中包含工作表的信息清单

            // Reached only when there is at least one raw-data sheet. Pivot and chart sheets may
            // number zero.
            return rtnValue;
        }
        #endregion

        #region 处理原始数据Worksheet的生成
        /// <summary>
        /// Adds one worksheet filled from the sheet's SQL. When the parsed SQL has a sub-query
        /// section, that section runs first and its first-column values are fed into the main query
        /// in batches, with every batch's rows stacked below one header. Afterwards each column
        /// gets a number format, either from the sheet's configured list or from its .NET data
        /// type, and column widths are fitted.
        /// </summary>
        private void HandleRawDataWorksheetGeneration(string execCaseID,
                                                      string execTaskID,
                                                      CommonReportWorkSheetInfo sheetInfo,
                                                      ExcelPackage ePackage,
                                                      clsConnectionCredential dstConnCred,
                                                      clsDataAccessOpr objSourceDBOpr)
        {
            string strTemp = string.Empty;
            string finalSheetName = string.Empty;
            string finalQueryContent = string.Empty;
            int subQueryCount = 0;

            bool isDataInOneSheet = false;
            string strSubQuerySourceContent = string.Empty;
            DataTable dtReportData = new DataTable();


            //1. 进行动态参数替换
            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.SheetNameFormat,
                                                                       ref finalSheetName,
                                                                       ref strTemp);
            // Parsing can leave trailing line breaks, which would otherwise become part of the
            // worksheet name.
            finalSheetName = finalSheetName.TrimEnd('\r', '\n');
            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.QueryContent,
                                                                       ref finalQueryContent,
                                                                       ref strTemp);
            // Splits the parsed query. It returns the main query, the batch size, whether values
            // are inserted unquoted, and the text of any sub-query. An empty sub-query text
            // selects the simple single-query branch.
            this._ObjExecProvider.ParseSQLScriptForSubQuery(finalQueryContent,
                                                            ref finalQueryContent,
                                                            ref subQueryCount,
                                                            ref isDataInOneSheet,
                                                            ref strSubQuerySourceContent);

            // 2. 获取数据，并写入到Excel文件中
            ExcelWorksheet sheetObj = ePackage.Workbook.Worksheets.Add(finalSheetName);
            // Running count of data rows written below the header. It sets where each later batch
            // starts and how far column formats reach.
            int intDataRows = 0;
            DataTable dtTemp = new DataTable();
            // Without a sub-query, one query produces the whole sheet.
            if (string.IsNullOrWhiteSpace(strSubQuerySourceContent))
            {
                // 2.1 不包含辅助查询，Data是获取，写入文件简单
                // 2.1.1 如果相关日志显示，有些ODBC驱动存在release时访问对应窗口的情况，需要用到相关的代码来规避这些问题。不能直接获取查询的reader进行写入。
                using (clsSecurityManagerExt clsSM = new clsSecurityManagerExt(dstConnCred))
                {
                    // The query runs inside an impersonation scope built from the destination
                    // credential, and the scope ends when the using block disposes it.
                    clsSM.BeginImpersonate();
                    dtReportData = objSourceDBOpr.ExecuteTable(finalQueryContent);
                    // EPPlus names the styled table it creates after DataTable.TableName. A GUID
                    // with an A prefix gives a unique name that begins with a letter, as Excel
                    // table names require.
                    dtReportData.TableName = "A" + Guid.NewGuid().ToString().Replace("-", "");
                }
                // The header row goes at the start cell and the data follows in the rows directly
                // beneath it, as one styled table.
                sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex].LoadFromDataTable(dtReportData, true, sheetInfo.TableStyle);
                // With zero rows, the column names are written cell by cell, so an empty result
                // still shows its headers.
                if (dtReportData.Rows.Count == 0)
                {
                    foreach (DataColumn dc in dtReportData.Columns)
                    {
                        sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex + dc.Ordinal].Value = dc.ColumnName;
                    }
                }
                intDataRows = intDataRows + dtReportData.Rows.Count;
            }
            else
            {
                // 2.2 包含辅助查询，需要先获取子查询的结果，然后转化为主查询的参数，结果分为一个文件和不同文件两种状态
                string toBeReplacedContent = "(##SubQuery##)";
                // Each row of the sub-query result supplies one value from its first column only.
                // Other columns are ignored.
                dtTemp = objSourceDBOpr.ExecuteTable(strSubQuerySourceContent);
                // isFirstTime also tells the code after the loop whether any batch ran at all.
                bool isFirstTime = true;      // 仅用来判断第一次分批写入数据时，需要额外带入列名
                string replaceContent = string.Empty;
                int subIndex = 0;
                foreach (DataRow drTemp in dtTemp.Rows)
                {
                    string strEach = string.Empty;
                    // A null or DBNull value becomes the SQL literal NULL. Other values are either
                    // inserted as is or wrapped as string literals, depending on isDataInOneSheet.
                    if (drTemp[0] != null && drTemp[0] != System.DBNull.Value)
                    {
                        if (isDataInOneSheet)
                        {
                            strEach = drTemp[0].ToString();
                        }
                        else
                        {
                            // Doubles embedded single quotes and wraps the value in quotes. For
                            // example, it's becomes 'it''s'.
                            strEach = "'" + drTemp[0].ToString().Replace("'", "''") + "'";
                        }
                    }
                    else
                    {
                        strEach = "NULL";
                    }

                    // Builds a comma-separated list. For example, the values 'A', 'B' and NULL
                    // give 'A','B',NULL.
                    if (string.IsNullOrWhiteSpace(replaceContent)) { replaceContent = replaceContent + strEach; }
                    else { replaceContent = replaceContent + "," + strEach; }
                    subIndex++;
                    // A batch runs each time subQueryCount values have been collected. With a
                    // count of 2 and 5 values, batches of 2 and 2 run here and the last value runs
                    // after the loop. A count of 0 or less never matches, so all values go into
                    // one query after the loop.
                    if (subIndex == subQueryCount)
                    {
                        // The main query must contain the exact token (##SubQuery##), parentheses
                        // included. Each occurrence is replaced with the current batch's list.
                        string strFinalQuerycontent = finalQueryContent.Replace(toBeReplacedContent, replaceContent);
                        subIndex = 0;
                        replaceContent = string.Empty;
                        using (clsSecurityManagerExt clsSM = new clsSecurityManagerExt(dstConnCred))
                        {
                            clsSM.BeginImpersonate();
                            dtReportData = objSourceDBOpr.ExecuteTable(strFinalQuerycontent);
                        }
                        // The first batch writes the header row and data starting at the start
                        // cell, just as the single-query branch does.
                        if (isFirstTime)
                        {
                            sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex].LoadFromDataTable(dtReportData, true, sheetInfo.TableStyle);
                            if (dtReportData.Rows.Count == 0)
                            {
                                foreach (DataColumn dc in dtReportData.Columns)
                                {
                                    sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex + dc.Ordinal].Value = dc.ColumnName;
                                }
                            }
                        }
                        else
                        {
                            // Later batches append without headers, right below the rows already
                            // written. With start row 1 and a first batch of 3 rows (rows 2 to 4),
                            // the next batch starts at row 3 + 1 + 1 = 5. Empty batches write
                            // nothing.
                            if (dtReportData.Rows.Count > 0)
                                sheetObj.Cells[intDataRows + sheetInfo.StartRowIndex + 1, sheetInfo.StartColumnIndex].LoadFromDataTable(dtReportData, false, sheetInfo.TableStyle);
                        }
                        intDataRows = intDataRows + dtReportData.Rows.Count;
                        isFirstTime = false;
                    }
                }
                // Clears the sub-query rows only; dtReportData still holds the last batch for the
                // formatting step.
                dtTemp.Clear();

                // isFirstTime still true means no full batch ran, so the leftover values, if any,
                // form the first and only load, with headers.
                if (isFirstTime)
                {
                    if (subIndex > 0)
                    {
                        string strFinalQuerycontent = finalQueryContent.Replace(toBeReplacedContent, replaceContent);
                        replaceContent = string.Empty;
                        using (clsSecurityManagerExt clsSM = new clsSecurityManagerExt(dstConnCred))
                        {
                            clsSM.BeginImpersonate();
                            dtReportData = objSourceDBOpr.ExecuteTable(strFinalQuerycontent);
                        }
                        sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex].LoadFromDataTable(dtReportData, true, sheetInfo.TableStyle);
                        if (dtReportData.Rows.Count == 0)
                        {
                            foreach (DataColumn dc in dtReportData.Columns)
                            {
                                sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex + dc.Ordinal].Value = dc.ColumnName;
                            }
                        }
                        intDataRows = intDataRows + dtReportData.Rows.Count;
                    }
                    else
                    {
                        // A sub-query returning no rows leaves nothing to substitute, which is
                        // treated as an error rather than as an empty sheet.
                        throw new clsException("GenerateReport", "", "The report worksheet's script content contains sub query, but no data retrieved from the sub query.");
                    }

                }
                else
                {
                    // Handles the partial last batch. With a batch size of 2 and 5 values, this
                    // runs the fifth value and appends its rows after the existing ones.
                    if (subIndex > 0)
                    {
                        string strFinalQuerycontent = finalQueryContent.Replace(toBeReplacedContent, replaceContent);
                        replaceContent = string.Empty;
                        using (clsSecurityManagerExt clsSM = new clsSecurityManagerExt(dstConnCred))
                        {
                            clsSM.BeginImpersonate();
                            dtReportData = objSourceDBOpr.ExecuteTable(strFinalQuerycontent);
                        }
                        sheetObj.Cells[intDataRows + sheetInfo.StartRowIndex + 1, sheetInfo.StartColumnIndex].LoadFromDataTable(dtReportData, false, sheetInfo.TableStyle);
                        intDataRows = intDataRows + dtReportData.Rows.Count;
                    }
                }
            }

            // 3. 设置报表栏位对应的格式
            if (intDataRows > 0)
            {
                // Formats are applied to the data rows only, from the row below the header to
                // StartRowIndex + intDataRows. The columns come from the last loaded DataTable, so
                // every batch is expected to return the same columns.
                foreach (DataColumn dc in dtReportData.Columns)
                {
                    ExcelRange cellRange = sheetObj.Cells[sheetInfo.StartRowIndex + 1,
                                                          dc.Ordinal + sheetInfo.StartColumnIndex,
                                                          sheetInfo.StartRowIndex + intDataRows,
                                                          dc.Ordinal + sheetInfo.StartColumnIndex];
                    // A configured format for the column name takes priority over the type-based
                    // default.
                    if (sheetInfo.SheetColumnNumberFormatList.ContainsKey(dc.ColumnName))
                    {
                        cellRange.Style.Numberformat.Format = sheetInfo.SheetColumnNumberFormatList.First(item => item.Key.Equals(dc.ColumnName)).Value;
                    }
                    else
                    {
                        // Defaults by .NET type: two decimals for floating-point and decimal,
                        // whole numbers for boolean and integer types, a date-time pattern with
                        // milliseconds for DateTime, and a time pattern for TimeSpan.
                        switch (dc.DataType.ToString())
                        {
                            case "System.Decimal":
                            case "System.Double":
                            case "System.Single":
                                cellRange.Style.Numberformat.Format = "0.00";
                                break;
                            case "System.Boolean":
                            case "System.Byte":
                            case "System.Int16":
                            case "System.Int32":
                            case "System.Int64":
                                cellRange.Style.Numberformat.Format = "0";
                                break;
                            case "System.DateTime":
                                cellRange.Style.Numberformat.Format = "yyyy-MM-dd hh:mm:ss.000";
                                break;
                            case "System.TimeSpan":
                                cellRange.Style.Numberformat.Format = "hh:mm:ss.000";
                                break;
                            default:
                                // Any other type, such as string or Guid, gets the Excel text
                                // format @, so values such as codes with leading zeros stay as
                                // written.
                                cellRange.Style.Numberformat.Format = "@";
                                break;
                        }
                    }
                }
                // Releases the last batch's rows once formatting no longer needs them.
                dtReportData.Clear();
            }
            // 4. 列宽自动设置宽度
            sheetObj.Cells[sheetObj.Dimension.Address].AutoFitColumns();
        }
        #endregion

        #region 处理数据透视表格Worksheet的生成
        /// <summary>
        /// Builds a pivot table over the whole used range of an earlier sheet. The target sheet is
        /// reused if it exists, otherwise created. Row, column and filter fields are placed by
        /// name, and each value field setting written as Function of [Field] becomes a data field.
        /// Field names must match the source sheet's header texts.
        /// </summary>
        private void HandlePivotTableWorksheetGeneration(string execCaseID,
                                                         string execTaskID,
                                                         CommonReportWorkSheetInfo sheetInfo,
                                                         ExcelPackage ePackage)
        {
            string strTemp = string.Empty;
            string finalSheetName = string.Empty;
            string finalSourceSheetName = string.Empty;
            string finalPivotTableName = string.Empty;

            // Pivot表创建信息初始化
            IEnumerable<string> rowFields = sheetInfo.RowFieldList.Split(new char[] { ',', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
                                                                 .Where(e => !string.IsNullOrWhiteSpace(e))
                                                                 .Select(o => o.Trim());
            // Row, column and filter lists are split on commas and brackets and trimmed. For
            // example, "[Region], [City]" becomes Region and City, and the whitespace fragment
            // between them is dropped.
            IEnumerable<string> columnFields = sheetInfo.ColumnFieldList.Split(new char[] { ',', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
                                                                        .Where(e => !string.IsNullOrWhiteSpace(e))
                                                                        .Select(o => o.Trim());
            IEnumerable<string> filterFields = sheetInfo.FilterFieldList.Split(new char[] { ',', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
                                                                        .Where(e => !string.IsNullOrWhiteSpace(e))
                                                                        .Select(o => o.Trim());
            // Value fields are split only on commas, keeping the brackets that the format check
            // below relies on. For example, "Sum of [Amount],Count of [Id]" gives two settings.
            string[] valueFields = sheetInfo.ValueFieldList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // 参数检查过程
            if (valueFields.Length == 0)
            {
                throw new clsException("PivotCreate", "", "For pivot table generation, value field setting is required.");
            }
            // Filter fields sit above the pivot table body, one row each plus a spacer. With 3
            // filter fields the start row is raised to at least 5, which changes the row used for
            // this sheet's entry in the list.
            if (filterFields.Count() > 0 && sheetInfo.StartRowIndex < filterFields.Count() + 2)
            {
                sheetInfo.StartRowIndex = filterFields.Count() + 2;
            }
            
            // 首先完成对应信息的格式化
            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                           sheetInfo.SheetNameFormat,
                                                           ref finalSheetName,
                                                           ref strTemp);
            // Trailing line breaks from parsing would otherwise be part of the sheet name used to
            // find or create the sheet.
            finalSheetName = finalSheetName.TrimEnd('\r', '\n');

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.SourceSheetName,
                                                                       ref finalSourceSheetName,
                                                                       ref strTemp);
            finalSourceSheetName = finalSourceSheetName.TrimEnd('\r', '\n');

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.PivotTableNameFormat,
                                                                       ref finalPivotTableName,
                                                                       ref strTemp);
            finalPivotTableName = finalPivotTableName.TrimEnd('\r', '\n');

            // Looking up by name first lets a pivot be placed on a sheet that already exists in
            // this workbook, including an earlier raw-data sheet, instead of failing on a
            // duplicate name.
            ExcelWorksheet sheetObj = ePackage.Workbook.Worksheets[finalSheetName];
            if (sheetObj == null)
            {
                sheetObj = ePackage.Workbook.Worksheets.Add(finalSheetName);
            }
            // Single requires exactly one sheet with that exact, case-sensitive name, and throws
            // if there is none or more than one.
            ExcelWorksheet sourceSheetObj = ePackage.Workbook.Worksheets.Single(ws=>ws.Name.Equals(finalSourceSheetName));
            // The pivot source is the source sheet's whole used range, so the first used row of
            // that range supplies the field names.
            ExcelRange rawData = sourceSheetObj.Cells[sourceSheetObj.Dimension.Address];

            // The pivot table's top-left cell is the start cell, and the table takes the parsed
            // pivot table name. A chart finds the table by this name.
            ExcelPivotTable pivotTable = sheetObj.PivotTables.Add(sheetObj.Cells[sheetInfo.StartRowIndex, sheetInfo.StartColumnIndex],
                                                                  rawData,
                                                                  finalPivotTableName);
            pivotTable.ShowHeaders = true;
            pivotTable.TableStyle = sheetInfo.TableStyle;
            // Grand totals are shown for rows. Row fields have their subtotals turned off in the
            // loop below.
            pivotTable.RowGrandTotals = true;
            pivotTable.ApplyPatternFormats = true;

            // It needs attention within its property list compared to normal sum field setting:
            // 1. Set row fields label, the setting SubTotalFunctions is a must.
            foreach (string rowFieldItem in rowFields)
            {
                // Fields are found by header text. A name that is not a column header of the
                // source range fails here.
                ExcelPivotTableField pivotRowItem = pivotTable.Fields[rowFieldItem];
                pivotTable.RowFields.Add(pivotRowItem).SubTotalFunctions
                                = eSubTotalFunctions.None;
            }
            // 2. Set the col fields label 
            foreach (string colFieldItem in columnFields)
            {
                ExcelPivotTableField pivotRowItem = pivotTable.Fields[colFieldItem];
                pivotTable.ColumnFields.Add(pivotRowItem);
            }
            // 3. Set the filter fields label 
            foreach (string filterFieldItem in filterFields)
            {
                ExcelPivotTableField pivotRowItem = pivotTable.Fields[filterFieldItem];
                pivotTable.PageFields.Add(pivotRowItem);
            }
            // 4. Set the pivot table's basic styles for fields
            foreach (ExcelPivotTableField eachField in pivotTable.Fields)
            {
                // Every field of the source is switched to non-compact, non-outline layout with
                // subtotals at the bottom, whether or not it is used. This gives a tabular layout
                // with one column per row field.
                eachField.Outline = false;
                eachField.Compact = false;
                eachField.ShowAll = false;
                eachField.SubtotalTop = false;
            }
            // 5. Set the value fields, this is difference with normal sumfield usage 
            foreach (string valueFieldItem in valueFields)
            {
                // Each value setting must contain both brackets, with the first ] not before the
                // first [. For example, "Sum of Amount" and "Sum of ]Amount[" are both rejected.
                if (valueFieldItem.IndexOf('[') < 0 || valueFieldItem.IndexOf(']') < 0)
                {
                    throw new clsException("PivotCreate", "", "Value field setting format is incorrect, please follow this kind of format: Sum of [your field name]");
                }
                else if (valueFieldItem.IndexOf(']') < valueFieldItem.IndexOf('['))
                {
                    throw new clsException("PivotCreate", "", "Value field setting format is incorrect, please follow this kind of format: Sum of [your field name]");
                }
                // The field name is the text between the last [ and the last ]. For example, "Sum
                // of [Sales Amount]" gives Sales Amount, keeping its inner space.
                string strDataField = valueFieldItem.Substring(valueFieldItem.LastIndexOf('[') + 1, valueFieldItem.LastIndexOf(']') - valueFieldItem.LastIndexOf('[') - 1);
                // The function name is the first space-separated word before the last [. For
                // example, "Average of [Price]" gives Average, which is matched
                // case-insensitively.
                string strAggregationFunction = valueFieldItem.Substring(0, valueFieldItem.LastIndexOf('[')).Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries)[0];
                DataFieldFunctions enuAggregationFunction = DataFieldFunctions.Sum;
                if (Enum.TryParse(strAggregationFunction, true, out enuAggregationFunction))
                {
                    // Only these five functions are accepted. Other values of DataFieldFunctions
                    // parse correctly but are rejected with the function name as action data.
                    if (enuAggregationFunction == DataFieldFunctions.Sum
                        || enuAggregationFunction == DataFieldFunctions.Count
                        || enuAggregationFunction == DataFieldFunctions.Average
                        || enuAggregationFunction == DataFieldFunctions.Max
                        || enuAggregationFunction == DataFieldFunctions.Min)
                    {
                        ExcelPivotTableField pivotValueField = pivotTable.Fields[strDataField];
                        ExcelPivotTableDataField pivotDataField = pivotTable.DataFields.Add(pivotValueField);
                        pivotDataField.Function = enuAggregationFunction;
                        // The caption is rebuilt from the parsed parts. For example, "sum of
                        // [Amount]" becomes Sum of Amount, whatever case or wording was used.
                        pivotDataField.Name = enuAggregationFunction.ToString() + " of " + strDataField;

                    }
                    else
                    {
                        throw new clsException("PivotCreate", enuAggregationFunction.ToString(), "Currently only Sum, Count, Average, Max, Min are allowed for aggregation calculation.");
                    }

                }
                else
                {
                    throw new clsException("PivotCreate", "", "Your value field setting contains invalid aggregation calculation function name.");
                }
            }
        }
        #endregion 处理数据透视表格Worksheet的生成

        #region 处理图表类型worksheet的生成
        /// <summary>
        /// Adds a chart bound to a pivot table already built on an earlier sheet in this workbook.
        /// Every name and the title pass through case parameter parsing first. The chart is
        /// anchored at the sheet's start cell with the configured size and style, and only Line,
        /// Pie and BarClustered types are drawn.
        /// </summary>
        private void HandlePivotChartWorksheetGeneration(string execCaseID,
                                                         string execTaskID,
                                                         CommonReportWorkSheetInfo sheetInfo,
                                                         ExcelPackage ePackage)
        {
            string strTemp = string.Empty;
            string finalSheetName = string.Empty;
            string finalSourceSheetName = string.Empty;
            string finalSourcePivotTableName = string.Empty;
            string finalPivotChartName = string.Empty;
            string finalChartTitle = string.Empty;

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.SheetNameFormat,
                                                                       ref finalSheetName,
                                                                       ref strTemp);
            finalSheetName = finalSheetName.TrimEnd('\r', '\n');

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.SourceSheetName,
                                                                       ref finalSourceSheetName,
                                                                       ref strTemp);
            finalSourceSheetName = finalSourceSheetName.TrimEnd('\r', '\n');

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.SourcePivotTableName,
                                                                       ref finalSourcePivotTableName,
                                                                       ref strTemp);
            finalSourcePivotTableName = finalSourcePivotTableName.TrimEnd('\r', '\n');

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.PivotChartNameFormat,
                                                                       ref finalPivotChartName,
                                                                       ref strTemp);
            finalPivotChartName = finalPivotChartName.TrimEnd('\r', '\n');

            this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID,
                                                                       sheetInfo.ChartTitleFormat,
                                                                       ref finalChartTitle,
                                                                       ref strTemp);
            finalChartTitle = finalChartTitle.TrimEnd('\r', '\n');

            // Like the pivot step, this reuses an existing sheet of the same name, so a chart can
            // share a sheet with its pivot table or with other charts.
            ExcelWorksheet sheetObj = ePackage.Workbook.Worksheets[finalSheetName];
            if (sheetObj == null)
            {
                sheetObj = ePackage.Workbook.Worksheets.Add(finalSheetName);
            }
            // Both lookups use Single with exact, case-sensitive names. A missing or duplicated
            // source sheet or pivot table throws an InvalidOperationException, which
            // GenerateReport logs under GenerateExcel.
            ExcelWorksheet sourceSheetObj = ePackage.Workbook.Worksheets.Single(ws => ws.Name.Equals(finalSourceSheetName));
            ExcelPivotTable sourcePivotTableObj = sourceSheetObj.PivotTables.Single(pt => pt.Name.Equals(finalSourcePivotTableName));

            // The three branches differ only in the chart class and type passed to AddChart. The
            // settings applied after creation are the same in each.
            switch (sheetInfo.ChartType)
            {
                case eChartType.Line:
                    ExcelLineChart newLineChart = sheetObj.Drawings.AddChart(finalPivotChartName,
                                                                             eChartType.Line,
                                                                             sourcePivotTableObj) as ExcelLineChart;
                    newLineChart.EditAs = eEditAs.TwoCell;
                    // EPPlus positions drawings with zero-based row and column numbers, while the
                    // stored start cell is 1-based. For example, row 1, column 1 becomes 0, 0, the
                    // top-left corner of A1.
                    newLineChart.SetPosition(sheetInfo.StartRowIndex - 1, 0,
                                                     sheetInfo.StartColumnIndex - 1, 0);
                    // Width and height come from the sheet settings, with 400 each when they were
                    // left blank.
                    newLineChart.SetSize(sheetInfo.ChartWidth, sheetInfo.ChartHeight);
                    newLineChart.Title.Text = finalChartTitle;
                    newLineChart.Style = sheetInfo.ChartStyle;
                    newLineChart.DataLabel.ShowValue = true;
                    break;
                case eChartType.Pie:
                    ExcelPieChart newPieChart = sheetObj.Drawings.AddChart(finalPivotChartName,
                                                                           eChartType.Pie,
                                                                           sourcePivotTableObj) as ExcelPieChart;
                    newPieChart.EditAs = eEditAs.TwoCell;
                    newPieChart.SetPosition(sheetInfo.StartRowIndex - 1, 0,
                                                     sheetInfo.StartColumnIndex - 1, 0);
                    newPieChart.SetSize(sheetInfo.ChartWidth, sheetInfo.ChartHeight);
                    newPieChart.Title.Text = finalChartTitle;
                    newPieChart.Style = sheetInfo.ChartStyle;
                    newPieChart.DataLabel.ShowValue = true;
                    break;
                case eChartType.BarClustered:
                    ExcelBarChart newBarChart = sheetObj.Drawings.AddChart(finalPivotChartName,
                                                                           eChartType.BarClustered,
                                                                           sourcePivotTableObj) as ExcelBarChart;
                    newBarChart.EditAs = eEditAs.TwoCell;
                    newBarChart.SetPosition(sheetInfo.StartRowIndex - 1, 0,
                                                     sheetInfo.StartColumnIndex - 1, 0);
                    newBarChart.SetSize(sheetInfo.ChartWidth, sheetInfo.ChartHeight);
                    newBarChart.Title.Text = finalChartTitle;
                    newBarChart.Style = sheetInfo.ChartStyle;
                    newBarChart.DataLabel.ShowValue = true;
                    break;
                default:
                    // Any other chart type that passed parsing, such as a column or area chart,
                    // stops the run here.
                    throw new clsException("GenerateReport", "", "Currently only BarClustered, Line, Pie are allowed for pivot chart generation.");
            }

        }
        #endregion

        #region 移动生成的报表到指定文件夹
        /// <summary>
        /// Copies the saved working file into the publish folder, under a sub-folder named after
        /// the exec case, using the platform's impersonation account. It then removes the local
        /// copy and its folder and returns the file name and folder, which GenerateReport stores as
        /// the task result. Any failure is rethrown as a MoveToFinalFolder clsException.
        /// </summary>
        private Hashtable MoveReportFileToProductFolder(string execCaseID,
                                                        string execTaskID,
                                                        typSupportForCommonGenerator generatorInfo)
        {
            bool isHaveResult = true;
            Hashtable rtnValue = new Hashtable();
            try
            {
                // Overwrites the caller's FinalReportFolder with the case sub-folder. For example,
                // <root>\ and case C1 give <root>\C1\, and that is the path returned as FilePath.
                generatorInfo.FinalReportFolder = generatorInfo.FinalReportFolder.TrimEnd('\\')
                                                  + "\\" + execCaseID + "\\";

                using (clsSecurityManagerExt clsSM = new clsSecurityManagerExt(generatorInfo.ImpersonorAcc,
                                                                               generatorInfo.ImpersonorDomain,
                                                                               generatorInfo.ImpersonorPwd))
                {
                    // Folder creation, deletion of a previous copy and the copy itself all run
                    // under the impersonated account. The scope ends when the using block disposes
                    // it.
                    clsSM.ImpersonateRemoteServerLocalAccount();
                    if (!System.IO.Directory.Exists(generatorInfo.FinalReportFolder))
                        System.IO.Directory.CreateDirectory(generatorInfo.FinalReportFolder);
                    // An existing file of the same name in the case folder is replaced rather than
                    // making File.Copy fail.
                    if (File.Exists(generatorInfo.FinalReportFolder + this.ReportFinalName))
                        File.Delete(generatorInfo.FinalReportFolder + this.ReportFinalName);
                    File.Copy(this.ReportLocalFullPath, generatorInfo.FinalReportFolder + this.ReportFinalName);
                }
                // Local cleanup runs after the impersonation scope, under the service's own
                // identity, which owns the working folder.
                System.IO.File.Delete(this.ReportLocalFullPath);
                // Directory.Delete without the recursive flag needs the folder to be empty, so any
                // other file in the per-task folder makes this throw and the move is reported as
                // failed.
                System.IO.Directory.Delete(this.ReportLocalWorkingFolder);
            }
            catch (Exception ex)
            {
                // Clearing the flag keeps the finally block from adding results or logging success
                // for a failed move.
                isHaveResult = false;
                throw new clsException("MoveToFinalFolder", "", ex);
            }
            finally
            {
                // Runs before the rethrown exception leaves the method. On success it fills the
                // three result keys and logs the published folder and file name.
                if (isHaveResult)
                {
                    rtnValue.Add("ExecTaskID", execTaskID);
                    rtnValue.Add("FileName", ReportFinalName);
                    rtnValue.Add("FilePath", generatorInfo.FinalReportFolder);
                    this.Record_SvcOpsLog(enuServiceCategory.ExceptionMonitoring.ToString(),
                                          enuTaskCategory_DataFlow.FileGeneration.ToString(),
                                          execCaseID,
                                          execTaskID,
                                          "",
                                          "",
                                          "MoveTofinlFolder",
                                          generatorInfo.FinalReportFolder,
                                          -1,
                                          true,
                                          this.ReportFinalName);
                }

            }
            // Returned only on success. On failure the exception leaves the method first, and
            // GenerateReport keeps its empty result table.
            return rtnValue;
        }
        #endregion
        #endregion
    }

}
