/*
 * Helpers over the platform data provider for an execution case. They fill {@Name} parameters from
 * EXEC_CaseParameter and split a ##SubQuery## tail off a query. They also check that a task
 * design's data version hasn't changed and look up the case's working database.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;

namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    /// <summary>
    /// Execution case helpers: customized parameters, sub queries, data version and working database
    /// </summary>
    public class clsExecutionProvider
    {
        /// <summary>a customized parameter of the case is written {@ParamName} in a script or text</summary>
        public const string c_ParameterPattern = @"\{@([A-Za-z0-9_]+)\}";
        /// <summary>##SubQuery[count,inOneSheet]## sub query script, at the end of the main query holding IN ((##SubQuery##))</summary>
        public const string c_SubQueryPattern = @"##SubQuery\[(\d+),([01])\]##(.*)$";

        private clsDataAccessOpr _CurDataProvider = null;

        public clsExecutionProvider(clsDataAccessOpr dataProvider)
        {
            _CurDataProvider = dataProvider;
        }

        /// <summary>
        /// Convenience form that discards the list of undefined parameters.
        /// </summary>
        public void ParseSQLScriptByCustomizedParameters(string execCaseID, string originalScript, ref string parsedScript)
        {
            string parseInfo = string.Empty;
            ParseSQLScriptByCustomizedParameters(execCaseID, originalScript, ref parsedScript, ref parseInfo);
        }

        public void ParseSQLScriptByCustomizedParameters(string execCaseID, string originalScript, ref string parsedScript, ref string parseInfo)
        {
            parsedScript = originalScript ?? string.Empty;
            parseInfo = string.Empty;
            // Fast path: a script without "{@" skips the database query entirely.
            if (parsedScript.IndexOf("{@") < 0)
            {
                return;
            }
            // All parameters of the case are read once and reused for every match.
            DataTable tblParams = _CurDataProvider.ExecuteTable(string.Format(
                "SELECT ParamName, ParamValue FROM EXEC_CaseParameter WHERE ExecCaseID = {0}", clsQuery.ToSQLValue(execCaseID)));
            string missingParams = string.Empty;
            parsedScript = Regex.Replace(parsedScript, c_ParameterPattern, m =>
            {
                // Names can only hold letters, digits and underscores, so they can't break the
                // quoted Select filter. Example: {@Region} with ParamValue North turns WHERE r =
                // '{@Region}' into WHERE r = 'North'; the quotes come from the script.
                DataRow[] rows = tblParams.Select(string.Format("ParamName = '{0}'", m.Groups[1].Value));
                if (rows.Length == 0)
                {
                    // An undefined name stays in the script as written and is listed once per
                    // occurrence, e.g. "A;A;".
                    missingParams += m.Groups[1].Value + ";";
                    return m.Value;
                }
                // If a name has several rows the first wins; DBNull becomes an empty string.
                return Convert.ToString(rows[0]["ParamValue"]);
            });
            if (missingParams.Length > 0)
            {
                parseInfo = "Not defined parameters: " + missingParams;
            }
        }

        public void ParseSQLScriptForSubQuery(string originalScript, ref string mainQuery, ref int subQueryCount, ref bool isDataInOneSheet, ref string subQueryContent)
        {
            // Singleline lets (.*)$ take everything after the marker up to the end, across line
            // breaks.
            Match match = Regex.Match(originalScript ?? string.Empty, c_SubQueryPattern, RegexOptions.Singleline);
            mainQuery = originalScript;
            subQueryContent = string.Empty;
            if (match.Success)
            {
                // Example: "SELECT … IN ((##SubQuery##)) ##SubQuery[3,1]## SELECT id FROM t" gives
                // the text before the marker as mainQuery, count 3, one-sheet true and content
                // "SELECT id FROM t". Without a marker the count and flag keep the caller's
                // values.
                mainQuery = originalScript.Substring(0, match.Index);
                // A count of 0 becomes 1; a digit run beyond int range throws OverflowException.
                subQueryCount = Math.Max(1, int.Parse(match.Groups[1].Value));
                isDataInOneSheet = match.Groups[2].Value == "1";
                subQueryContent = match.Groups[3].Value.Trim();
            }
        }

        public void CheckExecTaskDataVersionIsAligned(string execTaskID, int dataVersion)
        {
            object objVersion = _CurDataProvider.ExecuteScalar(string.Format(
                "SELECT t.DataVersion FROM EXEC_Task e JOIN PKG_TaskConfigure t ON t.TaskID = e.TaskID WHERE e.ExecTaskID = {0}", clsQuery.ToSQLValue(execTaskID)));
            // A task with no row and a version that differs both throw the same clsException.
            if (objVersion == null || Convert.ToInt32(objVersion) != dataVersion)
            {
                throw new clsException("CheckDataVersion", execTaskID, "The task design has been changed since the execution case started.");
            }
        }

        public string GetExecCaseWorkingDBID(string execCaseID)
        {
            // Returns an empty string when the case has no row.
            return Convert.ToString(_CurDataProvider.ExecuteScalar(string.Format(
                "SELECT ExecOnDatabaseID FROM EXEC_Execution WHERE ExecCaseID = {0}", clsQuery.ToSQLValue(execCaseID))));
        }
    }
}
