using System;

namespace OracleInternal.Network
{
  /*
   * This class implements the supporting logic for AC connection ID's
   * returned by the database server.
   */
	internal static class OracleConnectionId
	{
		// Maximum length of the unique id value returned by the server
		private const Int32 m_MaxrUniqueIdLenght = 24;
    // Maximum length of the allowed prefix
    private const Int32 m_MaxPrefixLenght = 8;


		/*
      The configuration parameter connectionid_prefix is optional. 
      Its value can only contain 1-8 alphanumeric characters or _ symbols 
      with no spaces and no other symbols allowed. 
    */
		private static Boolean IsPrefixValid(String prefix)
		{
			// END-USER has not supplied any prefix
			if (prefix == null)
			{
				return true;
			}
      // The value supplied by the END-USER is longer than the allowed maximum
			if (prefix.Length > m_MaxPrefixLenght)
			{
				// IsPrefixValid never returns false. An invalid prefix throws, so the caller's
				// "else" branch is never reached for a bad prefix.
				throw new ArgumentException(String.Format("{0} has more than " + m_MaxPrefixLenght + " characters", prefix), "prefix");
			}
      // The value supplied by the END-USER contains invalid character(s).
			for (int i = 0; i < prefix.Length; i++)
			{
				// Only ASCII letters, digits and '_' pass. Spaces, punctuation and non-ASCII
				// letters are all rejected.
				if (((prefix[i] < 'a') || (prefix[i] > 'z')) && ((prefix[i] < 'A') || (prefix[i]
          > 'Z')) && ((prefix[i] < '0') || (prefix[i] > '9')) && (prefix[i] !=
          '_'))
        {
          throw new ArgumentException(String.Format("{0} contains invalid character",prefix), "prefix");
        }
			}

			return true;
		}

    internal static string GetUniqueConnectionId()
    {
			// generate a unique Globally Unique Identifier
      Guid guid = Guid.NewGuid();
      // convert Guid to bytes and then get encoded string
      string connectionId = Convert.ToBase64String(guid.ToByteArray());
      // A 16-byte Guid always encodes to 24 Base64 characters, including two '=' padding
      // characters.
      return connectionId;
    }

		/// <summary>
		/// If replace is false and the server already sent its own prefix, conId is returned
		/// unchanged even though a user prefix was supplied.
		/// </summary>
		internal static string CreateConnectionId(string prefix, string conId, bool replace)
		{
			// Nothing to be done is prefix is invalid.
			if (IsPrefixValid(prefix))
			{
        // No prefix supplied, connection ID is kept as received
        if (prefix == null)
        {
          return conId;
        }

        // Break received connection ID into Unique Prefix & Unique ID sections 
        string uniquePrefix = null;
        string uniqueId = conId;
        if (conId.Length > m_MaxrUniqueIdLenght)
        {
          // Anything before the last 24 characters is the server's own prefix. For example, a
          // 30-character ID splits into a 6-character prefix and a 24-character unique ID.
          uniquePrefix = conId.Substring(0, conId.Length - m_MaxrUniqueIdLenght);
          uniqueId = conId.Substring(uniquePrefix.Length, m_MaxrUniqueIdLenght);
        }

				// replace is true or uniquePrefix is null (unique prefix does not exist), then prefix+uniqueId is the connId
				if (replace || uniquePrefix == null)
				{
					// A user prefix of up to 8 characters plus a 24-character unique ID gives at
					// most 32 characters.
					return prefix + uniqueId;         
				}
			}
			// connection ID is not changed
			return conId;
		}
  }
}
