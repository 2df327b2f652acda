-- BISuit platform database: the tables and views the dt* classes name (dtEXECTaskListVw -> EXEC_TaskListVw)
-- and the columns the code reads. Loaded by run/peers.sh into the database of Web.config.

CREATE TABLE IF NOT EXISTS COMM_DataSource (
  DataSourceID VARCHAR(50) PRIMARY KEY,
  DataSourceName VARCHAR(300) NOT NULL,       -- host, site URL or server
  DataSourceCategory VARCHAR(30) NOT NULL,    -- enuDataSourceCategory
  ServicePort INT NULL,
  AccountName VARCHAR(100) NULL,
  AccountPwd VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS COMM_Database (
  DatabaseID VARCHAR(50) PRIMARY KEY,
  DataSourceID VARCHAR(50) NOT NULL,
  DatabaseName VARCHAR(300) NOT NULL,         -- database, folder or library
  IsDeleted TINYINT NOT NULL DEFAULT 0,
  SYS_UpdatedBy VARCHAR(50) NULL,
  SYS_UpdatedTime DATETIME NULL,
  WX_CorpID VARCHAR(100) NULL,
  WX_AgentID VARCHAR(50) NULL,
  WX_Secret VARCHAR(200) NULL,
  WX_ServiceToken VARCHAR(500) NULL,
  WX_LastInvokeDateTime DATETIME NULL,
  WX_Expires_In INT NULL
);

CREATE TABLE IF NOT EXISTS COMM_DataTable (
  DataTableID VARCHAR(50) PRIMARY KEY,
  DatabaseID VARCHAR(50) NOT NULL,
  DataTableName VARCHAR(200) NOT NULL,
  IsEnabled TINYINT NOT NULL DEFAULT 1,
  WX_ServiceURL VARCHAR(500) NULL
);

CREATE OR REPLACE VIEW COMM_DataTableVw AS
  SELECT t.*, s.DataSourceID, s.DataSourceCategory
  FROM COMM_DataTable t JOIN COMM_Database d ON d.DatabaseID = t.DatabaseID JOIN COMM_DataSource s ON s.DataSourceID = d.DataSourceID;

CREATE OR REPLACE VIEW WXVI_ServiceList AS
  SELECT t.DataTableID, t.DataTableName, t.WX_ServiceURL, d.DatabaseID, d.WX_CorpID, d.WX_AgentID, d.WX_Secret,
         d.WX_ServiceToken, d.WX_LastInvokeDateTime, d.WX_Expires_In
  FROM COMM_DataTable t JOIN COMM_Database d ON d.DatabaseID = t.DatabaseID;

CREATE TABLE IF NOT EXISTS PLT_PlatformConfigure (
  ConfigID VARCHAR(50) PRIMARY KEY,
  EmailSMTPServer VARCHAR(200) NULL,
  EmailFromAddress VARCHAR(200) NULL,
  EmailPort INT NULL,
  EmailIsSSL INT NULL,
  EmailCredAcc VARCHAR(100) NULL,
  EmailCredPwd VARCHAR(100) NULL,
  FolderForGenerator VARCHAR(500) NULL,
  FolderForGeneratorDomain VARCHAR(100) NULL,
  FolderForGeneratorAcc VARCHAR(100) NULL,
  FolderForGeneratorPwd VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS PKG_TaskConfigure (
  TaskID VARCHAR(50) PRIMARY KEY,
  TaskNo VARCHAR(50) NULL,
  TaskName VARCHAR(200) NULL,
  TaskCategory VARCHAR(50) NULL,
  SrcDatabaseID VARCHAR(50) NULL,
  DstDatabaseID VARCHAR(50) NULL,
  DstDataTableID VARCHAR(50) NULL,
  PreScriptOnDst TEXT NULL,
  ScriptOnSrc TEXT NULL,
  FinScriptOnDst TEXT NULL,
  DataVersion INT NOT NULL DEFAULT 0,
  CaseDBKeepDays INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS PKG_TaskConditionSwitch (
  SwitchID VARCHAR(50) PRIMARY KEY,
  TaskID VARCHAR(50) NOT NULL,
  SwitchName VARCHAR(200) NULL,
  ConditionScript TEXT NULL,                  -- scalar query; empty, NULL or 0 means No
  JumpToTaskID VARCHAR(50) NULL,
  SortIndex INT NOT NULL DEFAULT 0,
  IsEnabled TINYINT NOT NULL DEFAULT 1,
  IsDeleted TINYINT NOT NULL DEFAULT 0
);

CREATE OR REPLACE VIEW PKG_TaskConditionSwitchVw AS
  SELECT s.*, j.TaskNo, j.TaskName FROM PKG_TaskConditionSwitch s LEFT JOIN PKG_TaskConfigure j ON j.TaskID = s.JumpToTaskID;

CREATE TABLE IF NOT EXISTS EXEC_Execution (
  ExecCaseID VARCHAR(50) PRIMARY KEY,
  CaseStatus VARCHAR(50) NOT NULL DEFAULT 'Running',
  ExecOnDatabaseID VARCHAR(50) NULL,          -- the case's working database
  IsDeleteAfterCompleted TINYINT NOT NULL DEFAULT 0,
  IsDeleted TINYINT NOT NULL DEFAULT 0,
  DeletedByID VARCHAR(50) NULL,
  DeletedDate DATETIME NULL,
  LastUpdateTime DATETIME NULL
);

CREATE OR REPLACE VIEW EXEC_ExecutionVw AS
  SELECT e.*, d.DataSourceID AS vWkrDataSourceID, s.DataSourceName AS vWkrDataSourceName, d.DatabaseName AS vWkrDatabaseName
  FROM EXEC_Execution e LEFT JOIN COMM_Database d ON d.DatabaseID = e.ExecOnDatabaseID LEFT JOIN COMM_DataSource s ON s.DataSourceID = d.DataSourceID;

CREATE TABLE IF NOT EXISTS EXEC_Task (
  ExecTaskID VARCHAR(50) PRIMARY KEY,
  ExecCaseID VARCHAR(50) NOT NULL,
  TaskID VARCHAR(50) NOT NULL,
  SortIndex INT NOT NULL DEFAULT 0,
  TaskStatus VARCHAR(50) NOT NULL DEFAULT 'Waiting',  -- enuTaskStatusCategory; the master invokes a Ready one
  TaskDataVersion INT NOT NULL DEFAULT 0,
  IsInvoked TINYINT NOT NULL DEFAULT 0,
  IsSkipped TINYINT NOT NULL DEFAULT 0,
  ExecMessage TEXT NULL,
  ExecNode VARCHAR(200) NULL,
  ExecDetail TEXT NULL,
  ExecResults TEXT NULL,
  ProcessedCount INT NULL,
  LastUpdateTime DATETIME NULL
);

CREATE OR REPLACE VIEW EXEC_TaskListVw AS
  SELECT e.ExecTaskID, e.ExecCaseID, e.SortIndex, e.TaskStatus, e.TaskDataVersion, e.IsSkipped, e.ExecResults,
         t.TaskID, t.TaskNo, t.TaskName, t.TaskCategory, t.SrcDatabaseID, t.DstDatabaseID, t.DstDataTableID,
         t.PreScriptOnDst, t.ScriptOnSrc, t.FinScriptOnDst,
         src.DataSourceID AS vSrcDataSourceID, src.DatabaseName AS vSrcDatabaseName,
         dst.DatabaseName AS vDstDatabaseName, dt.DataTableName AS vDstDataTableName
  FROM EXEC_Task e JOIN PKG_TaskConfigure t ON t.TaskID = e.TaskID
  LEFT JOIN COMM_Database src ON src.DatabaseID = t.SrcDatabaseID
  LEFT JOIN COMM_Database dst ON dst.DatabaseID = t.DstDatabaseID
  LEFT JOIN COMM_DataTable dt ON dt.DataTableID = t.DstDataTableID;

CREATE TABLE IF NOT EXISTS EXEC_CaseParameter (
  ExecCaseID VARCHAR(50) NOT NULL,
  ParamName VARCHAR(100) NOT NULL,            -- written {@ParamName} in scripts and texts
  ParamValue TEXT NULL,
  PRIMARY KEY (ExecCaseID, ParamName)
);

CREATE TABLE IF NOT EXISTS SVC_OpsLog (
  LogID BIGINT AUTO_INCREMENT PRIMARY KEY,
  ServiceCategory VARCHAR(50) NULL,
  TaskCategory VARCHAR(50) NULL,
  ExecCaseID VARCHAR(50) NULL,
  ExecTaskID VARCHAR(50) NULL,
  TaskID VARCHAR(50) NULL,
  TaskName VARCHAR(200) NULL,
  ActionName VARCHAR(100) NULL,
  ActionData TEXT NULL,
  DataVersion INT NULL,
  LogStatus VARCHAR(50) NULL,
  LogMessage TEXT NULL,
  ProcessedCount INT NULL,
  IsWarning TINYINT NOT NULL DEFAULT 0,
  LogTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS SVC_HostService (
  ServiceCategory VARCHAR(50) NOT NULL,
  TaskCategory VARCHAR(50) NOT NULL,
  HostURL VARCHAR(200) NOT NULL,
  ServiceURL VARCHAR(300) NOT NULL,
  InvokeMethod VARCHAR(50) NOT NULL,
  RegisteredTime DATETIME NULL,
  PRIMARY KEY (TaskCategory, HostURL)
);

-- EmailOperation
CREATE TABLE IF NOT EXISTS PKG_TaskEMail (
  EMailID VARCHAR(50) PRIMARY KEY,
  TaskID VARCHAR(50) NOT NULL,
  Subject VARCHAR(500) NULL,
  SendTo TEXT NULL,
  SendToCC TEXT NULL,
  SendToBCC TEXT NULL,
  DispositionNotification VARCHAR(200) NULL,
  Priority VARCHAR(20) NULL,                  -- System.Net.Mail.MailPriority
  HTMLBodyContent MEDIUMTEXT NULL
);

CREATE TABLE IF NOT EXISTS PKG_TaskEMailAttachments (
  AttachmentID VARCHAR(50) PRIMARY KEY,
  EMailID VARCHAR(50) NOT NULL,
  IsTaskRelated TINYINT NOT NULL DEFAULT 0,   -- 1: the report of generator task GenTaskID
  GenTaskID VARCHAR(50) NULL,
  AttachmentFileName VARCHAR(300) NULL,
  AttachmentByteData LONGBLOB NULL
);

CREATE TABLE IF NOT EXISTS PKG_TaskEMailEmbeddedImgs (
  ImgID VARCHAR(50) PRIMARY KEY,
  EMailID VARCHAR(50) NOT NULL,
  ImgFileName VARCHAR(300) NOT NULL,
  ImgByteData LONGBLOB NULL
);

-- ReportGeneration
CREATE TABLE IF NOT EXISTS PKG_TaskGenerator (
  GeneratorID VARCHAR(50) PRIMARY KEY,
  TaskID VARCHAR(50) NOT NULL,
  ReportFileName VARCHAR(300) NULL,
  ReportFileSuffix VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS PKG_TaskGeneratorSheets (
  SheetID VARCHAR(50) PRIMARY KEY,
  TaskID VARCHAR(50) NOT NULL,
  SheetIndex INT NOT NULL DEFAULT 0,
  SheetCategory VARCHAR(20) NOT NULL,         -- RawData, Pivot, Chart
  SheetName VARCHAR(100) NULL,
  SheetStyle VARCHAR(50) NULL,
  DataLocationX INT NULL,
  DataLocationY INT NULL,
  DataSourceSQLScript TEXT NULL,
  DataSourceObjectName VARCHAR(200) NULL,
  DataObjectName VARCHAR(100) NULL,
  DataObjectType VARCHAR(50) NULL,
  DataObjectWidth INT NULL,
  DataObjectHeight INT NULL,
  ChartTitle VARCHAR(200) NULL,
  ChartStyle VARCHAR(50) NULL,
  PivotRowFields VARCHAR(500) NULL,
  PivotColumnFields VARCHAR(500) NULL,
  PivotFilterFields VARCHAR(500) NULL,
  PivotValueFields VARCHAR(500) NULL,
  IsEnabled TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS PKG_TaskGeneratorSheetFormat (
  FormatID VARCHAR(50) PRIMARY KEY,
  SheetID VARCHAR(50) NOT NULL,
  ColumnName VARCHAR(100) NOT NULL,
  DataFormat VARCHAR(100) NOT NULL,
  IsEnabled TINYINT NOT NULL DEFAULT 1
);

-- FileCopyOperation
CREATE TABLE IF NOT EXISTS PKG_TaskFileCopy (
  FileCopyID VARCHAR(50) PRIMARY KEY,
  TaskID VARCHAR(50) NOT NULL,
  DstFolderPattern VARCHAR(300) NULL,
  FileFilters VARCHAR(300) NULL,
  IsIncludedSubFolder TINYINT NOT NULL DEFAULT 0,
  IsOverwrite TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS PKG_TaskFileCopySrcItems (
  SrcItemID VARCHAR(50) PRIMARY KEY,
  FileCopyID VARCHAR(50) NOT NULL,
  LocationCategory VARCHAR(30) NOT NULL,      -- SFTP, SharePoint, ShareFolder, GeneratedReport (a name holding 'Generate'), Customized
  SrcLocationID VARCHAR(50) NULL,             -- a DatabaseID, or the generator's TaskID
  SubFolderName VARCHAR(300) NULL,
  SpecificFileName VARCHAR(300) NULL,
  FileByteData LONGBLOB NULL
);

CREATE OR REPLACE VIEW PKG_TaskFileCopySrcItemsVw AS
  SELECT i.*, s.DataSourceName AS DSName, d.DatabaseName, g.TaskNo AS GenTaskNo, g.TaskName AS GenTaskName
  FROM PKG_TaskFileCopySrcItems i
  LEFT JOIN COMM_Database d ON d.DatabaseID = i.SrcLocationID LEFT JOIN COMM_DataSource s ON s.DataSourceID = d.DataSourceID
  LEFT JOIN PKG_TaskConfigure g ON g.TaskID = i.SrcLocationID;

-- SendMsgToWeiXin
CREATE TABLE IF NOT EXISTS PKG_TaskWXMsg (
  WX_MsgID VARCHAR(50) PRIMARY KEY,
  TaskID VARCHAR(50) NOT NULL,
  BatchSize INT NOT NULL DEFAULT 0,
  MsgType VARCHAR(20) NOT NULL,
  ToObjectIDs TEXT NULL,
  ObjectType VARCHAR(20) NOT NULL DEFAULT 'UserID',
  MsgContent TEXT NULL,
  Msg_Ttile VARCHAR(200) NULL,
  Msg_Description TEXT NULL,
  Msg_Url VARCHAR(500) NULL,
  Msg_Btn_Text VARCHAR(50) NULL,
  Msg_Task_ID VARCHAR(100) NULL,
  Msg_Task_Btn1_Key VARCHAR(50) NULL, Msg_Task_Btn1_Name VARCHAR(50) NULL, Msg_Task_Btn1_Replace_Name VARCHAR(50) NULL,
  Msg_Task_Btn1_Color VARCHAR(20) NULL, Msg_Task_Btn1_IsBold VARCHAR(5) NULL,
  Msg_Task_Btn2_Key VARCHAR(50) NULL, Msg_Task_Btn2_Name VARCHAR(50) NULL, Msg_Task_Btn2_Replace_Name VARCHAR(50) NULL,
  Msg_Task_Btn2_Color VARCHAR(20) NULL, Msg_Task_Btn2_IsBold VARCHAR(5) NULL
);

CREATE TABLE IF NOT EXISTS PKG_TaskWXMediaFiles (
  MediaID VARCHAR(50) PRIMARY KEY,
  WX_MsgID VARCHAR(50) NOT NULL,
  MediaFileType VARCHAR(20) NOT NULL,         -- Image, Video, File
  IsTaskRelated TINYINT NOT NULL DEFAULT 0,
  GenTaskID VARCHAR(50) NULL,
  MediaFileName VARCHAR(300) NULL,
  MediaFileData LONGBLOB NULL
);
