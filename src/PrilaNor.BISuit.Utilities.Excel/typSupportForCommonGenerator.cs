using System.Collections.Generic;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Table;
using System.Reflection.Emit;
using OfficeOpenXml;


namespace PrilaNor.BISuit.Utilities.Excel
{
    #region 支持友好式修改报表的Excel文件生成类相关

    /// <summary>
    /// 报表中Sheet的类型
    /// </summary>
    public enum enuReportWorkSheetType
    {
        /// <summary>
        /// 源数据
        /// </summary>
        RawData = 1,

        /// <summary>
        /// 交叉表
        /// </summary>
        Pivot = 2,

        /// <summary>
        /// 图表
        /// </summary>
        Chart = 3
    }



    /// <summary>
    /// 管理前台T4模版，专门供Common5报表生成器使用的基类
    /// </summary>
    public class CommonReportWorkSheetInfo
    {
        /// <summary>
        /// Sheet的命名格式
        /// </summary>
        public string SheetNameFormat { get; set; }

        /// <summary>
        /// 交叉表（PivotTable）名称的格式
        /// </summary>
        public string PivotTableNameFormat { get; set; }

        /// <summary>
        /// 图表（Chart）名称的格式
        /// </summary>
        public string PivotChartNameFormat { get; set; }


        /// <summary>
        /// Sheet的类型，有原始数据Sheet、交叉表Sheet、图表Sheet
        /// </summary>
        public enuReportWorkSheetType SheetType { get; set; }


        /// <summary>
        /// 交叉表的样式
        /// </summary>
        public TableStyles TableStyle { get; set; }

        /// <summary>
        /// 图表的类型
        /// </summary>
        public eChartType ChartType { get; set; }

        /// <summary>
        /// 图表的样式
        /// </summary>
        public eChartStyle ChartStyle { get; set; }

        /// <summary>
        /// findsec等查询一般设置的SQL语句
        /// </summary>
        public string QueryContent { get; set; }

        /// <summary>
        /// 交叉表和图表所对应的源Sheet名称
        /// </summary>
        public string SourceSheetName { get; set; }

        /// <summary>
        /// 图表所对应的交叉表名称
        /// </summary>
        public string SourcePivotTableName { get; set; }

        /// <summary>
        /// 图表显示的标题的格式
        /// </summary>
        public string ChartTitleFormat { get; set; }

        /// <summary>
        /// RawData、PivotTable、Chart表在Sheet中放置的关键点，默认创建起始行  2013-6-1/13:51
        /// </summary>
        public int StartRowIndex { get; set; }

        /// <summary>
        /// RawData、PivotTable、Chart表在Sheet中放置的关键点，默认创建起始列  2013-6-1/13:51
        /// </summary>
        public int StartColumnIndex { get; set; }




        /// <summary>
        /// 图表的宽度（EMU）
        /// </summary>
        public int ChartWidth { get; set; }

        /// <summary>
        /// 图表的高度（EMU）
        /// </summary>
        public int ChartHeight { get; set; }




        /// <summary>
        /// 交叉表的行标题栏
        /// </summary>
        public string RowFieldList { get; set; }

        /// <summary>
        /// 交叉表的列标题栏
        /// </summary>
        public string ColumnFieldList { get; set; }


        /// <summary>
        /// 交叉表的筛选栏
        /// </summary>
        public string FilterFieldList { get; set; }

        /// <summary>
        /// 交叉表的数值项列表 
        /// 格式为：列名：列名对应的数据unit(PCS/S/T等)，用逗号“,”分开多列  2013-6-1/14:33
        /// OK001-Formolla Hidronica/PCS,OK002-Protos Exacto Moderator Shunt E1300/PCS
        /// </summary>
        public string ValueFieldList { get; set; }


        /// <summary>
        /// 交叉表上某些字段在数据格式上需要跟源表中不同的，比如后生成的交叉表单价金额保留2位数之类的
        /// key存放SheetName, Value存放格式，SheetName间用逗号隔开
        /// key存放列名， Value存放格式，列名间用逗号隔开
        /// </summary>
        public Dictionary<string, string> SheetColumnNumberFormatList { get; set; }

        /// <summary>
        /// Each sheet starts with an empty format dictionary, so entries can be added without a
        /// null check. Dictionary keys must be unique, so several sheets or columns that share one
        /// format go into a single comma-separated key rather than separate entries.
        /// </summary>
        public CommonReportWorkSheetInfo()
        {
            this.SheetColumnNumberFormatList = new Dictionary<string, string>();
        }

    }

    /// <summary>
    /// 专门供报表生成器使用的基类
    /// </summary>
    /// <remarks>
    /// 可根据具体需
    /// 要扩展这个类型（成为报表生成器中的T）
    /// 本类的派生类（成为报表生成器中的T）可作为T4模版的Model
    /// </remarks>
    public class typSupportForCommonGenerator
    {

        /// <summary>
        /// 生成当前Excel报表的任务ID
        /// </summary>
        public string ExecTaskID { get; set; }


        /// <summary>
        /// 报表文件名的后缀
        /// </summary>
        public string FileSuffix { get; set; }

        /// <summary>
        /// 报表文件名的格式
        /// </summary>
        public string ReportNameFormat { get; set; }


        /// <summary>
        /// 报表文件最终存放的目录
        /// </summary>
        public string FinalReportFolder { get; set; }

        /// <summary>
        /// FTP/共享文件夹的域  2013-6-1/19:43
        /// </summary>
        public string ImpersonorDomain { get; set; }
        /// <summary>
        /// FTP/共享文件夹的用户名  2013-6-1/19:43
        /// </summary>
        public string ImpersonorAcc { get; set; }
        /// <summary>
        /// FTP/共享文件夹的密码  2013-6-1/19:43
        /// </summary>
        public string ImpersonorPwd { get; set; }


        /// <summary>
        /// Excel报表中，T4模版的编写所需要的类的集合（数据模型集合）
        /// </summary>
        public List<CommonReportWorkSheetInfo> ReportSheetList { get; set; }

        /// <summary>
        /// 给数据模型赋默认值
        /// </summary>
        public typSupportForCommonGenerator()
        {
            // The sheet list starts empty rather than null, so sheets can be added after
            // construction and a model with no sheets still yields a list to iterate. Assigning
            // null through the public setter removes that guarantee.
            this.ReportSheetList = new List<CommonReportWorkSheetInfo>();
        }
    }


    #endregion










}
