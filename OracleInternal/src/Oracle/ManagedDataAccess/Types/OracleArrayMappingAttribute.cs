/*
 * Marker attribute that carries no data; it can be placed once on a field or property and is
 * inherited by derived types.
 */
using System;

namespace Oracle.ManagedDataAccess.Types
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    internal sealed class OracleArrayMappingAttribute : Attribute
    {
        static OracleArrayMappingAttribute()
        {
        }

        public OracleArrayMappingAttribute()
        {
        }
    }
}
