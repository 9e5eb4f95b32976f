using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DaltaRen.Shared.Infrastructure.Utilities
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// One column per public property of <typeparamref name="T"/> (named like it), one row per item.
        /// </summary>
        public static DataTable ToDataTable<T>(this IEnumerable<T> items)
        {
            var properties = typeof(T).GetProperties();
            var table = new DataTable(typeof(T).Name);
            foreach (var property in properties)
            {
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }

            foreach (var item in items)
            {
                table.Rows.Add(properties.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            }

            return table;
        }
    }
}
