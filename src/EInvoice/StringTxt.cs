/*
 * String and DataTable extension helpers. Most of them take a null string as empty, and Left,
 * Right and Truncate shorten a request that runs past the end instead of throwing. The two Mid
 * overloads and Between pick out substrings by position or by marker text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EInvoice
{
    public static class stringTxt
    {
        /// <summary>
        /// Returns a copy of the table whose columns are all strings, each cell in its string form;
        /// DBNull.Value becomes "".
        /// </summary>
        public static System.Data.DataTable ConvertNullToString(this System.Data.DataTable dt)
        {
            // The column names are taken once, so each new row is built in the clone's own column
            // order.
            List<string> lstColumn = (from dc in dt.Columns.Cast<System.Data.DataColumn>() select dc.ColumnName).ToList();
            System.Data.DataTable lTable = dt.Clone();
            // The clone has no rows yet, so its column types can still be changed.
            foreach (string col in lstColumn) lTable.Columns[col].DataType = typeof(string);

            foreach (System.Data.DataRow rows in dt.Rows)
            {
                lTable.Rows.Add(lstColumn.Select(col => (object)(rows[col] == null ? "" : rows[col].ToString())).ToArray());
            }
            return lTable;
        }

       /// <summary>
       /// Keeps at most maxLength characters from the start; for example, "Invoice" with 3 gives
       /// "Inv".
       /// </summary>
       public static string Truncate(this string str , int maxLength)
        {
            str = str ?? string.Empty;
            return str.Length <= maxLength ? str : str.Substring(0, maxLength);
        }

        /// <summary>
        /// Math.Min keeps the start index from going negative, so "abc" with 5 returns the whole
        /// "abc".
        /// </summary>
        public static string Right(this string str, int length)
        {
            str = str ?? string.Empty;
             return str.Substring(str.Length - Math.Min(str.Length, length));
        }

        public static string Left(this string str, int length)
        {
            str = str ?? string.Empty;
            return str.Substring(0, Math.Min(length, str.Length));
        }
        /// <summary>
        /// When startIndex is past the end, this falls back to the first length characters, so
        /// "abcdef", 10, 2 gives "ab". Otherwise length is cut to what remains, so "abcdef", 4, 5
        /// gives "ef".
        /// </summary>
        public static string Mid(this string str, int startIndex, int length)
        {
            str = str ?? string.Empty;
            if (!(startIndex > str.Length)) return str.Substring(startIndex, Math.Min(length, str.Length - startIndex));
            return str.Substring(0, Math.Min(length, str.Length));
        }
       
         /// <summary>
         /// Returns the text between the first strStart and the next strEnd after it, or "" when
         /// strEnd appears only before that point.
         /// </summary>
         public static string Mid(this string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                // Start points just past strStart; in "a[b]c" with "[" and "]", Start is 2 and End
                // is 3, which gives "b".
                Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                End = strSource.IndexOf(strEnd, Start);
                if (End < 0) return "";
                return strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Unlike Mid, the result keeps strStart and stops before strEnd, so "a[b]c" with "[" and
        /// "]" gives "[b". When only one marker is present, the result runs from that marker to the
        /// end of the string.
        /// </summary>
        public static string Between(this string strSource, string strStart, string strEnd)
        {
            strSource = strSource ?? string.Empty;
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                Start = strSource.IndexOf(strStart);
                End = strSource.IndexOf(strEnd, Start);
                return strSource.Substring(Start, End - Start);
            }
            else if (strSource.Contains(strStart))
            {
                return strSource.Substring(strSource.IndexOf(strStart));
            }
            else if (strSource.Contains( strEnd))
            {
                return strSource.Substring(strSource.IndexOf(strEnd));
            }
            else
            {
                return "";
            }

        }


    }
}
