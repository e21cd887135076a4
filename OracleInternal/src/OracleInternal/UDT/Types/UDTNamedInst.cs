/*
 * Tracks a named UDT instance's state as flags. Setting Null replaces every flag, any other state
 * is ORed in, and Reset returns the instance to Null.
 */
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Common;
using OracleInternal.Common;

namespace OracleInternal.UDT.Types
{
    internal abstract class UDTNamedInst : UDTInst
    {
        protected UDTState m_state;

        protected UDTNamedInst(UDTNamedType udtType) : base(udtType)
        {
        }

        public override bool IsNull
        {
            get
            {
                // Compares the whole flag set with Null rather than testing a single bit.
                return m_state == UDTState.Null;
            }
        }

        internal void SetState(UDTState state)
        {
            if (state == UDTState.Null)
            {
                m_state = UDTState.Null;
            }
            else
            {
                m_state |= state;
            }
        }

        public virtual void Reset()
        {
            m_state = UDTState.Null;
        }
    }
}
