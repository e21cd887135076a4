/*
 * Holds a namespace name with a string-to-string key/value map; SetKeyValues installs the caller's
 * dictionary itself, rejecting null, and Clear flags the namespace as cleared and empties that
 * same dictionary.
 */
using System;
using System.Collections.Generic;

namespace OracleInternal.ServiceObjects
{
  class NameSpace
  {
    internal Dictionary<string, string> m_keyValues;
    internal bool m_bClear;
    internal string m_nameSpace;

    internal NameSpace(string nameSpace)
    {
      m_nameSpace = nameSpace;
    }

    internal void Clear()
    {
      m_bClear = true;
      m_keyValues.Clear();
    }

    internal void SetKeyValues(Dictionary<string, string> keyValues)
    {
      if (keyValues == null)
        throw new Exception("keyValues cannot be null");
      m_keyValues = keyValues;
    }
  }
}
