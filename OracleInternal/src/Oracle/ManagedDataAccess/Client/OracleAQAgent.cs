/*
 * Stores an agent's name and an optional address, both exposed read-only. The one-argument
 * constructor rejects a null name with ArgumentNullException and an empty name with
 * ArgumentException. The two-argument constructor applies the same checks to the address only.
 */
#nullable disable
using System;

namespace Oracle.ManagedDataAccess.Client
{   
  /// <summary>
  /// Summary description for OracleAQAgent.
  /// </summary>
  internal sealed class OracleAQAgent
  {
    internal string m_name;
    internal string m_address;

    public string Name {get {return m_name;}}
    public string Address{get{return m_address;}}

    static OracleAQAgent()
    {
    }

    public OracleAQAgent(string name)
    {
      if (name == null)
        throw new ArgumentNullException("name");
      if (name.Length == 0)
        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE,"name"));
      m_name    = name;
    }

    /// <summary>
    /// Sets both fields, so Address is non-null only for agents built here.
    /// </summary>
    public OracleAQAgent(string name, string address)
    {
      if (address == null)
        throw new ArgumentNullException("address");
      if (address.Length == 0)
        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE,"address"));
      m_name    = name;
      m_address = address;
    }
  }
}
