/*
 * Attribute placed at most once on a class or struct, not inherited, that records a UDT type name.
 * The name is checked in the constructor and exposed read-only through UdtTypeName.
 */
using System;

namespace Oracle.ManagedDataAccess.Types
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class OracleCustomTypeMappingAttribute : Attribute
    {
        internal string m_udtTypeName;

        static OracleCustomTypeMappingAttribute()
        {
        }

        public OracleCustomTypeMappingAttribute(string udtTypeName)
        {
            // A null name raises ArgumentNullException and an empty one raises ArgumentException,
            // so a stored name always has at least one character.
            if (udtTypeName == null)
            {
                throw new ArgumentNullException("udtTypeName");
            }

            if (udtTypeName == "")
            {
                throw new ArgumentException();
            }

            m_udtTypeName = udtTypeName;
        }

        public string UdtTypeName
        {
            get
            {
                return m_udtTypeName;
            }
        }
    }
}
