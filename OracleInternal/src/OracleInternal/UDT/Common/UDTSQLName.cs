using System;
using System.Text.RegularExpressions;
namespace OracleInternal.UDT.Common
{
  /// <summary>
  /// Splits a possibly quoted "schema.type" name into its parts and builds quoted forms for SQL
  /// text; the schema part doubles as the owner when compared with the connected user or PUBLIC.
  /// </summary>
  internal class UDTSQLName
  {
    internal const string PublicRole = "PUBLIC";

    string m_fullTypeName; // owner.typeName  -> owner must be a user name

    string m_schemaName;
    string m_typeName;

    /// <summary>
    /// Drops every double quote and keeps all other characters in order, so "A"."B" becomes A.B;
    /// null, empty or quote-free input comes back as the same instance.
    /// </summary>
    static string ReplaceQuotes(string str)
    {
      if ((String.IsNullOrEmpty(str)) || (str.IndexOf('"') == -1))
        return str;

      char[] charArr = str.ToCharArray();
      char[] charArr1 = new char[charArr.Length];
      int k = 0;

      for (int i = 0; i < charArr.Length; i++)
      {
        if (charArr[i] != '"')
        {
          charArr1[k] = charArr[i];
          k++;
        }
      }
      return new string(charArr1, 0, k);
    }

    // Since UDT type name from pickle info in TDS needed parsing too, the parameter l_parseAllFormat was added.
    internal static bool Parse(string sql_name, ref string schemaName,
      ref string typeName, bool l_parseAllFormat = false)
    {
      if (sql_name == null)
        return false;

      int index;
      // Default mode splits at the first dot with no case folding and no quote handling, so
      // "a"."b" yields schema "a" and type "b" with the quotes kept.
      if (l_parseAllFormat == false)
      {
        index = sql_name.IndexOf(".");
        if (index < 0)
        {
          typeName = sql_name;
          // No dot leaves schemaName as the caller passed it; callers fill it in from the
          // connection or a provided schema.
          return false;
        }
        schemaName = sql_name.Substring(0, index);
        typeName = sql_name.Substring(index + 1);
        return true;
      }
      else
      {
        int length = sql_name.Length;
        // quotesecond is looked up even when there is no quote: IndexOf from 0 then still returns
        // -1, and this branch does not use it.
        int quotefisrt = sql_name.IndexOf("\"");
        int quotesecond = sql_name.IndexOf("\"", quotefisrt + 1);
        index = -1;
        if (quotefisrt < 0) // no quote within the typename
        {
          index = sql_name.IndexOf(".");
          if (index < 0) // no dot
          {
            // Unquoted names are upper-cased, so scott.emp_t resolves to SCOTT.EMP_T.
            typeName = sql_name.ToUpperInvariant();
            return false;
          }
          // "A."B -> "A" is not allowed. Has to be A.B  Not sure if we need to check here for this
          schemaName = sql_name.Substring(0, index).ToUpperInvariant();
          typeName = sql_name.Substring(index + 1).ToUpperInvariant();
          return true;
        } // if (quotefisrt < 0)

        // quote is in the front
        if (quotefisrt == 0)
        {
          // This is an error case (will fail on server) truncate to "abc""def
          if (quotesecond == length - 1)
          {
            // A name that is one quoted span, such as "abc", returns abc with case kept and no
            // schema.
            typeName = sql_name.Substring(quotefisrt + 1, length - 2);
            return false;
          }

          // The search starts at the closing quote of the schema, so dots inside the quoted schema
          // are not taken as the separator.
          index = sql_name.IndexOf(".", quotesecond);
          schemaName = sql_name.Substring(quotefisrt + 1, quotesecond - (quotefisrt + 1));
          // Finds the first quote after the separator; -1 means the type part is unquoted and is
          // upper-cased, as in "Sc".emp -> Sc, EMP.
          quotefisrt = sql_name.IndexOf("\"", index);
          quotesecond = sql_name.IndexOf("\"", quotefisrt + 1);
          if (quotefisrt < 0) // no quote within the typename
          {
            typeName = sql_name.Substring(index + 1).ToUpperInvariant();
            return true;
          }

          if (sql_name.IndexOf(".", index + 1) == -1) // Only one dot in the string
          {
            typeName = sql_name.Substring(quotefisrt + 1, quotesecond - (quotefisrt + 1));
          }
          else // more than one dots with quote - Will fail while sending the data to server
          {
            typeName = ReplaceQuotes(sql_name.Substring(index + 1));
          }
          return true;
        } // if (quotefisrt == 0)

        // quote is not in the front -> schemaName is ok and typename might be ok if quotesecond == length - 1
        index = sql_name.IndexOf(".");
        // The schema is the unquoted text before the first dot, upper-cased; the type keeps the
        // case found between its quotes.
        schemaName = sql_name.Substring(0, index).ToUpperInvariant();
        if (sql_name.IndexOf(".", index + 1) == -1) // Only one dot in the string
        {
          typeName = sql_name.Substring(quotefisrt + 1, quotesecond - (quotefisrt + 1));
        }
        else // more than one dots with quote - Will fail while sending the data to server
        {
          typeName = ReplaceQuotes(sql_name.Substring(index + 1));
        }
        return true;
      } // else
    }

    /// <summary>
    /// Returns true only when the name held a schema; otherwise the connected user becomes the
    /// schema and false is still returned.
    /// </summary>
    internal static bool GetSQLName(Oracle.ManagedDataAccess.Client.OracleConnection conn,
      string providedTypeName, out string schemaName, out string typeName, bool isUserProvidedTypeName = false)
    {
      schemaName = null;
      typeName = null;

      bool parsed = Parse(providedTypeName, ref schemaName, ref typeName, isUserProvidedTypeName);

      if (parsed == false)
        schemaName = conn.m_oracleConnectionImpl.ConnectedUserName;

      return parsed;
    }

    /// <summary>
    /// A schema inside providedTypeName wins over providedSchemaName; with neither, the result
    /// starts with "." because string.Format prints null as empty.
    /// </summary>
    internal static string GetFullTypeName(string providedSchemaName, string providedTypeName)
    {
      string schemaName = null, typeName = null;

      if (Parse(providedTypeName, ref schemaName, ref typeName) == false)
        schemaName = providedSchemaName;

      string fullTypeName = String.Format("{0}.{1}", schemaName, typeName);

      return fullTypeName;
    }

    /// <summary>
    /// True when the identifier holds any non-word character, so MY_TYPE is left as it is and
    /// MY-TYPE or "MY TYPE" needs quotes.
    /// </summary>
    internal static bool NeedToQuoteIdentifier(string identifier)
    {
      return NonWordIdentifierPattern.IsMatch(identifier);
    }

    static Regex NonWordIdentifierPattern = new Regex(@"[\W]");

    /// <summary>
    /// An empty providedSchemaName does not replace schemaName; without a schema the full name is
    /// just the type name, with no leading dot.
    /// </summary>
    internal UDTSQLName(string providedSchemaName, string providedTypeName)
    {
      string schemaName = null, typeName = null;
      if (Parse(providedTypeName, ref schemaName, ref typeName) == false
        && !string.IsNullOrEmpty(providedSchemaName))
        schemaName = providedSchemaName;

      m_schemaName = schemaName;
      m_typeName = typeName;

      if (string.IsNullOrEmpty(m_schemaName))
      {
        m_fullTypeName = m_typeName;
        return;
      }

      m_fullTypeName = m_schemaName + "." + m_typeName;
    }

    internal string FullTypeName
    {
      get { return m_fullTypeName; }
    }

    internal string SchemaName
    {
      get { return m_schemaName; }
    }

    internal string TypeName
    {
      get { return m_typeName; }
    }

    /// <summary>
    /// Quotes are added only for non-word characters, never for case, so a mixed-case name such as
    /// MyType goes out unquoted.
    /// </summary>
    internal string QualifiedTypeName
    {
      get 
      {
        if (NeedToQuoteIdentifier(m_typeName))
          return string.Format("\"{0}\"", m_typeName);

        return m_typeName;
      }
    }

    internal string QualifiedSchemaName
    {
      get 
      {
        if (NeedToQuoteIdentifier(m_schemaName))
          return string.Format("\"{0}\"", m_schemaName);

        return m_schemaName;
      }
    }

    internal string QualifiedFullTypeName
    {
      get
      {
        if (string.IsNullOrEmpty(m_schemaName))
          return QualifiedTypeName;

        return QualifiedSchemaName + "." + QualifiedTypeName;
      }
    }

    /// <summary>
    /// Compares ordinally and case-sensitively, so the stored schema must already match the
    /// connected user's case.
    /// </summary>
    internal bool IsSameOwner(Oracle.ManagedDataAccess.Client.OracleConnection conn)
    {
      string ownerUpper = m_schemaName;
      if (string.IsNullOrEmpty(m_schemaName))
        return false; // always returns false as you don't know the schema

      string clientUserNameUpper = conn.m_oracleConnectionImpl.ConnectedUserName;

      return String.Compare(ownerUpper, clientUserNameUpper) == 0;
    }

    internal bool IsPublicRole()
    {
      string ownerUpper = m_schemaName;
      if (string.IsNullOrEmpty(m_schemaName))
        return false;

      return String.Compare(ownerUpper, PublicRole) == 0;
    }

  } // UDTSQLname
}
