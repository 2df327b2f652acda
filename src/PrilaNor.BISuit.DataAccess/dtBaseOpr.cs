using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PrilaNor.BISuit.DataAccess
{
    /// <summary>
    /// Base of the dt classes: table = class name less "dt" with "_" after the prefix, columns = the m-prefixed fields
    /// </summary>
    public class dtInfo
    {
        public typLoginUserInfo mLoginUser = null;
        public string mKeyColumn = string.Empty;

        public dtInfo(typLoginUserInfo loginUser, string keyColumn)
        {
            mLoginUser = loginUser;
            mKeyColumn = keyColumn;
        }

        public string GetTableName()
        {
            return Regex.Replace(GetType().Name.Substring(2), "^([A-Z]+)([A-Z][a-z])", "$1_$2");
        }

        public clsQuery GetQuerySet()
        {
            return new clsQuery(GetTableName());
        }

        public void LoadFromRow(DataRow row)
        {
            foreach (DataColumn col in row.Table.Columns)
            {
                FieldInfo field = GetType().GetField("m" + col.ColumnName);
                if (field != null && row[col] != DBNull.Value)
                {
                    field.SetValue(this, Convert.ChangeType(row[col], field.FieldType));
                }
            }
        }
    }

    public class dtBaseOpr
    {
        public dtInfo mCurDataInfo = null;
        private clsDataAccessOpr _dataAccess = null;

        public dtBaseOpr(dtInfo dataInfo, clsDataAccessOpr dataAccess)
        {
            mCurDataInfo = dataInfo;
            _dataAccess = dataAccess;
        }

        public dtInfo SearchByID(string keyID)
        {
            clsQuery objQuery = mCurDataInfo.GetQuerySet();
            objQuery.mWhereSet.AddItem(mCurDataInfo.mKeyColumn, keyID);
            DataTable tblResult = _dataAccess.ExecuteTable(objQuery.ToString());
            if (tblResult.Rows.Count == 0)
            {
                return null;
            }
            dtInfo objResult = Activator.CreateInstance(mCurDataInfo.GetType(), mCurDataInfo.mLoginUser) as dtInfo;
            objResult.LoadFromRow(tblResult.Rows[0]);
            return objResult;
        }

        public ArrayList SearchIntoArrayList(clsQuery query)
        {
            ArrayList arrResult = new ArrayList();
            foreach (DataRow row in _dataAccess.ExecuteTable(query.ToString()).Rows)
            {
                Hashtable hsRow = new Hashtable();
                foreach (DataColumn col in row.Table.Columns)
                {
                    hsRow[col.ColumnName] = row[col];
                }
                arrResult.Add(hsRow);
            }
            return arrResult;
        }

        public int Update(clsQuery query)
        {
            return Update(query.ToString(enuQueryOperate.Update));
        }

        public int Update(string updateScript)
        {
            return _dataAccess.ExecuteNonQuery(updateScript);
        }
    }
}
