/*
 * Holds the client version and name, and builds performance-counter instance names by appending a
 * bracketed, length-capped pool name and database instance name to the app domain name; such a
 * name can then be split into its cumulative bracketed prefixes.
 */
namespace Oracle.ManagedDataAccess.Client
{
  internal static class ClientVersion
  {
    internal static readonly string VersionString = "23.6.0";
    internal static readonly string Name = "ODPC.NET";
    /// <summary>
    /// Only the part before the first '-' is parsed, so "23.6.0" gives Version 23.6.0.
    /// </summary>
    internal static readonly System.Version ClientVersionInfo = new System.Version(VersionString.Split('-')[0]);
  }

  #region OracleCounterUtility class

  internal static class OracleCounterUtility
  {

    public static string CreateInstanceName(string appDomain, string poolName, string dbInstanceName)
    {
      poolName = ConstructFieldName(poolName, 70);
      dbInstanceName = ConstructFieldName(dbInstanceName, 16);
      return new System.Text.StringBuilder().Append(appDomain).Append(poolName).Append(dbInstanceName).ToString();
    }

    public static string[] CreateInstanceHierarchyNames(string pfcInstanceName)
    {
      string[] instances = new string[3];
      // For "[a][b]x" this yields "[a]", "[a][b]" and "[a][b]x"; a level with no matching ']'
      // stays null.
      int idx = pfcInstanceName.IndexOf(']');
      if (idx != -1)
      {
        instances[0] = pfcInstanceName.Substring(0, idx + 1);
        idx = pfcInstanceName.IndexOf(']', idx + 1);
        if (idx != -1)
        {
          instances[1] = pfcInstanceName.Substring(0, idx + 1);
        }
      }

      instances[2] = pfcInstanceName;

      return instances;
    }

    private static string ConstructFieldName(string fieldName, int lengthLimit)
    {
      if (fieldName != null)
      {
        if (fieldName.Length > lengthLimit)
        {
          // With limit 16, a 20-character name keeps 13 characters plus "...". A null name comes
          // back as null, without brackets.
          fieldName = fieldName.Substring(0, lengthLimit - 3) + "...";
        }
        fieldName = new System.Text.StringBuilder().Append("[").Append(fieldName).Append("]").ToString();
      }
      return fieldName;
    }
  }

  #endregion OracleCounterUtility class
}
