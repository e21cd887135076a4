/*
 * Attribute placed at most once on a field or property to map it to an object attribute, either by
 * index or by name. Each constructor sets one of the two and leaves the other at its default, -1
 * or empty.
 */
using System;

namespace Oracle.ManagedDataAccess.Types
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    internal sealed class OracleObjectMappingAttribute : Attribute
	{
		static OracleObjectMappingAttribute()
		{
		}

		/// <summary>
		/// Stays -1 when the name constructor is used, so -1 means the mapping was made by name.
		/// </summary>
		internal int m_attrIndex = -1;
		/// <summary>
		/// Stays empty when the index constructor is used.
		/// </summary>
		internal string m_attrName = "";
	
		public OracleObjectMappingAttribute(int attrIndex)
		{
			m_attrIndex = attrIndex;
		}
		
		public OracleObjectMappingAttribute(string attrName)
		{
			m_attrName = attrName;
		}
		
		public int AttributeIndex
		{
			get
			{
				return m_attrIndex;
			}
		}
		
		public string AttributeName
		{
			get
			{
				return m_attrName;
			}
		}
	}
}
