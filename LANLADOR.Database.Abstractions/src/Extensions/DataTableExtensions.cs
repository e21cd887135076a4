/*
 * Reads typed values out of DataRow cells by column name or index. When the row, the name or
 * index, the column or the cell value (null or DBNull) is missing, it returns the target type's
 * default instead. GetValue and IsNull follow the same steps: argument checks, an optional
 * existence test through HasColumn, then the indexer read; GetValue then converts the value in
 * ConvertValue. The enum overloads only turn their flags into the bool parameters. HasData and the
 * two ReadOnly loops work on whole tables.
 */
using System;
using System.Data;

namespace LANLADOR.Database.Abstractions.Extensions
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// Flag values are read with HasFlag. None (0) switches the existence check off, and All is
        /// the same value as ColumnExist.
        /// </summary>
        public enum GetValueSafetyOptions
        {
            None = 0x0,
            ColumnExist = 0x1,
            All = ColumnExist
        }

        /// <summary>
        /// CaseInsensitive selects the OrdinalIgnoreCase scan in HasColumn; All is the same value.
        /// </summary>
        public enum HasColumnSearchOptions
        {
            None = 0x0,
            CaseInsensitive = 0x1,
            All = CaseInsensitive,
        }

        /// <summary>
        /// Same rules as the overload taking columnExists, which is true when ColumnExist is set.
        /// With None the lookup is skipped, so a missing column makes the DataRow indexer throw.
        /// </summary>
        public static TValueType GetValue<TValueType>(this DataRow dataRow, string columnName, GetValueSafetyOptions safetyOptons)
            => GetValue<TValueType>(dataRow, columnName, safetyOptons.HasFlag(GetValueSafetyOptions.ColumnExist));

        /// <summary>
        /// With None, an index outside the column range goes straight to the DataRow indexer, which
        /// throws instead of returning default.
        /// </summary>
        public static TValueType GetValue<TValueType>(this DataRow dataRow, int columnIdx, GetValueSafetyOptions safetyOptons)
            => GetValue<TValueType>(dataRow, columnIdx, safetyOptons.HasFlag(GetValueSafetyOptions.ColumnExist));

        /// <summary>
        /// With None, the lookup is left to DataColumnCollection.Contains.
        /// </summary>
        public static bool HasColumn(this DataRow dataRow, string columnName, HasColumnSearchOptions searchOptions)
            => HasColumn(dataRow, columnName, searchOptions.HasFlag(HasColumnSearchOptions.CaseInsensitive));

        /// <summary>
        /// The existence test uses HasColumn's case-insensitive default, so asking for "id" passes
        /// when the column is named "ID". With columnExists false, a missing name reaches the
        /// indexer and throws.
        /// </summary>
        public static TValueType GetValue<TValueType>(this DataRow dataRow, string columnName, bool columnExists = true)
        {
            if(dataRow == null || columnName == null || string.IsNullOrEmpty(columnName))
                return default;

            if (columnExists && !HasColumn(dataRow, columnName))
                return default;

            var value = dataRow[columnName];

            // A DBNull cell gives default(TValueType): 0 for int, null for string or any nullable
            // type.
            if (value == null || value == DBNull.Value)
                return default;

            return ConvertValue<TValueType>(value);
        }

        /// <summary>
        /// Same steps by index. A negative index returns default before any lookup, and with
        /// columnExists so does an index at or past the column count.
        /// </summary>
        public static TValueType GetValue<TValueType>(this DataRow dataRow, int columnIdx, bool columnExists = true)
        {
            if (dataRow == null || columnIdx < 0)
                return default;

            if (columnExists && !HasColumn(dataRow, columnIdx))
                return default;

            var value = dataRow[columnIdx];

            if (value == null || value == DBNull.Value)
                return default;

            return ConvertValue<TValueType>(value);
        }

        /// <summary>
        /// When ignoreCase is true, which is the default, columns are scanned one by one with an
        /// ordinal case-insensitive compare and the first match wins; otherwise Contains decides.
        /// </summary>
        public static bool HasColumn(this DataRow dataRow, string columnName, bool ignoreCase = true)
        {
            if (dataRow == null || columnName == null || string.IsNullOrEmpty(columnName))
                return false;

            if (dataRow.Table == null)
                return false;

            if (!ignoreCase)
                return dataRow.Table.Columns.Contains(columnName);
            else
            {
                foreach(DataColumn column in dataRow.Table.Columns)
                {
                    if(column.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Valid indexes run from 0 to Count - 1: with three columns, 2 gives true and 3 gives
        /// false.
        /// </summary>
        public static bool HasColumn(this DataRow dataRow, int columnIdx)
        {
            if (columnIdx < 0 || dataRow == null || dataRow.Table == null || dataRow.Table.Columns == null || dataRow.Table.Columns.Count <= columnIdx)
                return false;

            return true;
        }

        /// <summary>
        /// A table with columns but no rows counts as having no data.
        /// </summary>
        public static bool HasData(this DataTable dataTable)
        {
            return dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0;
        }

        /// <summary>
        /// Returns true in every case where GetValue would return default before converting, so
        /// with columnExists a missing column reads as null.
        /// </summary>
        public static bool IsNull(this DataRow dataRow, string columnName, bool columnExists = true)
        {
            if (dataRow == null || columnName == null || string.IsNullOrEmpty(columnName))
                return true;

            if (columnExists && !HasColumn(dataRow, columnName))
                return true;

            var value = dataRow[columnName];
            if (value == null || value == DBNull.Value)
                return true;

            return false;
        }

        public static bool IsNull(this DataRow dataRow, int columnIdx, bool columnExists = true)
        {
            if (dataRow == null || columnIdx < 0)
                return true;

            if (columnExists && !HasColumn(dataRow, columnIdx))
                return true;

            var value = dataRow[columnIdx];
            if (value == null || value == DBNull.Value)
                return true;

            return false;
        }

        public static void MakeAllCellsEditable(this DataTable dataTable)
        {
            if (dataTable == null)
                return;

            foreach (DataColumn column in dataTable.Columns)
                column.ReadOnly = false;
        }

        /// <summary>
        /// ReadOnly is set on the columns, so it covers every existing and future row of the table.
        /// </summary>
        public static void MakeAllCellsReadOnly(this DataTable dataTable)
        {
            if(dataTable == null)
                return;

            foreach(DataColumn column in dataTable.Columns)
                column.ReadOnly = true;
        }

        /// <summary>
        /// Each listed type is converted with its own Convert.ToX call; the outer ChangeType to the
        /// same type only boxes the result so it can be cast to TValueType. For example, a long
        /// cell holding 300 gives 300 when read as int, but Convert.ToByte throws OverflowException
        /// when it is read as byte.
        /// </summary>
        private static TValueType ConvertValue<TValueType>(object value)
        {
            if (typeof(TValueType) == typeof(string))
                return (TValueType)Convert.ChangeType(Convert.ToString(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(char))
                return (TValueType)Convert.ChangeType(Convert.ToChar(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(sbyte))
                return (TValueType)Convert.ChangeType(Convert.ToSByte(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(byte))
                return (TValueType)Convert.ChangeType(Convert.ToByte(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(short))
                return (TValueType)Convert.ChangeType(Convert.ToInt16(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(ushort))
                return (TValueType)Convert.ChangeType(Convert.ToUInt16(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(int))
                return (TValueType)Convert.ChangeType(Convert.ToInt32(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(uint))
                return (TValueType)Convert.ChangeType(Convert.ToUInt32(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(long))
                return (TValueType)Convert.ChangeType(Convert.ToInt64(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(ulong))
                return (TValueType)Convert.ChangeType(Convert.ToUInt64(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(float))
                return (TValueType)Convert.ChangeType(Convert.ToSingle(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(double))
                return (TValueType)Convert.ChangeType(Convert.ToDouble(value), typeof(TValueType));
            else if (typeof(TValueType) == typeof(decimal))
                return (TValueType)Convert.ChangeType(Convert.ToDecimal(value), typeof(TValueType));

            // Unlisted types such as DateTime or bool go through ChangeType here; a value that is
            // not IConvertible passes only when it already has the target type.
            return (TValueType)Convert.ChangeType(value, typeof(TValueType));
        }
    }
}
