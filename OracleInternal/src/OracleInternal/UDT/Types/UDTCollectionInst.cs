/*
 * Holds the value of a collection UDT as an array of element instances plus its length.
 * SetCollection sorts the input by kind. A value the collection type counts as null marks the
 * instance Null. An object of exactly the registered custom type fills the instance through
 * FromCustomObject. A plain array is turned into element instances by the collection type.
 * Anything else is an ArgumentException. ReleaseResource frees elements only when the type may
 * hold resources.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Common;
using OracleInternal.Common;
using OracleInternal.UDT.Metadata;
using OracleInternal.ConnectionPool;

namespace OracleInternal.UDT.Types
{
    internal class UDTCollectionInst : UDTNamedInst, IUDTCustomNamedInst
    {
        internal long m_len;
        internal IUDTCustomInst[] m_elements;

        internal UDTCollectionInst(UDTCollectionType collType) : base(collType)
        {
        }

        public override void ReleaseResource()
        {
            if (m_udtType.MightHasResource && m_elements != null)
            {
                for (int i = 0; i < m_elements.Length; i++)
                {
                    if (m_elements[i] != null)
                    {
                        m_elements[i].ReleaseResource();
                        m_elements[i] = null;
                    }
                }
                m_elements = null;
            }
            // The length is cleared even when the elements are kept because the type holds no
            // resources.
            m_len = 0;
        }

        internal void SetElements(OracleConnection conn, Array elements, OracleUdtStatus[] elementStatusArray)
        {
            UDTCollectionType collType = (UDTCollectionType)m_udtType;
            m_elements = collType.PopulateElements(conn, elements, elementStatusArray);
            m_len = m_elements.Length;
            // Element state is ORed into the existing flags rather than replacing them.
            SetState(UDTState.Element);
        }

        internal void SetCollection(OracleConnection conn, Object value, Object udtStatusArray)
        {
            UDTCollectionType collType = (UDTCollectionType)m_udtType;
            if (collType.IsNullCustomValue(conn, 0, value, null))
            {
                SetState(UDTState.Null);
            }
            else if (value is IOracleCustomType)
            {
                // The runtime type must equal the registered custom type exactly; a subclass fails
                // this test and gets error 50071.
                if (value.GetType() == collType.GetCustomType(conn))
                {
                    SetState(UDTState.Element);
                    ((IOracleCustomType)value).FromCustomObject(conn, this);
                }
                else
                {
                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(50071, "'" + collType.FullTypeName + "'"));
                }
            }
            else if (value is Array)
            {
                // Arrays go to the collection type, which builds one element instance per entry
                // using the optional per-element status array.
                SetElements(conn, (Array)value, (OracleUdtStatus[])udtStatusArray);
            }
            else
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(50073, "'" + value.GetType().FullName + "'", "'" + collType.FullTypeName + "'"));
            }
        }
    }
}
