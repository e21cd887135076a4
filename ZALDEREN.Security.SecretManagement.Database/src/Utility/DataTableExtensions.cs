/*
 * Turns each DataTable row into a new T by setting the public instance properties whose names
 * match column names.
 */
using System.Data;
using System.Reflection;

namespace ZALDEREN.Security.SecretManagement.Database.Utility;

internal static class DataTableExtensions
{
    public static List<T> ToList<T>(this DataTable table) where T : new()
    {
        // Matching is done once per table, not per row. Properties without a column keep their
        // defaults, and extra columns are ignored.
        PropertyInfo[] propertyInfos = typeof(T)
                                      .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                      .Where(p => table.Columns.Contains(p.Name))
                                      .ToArray();

        var result = new List<T>(table.Rows.Count);

        foreach (DataRow row in table.Rows)
        {
            var item = new T();

            foreach (PropertyInfo prop in propertyInfos)
            {
                var value = row[prop.Name];
                // A DBNull leaves the property at its default. Other values go through
                // Convert.ChangeType, so a numeric column read as decimal 3 becomes int 3 for
                // Version.
                if (value == DBNull.Value)
                {
                    continue;
                }

                prop.SetValue(item, Convert.ChangeType(value, prop.PropertyType));
            }

            result.Add(item);
        }

        return result;
    }
}
