/*
 * Holds an object UDT's attribute values as one instance per attribute slot, built one at a time
 * by SetAttributeValue. Each value is checked against its attribute's type. A null-looking value
 * gets that type's null instance, and anything else is converted by the type. The slot array is
 * allocated on the first call. ReleaseResource frees the attributes only when the type may hold
 * resources.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Metadata;
using OracleInternal.UDT.Common;
using OracleInternal.Common;

namespace OracleInternal.UDT.Types
{
    internal class UDTObjectInst : UDTNamedInst, IUDTCustomNamedInst
    {
        internal IUDTCustomInst[] m_attributes;

        internal UDTObjectInst(UDTObjectType objType) : base(objType)
        {
        }

        public override void ReleaseResource()
        {
            if (m_udtType.MightHasResource && m_attributes != null)
            {
                for (int i = 0; i < m_attributes.Length; i++)
                {
                    if (m_attributes[i] != null)
                    {
                        m_attributes[i].ReleaseResource();
                        m_attributes[i] = null;
                    }
                }
                m_attributes = null;
            }
        }

        internal void SetAttributeValue(OracleConnection conn, int attrIndex, Object attrValue, Object udtStatusArray)
        {
            UDTObjectType objectType = (UDTObjectType)m_udtType;
            // An index outside the attribute type list raises ArgumentOutOfRangeException naming
            // attrIndex.
            if (attrIndex >= 0 && attrIndex < objectType.m_attributeTypes.Length)
            {
                UDTBasedType attrType = objectType.GetAttributeType(conn, attrIndex);

                if (m_attributes == null)
                {
                    // The array is allocated once, so attributes set in any order keep the earlier
                    // slots, and slots never set stay null.
                    m_attributes = new IUDTCustomInst[objectType.NumberOfAttributes];
                }

                if (attrType.IsNullCustomValue(conn, attrIndex, attrValue, udtStatusArray))
                {
                    // The null check can consult udtStatusArray, so a status marked Null yields a
                    // null instance whatever attrValue holds.
                    m_attributes[attrIndex] = attrType.CreateNullCustomInstance();
                }
                else
                {
                    m_attributes[attrIndex] = attrType.CreateAttrInstance(conn, attrIndex, attrValue, udtStatusArray);
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("attrIndex");
            }
        }
    }
}
