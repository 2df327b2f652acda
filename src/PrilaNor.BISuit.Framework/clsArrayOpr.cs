using System;
using System.Collections;
using System.Linq;

namespace PrilaNor.BISuit.Framework
{
    public class clsArrayOpr
    {
        public static string GetHashTableString(Hashtable hsData, string key)
        {
            object objValue = GetHashTableValue(hsData, key);
            return objValue == null ? string.Empty : Convert.ToString(objValue);
        }

        public static int GetHashTableInt(Hashtable hsData, string key)
        {
            object objValue = GetHashTableValue(hsData, key);
            int iValue = 0;
            if (objValue == null || !int.TryParse(Convert.ToString(objValue), out iValue))
            {
                return objValue is bool ? Convert.ToInt32(objValue) : 0;
            }
            return iValue;
        }

        public static DateTime GetHashTableDateTime(Hashtable hsData, string key)
        {
            object objValue = GetHashTableValue(hsData, key);
            return objValue is DateTime ? (DateTime)objValue : DateTime.MinValue;
        }

        public static byte[] GetHashTableByteArray(Hashtable hsData, string key)
        {
            return GetHashTableValue(hsData, key) as byte[];
        }

        public static string[] GetUniqueListResutl(string[] arrItems)
        {
            return arrItems.Select(s => s.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        private static object GetHashTableValue(Hashtable hsData, string key)
        {
            if (hsData == null || !hsData.ContainsKey(key) || hsData[key] == DBNull.Value)
            {
                return null;
            }
            return hsData[key];
        }
    }
}
