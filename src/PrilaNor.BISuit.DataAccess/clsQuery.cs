using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrilaNor.BISuit.DataAccess
{
    public class clsQuery
    {
        public string mTableName = string.Empty;
        public clsWhereSet mWhereSet = new clsWhereSet();
        public clsSelectSet mSelectSet = new clsSelectSet();
        public clsOrderBySet mOrderBySet = new clsOrderBySet();
        public clsUpdateSet mUpdateSet = new clsUpdateSet();

        public clsQuery(string tableName)
        {
            mTableName = tableName;
        }

        public override string ToString()
        {
            return ToString(enuQueryOperate.Select);
        }

        public string ToString(enuQueryOperate queryOperate)
        {
            if (queryOperate == enuQueryOperate.Update)
            {
                return string.Format("UPDATE `{0}` SET {1}{2}", mTableName, mUpdateSet, mWhereSet);
            }
            return string.Format("SELECT {0} FROM `{1}`{2}{3}{4}", mSelectSet, mTableName, mWhereSet, mOrderBySet,
                mSelectSet.mTopNum > 0 ? " LIMIT " + mSelectSet.mTopNum : string.Empty);
        }

        /// <summary>
        /// SQL literal of a value: strings quoted and escaped, numbers invariant, null as NULL
        /// </summary>
        public static string ToSQLValue(object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is byte[]) return ((byte[])value).Length == 0 ? "''" : "0x" + BitConverter.ToString((byte[])value).Replace("-", string.Empty);
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            if (value is int || value is long || value is double || value is decimal || value is float)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return "'" + Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }

    public class clsWhereSet
    {
        private List<string> _items = new List<string>();

        public void AddItem(string columnName, object value)
        {
            AddItem(columnName, enuSQLCompare.Equal, value);
        }

        public void AddItem(string columnName, enuSQLCompare compare, object value)
        {
            _items.Add(string.Format("`{0}` {1} {2}", columnName, compare == enuSQLCompare.LessThan ? "<" : "=", clsQuery.ToSQLValue(value)));
        }

        public override string ToString()
        {
            return _items.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", _items);
        }
    }

    public class clsSelectSet
    {
        public int mTopNum = 0;
        private List<string> _items = new List<string>();

        public void AddSelItem(string columnName)
        {
            _items.Add(string.Format("`{0}`", columnName));
        }

        public override string ToString()
        {
            return _items.Count == 0 ? "*" : string.Join(", ", _items);
        }
    }

    public class clsOrderBySet
    {
        private List<string> _items = new List<string>();

        public void AddOrderBy(string columnName)
        {
            AddOrderBy(columnName, false);
        }

        public void AddOrderBy(string columnName, bool isDescending)
        {
            _items.Add(string.Format("`{0}`{1}", columnName, isDescending ? " DESC" : string.Empty));
        }

        public override string ToString()
        {
            return _items.Count == 0 ? string.Empty : " ORDER BY " + string.Join(", ", _items);
        }
    }

    public class clsUpdateSet
    {
        private List<string> _items = new List<string>();

        public void AddItem(string columnName, object value)
        {
            _items.Add(string.Format("`{0}` = {1}", columnName, clsQuery.ToSQLValue(value)));
        }

        public override string ToString()
        {
            return string.Join(", ", _items);
        }
    }
}
