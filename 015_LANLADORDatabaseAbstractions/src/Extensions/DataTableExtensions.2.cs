using System;
using System.Data;

namespace LANLADOR.Database.Abstractions.Extensions
{
    /// <summary>
    /// Extension helpers that read typed cell values from rows without throwing on missing input,
    /// and switch every column of a table between editable and read-only.
    /// </summary>
    public static class DataTableExtensions
    {
        /// <summary>
        /// Flags enum. All currently equals ColumnExist, so passing All or ColumnExist behaves the
        /// same.
        /// </summary>
        public enum GetValueSafetyOptions
        {
            None = 0x0,
            ColumnExist = 0x1,
            All = ColumnExist
        }

        /// <summary>
        /// Returns default(TValueType) for a null row, an empty name, or a missing column when
        /// ColumnExist is set. Conversion failures from ConvertValue still throw.
        /// </summary>
        public static TValueType GetValue<TValueType>(this DataRow dataRow,
                                                      string        columnName,
                                                      GetValueSafetyOptions safetyOptons = GetValueSafetyOptions.ColumnExist)
        {
            if(dataRow == null || columnName == null || string.IsNullOrEmpty(columnName))
            {
                return default;
            }
            // With None the lookup is skipped, so a missing column makes the DataRow indexer throw
            // instead of returning default.
            if(safetyOptons.HasFlag(GetValueSafetyOptions.ColumnExist) && !dataRow.HasColumn(columnName, HasColumnSearchOptions.CaseInsensitive))
            {
                return default;
            }
            var value = dataRow[columnName];
            // Empty cells come back from DataRow as DBNull.Value, not null, so they pass this
            // check and go on to conversion.
            if(value == null)
            {
                return default;
            }
            return ConvertValue<TValueType>(value);
        }

        /// <summary>
        /// Index-based overload. A negative index returns default, and an index at or past the
        /// column count returns default only while ColumnExist is set.
        /// </summary>
        public static TValueType GetValue<TValueType>(this DataRow        dataRow,
                                                      int                 columnIdx,
                                                      GetValueSafetyOptions safetyOptons = GetValueSafetyOptions.ColumnExist)
        {
            if(dataRow == null || columnIdx < 0)
            {
                return default;
            }
            // Without this check, an index beyond the column count throws from the DataRow
            // indexer.
            if(safetyOptons.HasFlag(GetValueSafetyOptions.ColumnExist) && !dataRow.HasColumn(columnIdx))
            {
                return default;
            }
            var value = dataRow[columnIdx];
            if(value == null)
            {
                return default;
            }
            return ConvertValue<TValueType>(value);
        }

        public enum HasColumnSearchOptions
        {
            None = 0x0,
            CaseInsensitive = 0x1,
            All = CaseInsensitive,
        }

        /// <summary>
        /// Defaults to case-insensitive matching. With None, the lookup is left to
        /// DataColumnCollection.Contains.
        /// </summary>
        public static bool HasColumn(this DataRow         dataRow,
                                     string                columnName,
                                     HasColumnSearchOptions searchOptions = HasColumnSearchOptions.CaseInsensitive)
        {
            if(dataRow == null || columnName == null || string.IsNullOrEmpty(columnName))
            {
                return false;
            }
            // A row detached from any table has no columns to search.
            if(dataRow.Table == null)
            {
                return false;
            }
            if(!searchOptions.HasFlag(HasColumnSearchOptions.CaseInsensitive))
            {
                return dataRow.Table.Columns.Contains(columnName);
            }
            // Linear ordinal-ignore-case scan, so "ID" matches a column named "Id".
            foreach(DataColumn column in dataRow.Table.Columns)
            {
                if(column.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasColumn(this DataRow dataRow,
                                     int          columnIdx)
        {
            // Index must satisfy 0 <= columnIdx < Columns.Count. For example, with 3 columns,
            // valid indexes are 0 to 2.
            if(columnIdx < 0 || dataRow == null || dataRow.Table == null || dataRow.Table.Columns == null || dataRow.Table.Columns.Count <= columnIdx)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Treats a null table the same as a table with zero rows.
        /// </summary>
        public static bool HasData(this DataTable dataTable)
        {
            return dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0;
        }

        /// <summary>
        /// Changes column flags only, so it affects every row, including rows added later.
        /// </summary>
        public static void MakeAllCellsEditable(this DataTable dataTable)
        {
            if(dataTable == null)
            {
                return;
            }
            foreach(DataColumn column in dataTable.Columns)
            {
                column.ReadOnly = false;
            }
        }

        public static void MakeAllCellsReadOnly(this DataTable dataTable)
        {
            if(dataTable == null)
            {
                return;
            }
            foreach(DataColumn column in dataTable.Columns)
            {
                column.ReadOnly = true;
            }
        }

        /// <summary>
        /// Converts through the matching Convert.ToX call for each primitive. Numeric conversions
        /// from floating values round to the nearest even number, for example 2.5 becomes 2 and 3.5
        /// becomes 4 for int.
        /// </summary>
        private static TValueType ConvertValue<TValueType>(object value)
        {
            if(typeof(TValueType) == typeof(string))
            {
                return (TValueType) Convert.ChangeType(Convert.ToString(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(char))
            {
                return (TValueType) Convert.ChangeType(Convert.ToChar(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(sbyte))
            {
                return (TValueType) Convert.ChangeType(Convert.ToSByte(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(byte))
            {
                return (TValueType) Convert.ChangeType(Convert.ToByte(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(short))
            {
                return (TValueType) Convert.ChangeType(Convert.ToInt16(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(ushort))
            {
                return (TValueType) Convert.ChangeType(Convert.ToUInt16(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(int))
            {
                return (TValueType) Convert.ChangeType(Convert.ToInt32(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(uint))
            {
                return (TValueType) Convert.ChangeType(Convert.ToUInt32(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(long))
            {
                return (TValueType) Convert.ChangeType(Convert.ToInt64(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(ulong))
            {
                return (TValueType) Convert.ChangeType(Convert.ToUInt64(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(float))
            {
                return (TValueType) Convert.ChangeType(Convert.ToSingle(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(double))
            {
                return (TValueType) Convert.ChangeType(Convert.ToDouble(value), typeof(TValueType));
            }
            if(typeof(TValueType) == typeof(decimal))
            {
                return (TValueType) Convert.ChangeType(Convert.ToDecimal(value), typeof(TValueType));
            }
            // Any other type, including enums and nullables, falls through to plain ChangeType,
            // which throws when the value does not implement IConvertible.
            return (TValueType) Convert.ChangeType(value, typeof(TValueType));
        }
    }
}
