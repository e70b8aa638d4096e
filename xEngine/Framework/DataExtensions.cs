using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace xEngine.Framework
{
    public enum eDateError
    {
        eDE_NO_ERROR,
        eDE_BLANK,
        eDE_INVALID_DATE,
        eDE_FUTURE_DATE,
        eDE_TO_OLD
    }

    public class xAge
    {
        /// <summary>
        /// Whole years from the date to today.
        /// </summary>
        public int Years { get; }

        public xAge(int years)
        {
            Years = years;
        }
    }

    /// <summary>
    /// One condition of a select filter: the column and the value it must hold.
    /// </summary>
    public class SelectFilterItems
    {
        public string ColumnName { get; set; }
        public object Value { get; set; }
    }

    public static class BuildSelectFilter
    {
        /// <summary>
        /// Joins the items' conditions with AND: numbers with =, strings quoted with doubled quotes,
        /// or LIKE 'x*' where like is set. Values of other types add no condition.
        /// </summary>
        public static string BuildFilter(List<SelectFilterItems> filterList, bool like)
        {
            var conditions = new List<string>();
            foreach (var item in filterList)
            {
                switch (Type.GetTypeCode(item.Value.GetType()))
                {
                    case TypeCode.Boolean:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        conditions.Add(string.Format("{0} = {1}", item.ColumnName, item.Value));
                        break;
                    case TypeCode.String:
                        string value = item.Value.ToString().Replace("'", "''");
                        conditions.Add(like ? item.ColumnName + " LIKE '" + value + "*'" : item.ColumnName + " = '" + value + "'");
                        break;
                }
            }
            return string.Join(" AND ", conditions);
        }
    }

    public static class DataExtensions
    {
        public static xAge ToAge(this DateTime date)
        {
            DateTime today = DateTime.Today;
            int years = today.Year - date.Year;
            if (date.Date > today.AddYears(-years))
                years--;
            return new xAge(years);
        }

        /// <summary>
        /// A column for each public property of T and a row for each item; nulls become DBNull.
        /// </summary>
        public static DataTable ToDataTable<T>(this List<T> list, string tableName)
        {
            var table = new DataTable(tableName);
            var props = typeof(T).GetProperties();
            foreach (var prop in props)
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            foreach (T item in list)
                table.Rows.Add(props.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            return table;
        }
    }
}
