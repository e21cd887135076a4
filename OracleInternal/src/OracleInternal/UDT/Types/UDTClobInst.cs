/*
 * Wraps a CLOB or NCLOB as a UDT value by passing its LOB locator to the built-in instance base.
 * From a char array, a temporary LOB is created on the caller's connection, with the character
 * form taken from the UDT type's IsNChar. It is filled and held in m_tempClob until
 * ReleaseResource drops its reference. From an existing OracleClob, only its locator is borrowed,
 * once the connection matches and any pending temporary-LOB creation is done.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.ServiceObjects;
using OracleInternal.UDT.Common;


namespace OracleInternal.UDT.Types
{
    internal class UDTClobInst : UDTCustomBuiltInInst, IUDTCustomInst
    {
        internal OracleClobImpl m_tempClob;

        internal static OracleClobImpl CreateTempClob(OracleConnection conn, bool bIsNChar, char[] chars)
        {
            OracleClobImpl oClob = new OracleClobImpl(conn.m_oracleConnectionImpl, null, bIsNChar, false);

            oClob.CreateTemporaryLob();

            int len = chars.Length;
            if (len > 0)
            {
                // The write starts at offset 1 and uses the same NCHAR flag the LOB was created
                // with; an empty array skips the write.
                oClob.Write(1, bIsNChar, chars, 0, len, false, null);
            }
            return oClob;
        }

        internal static UDTClobInst CreateClobInst(OracleConnection conn, UDTClobType udtType, char[] chars)
        {
            OracleClobImpl oClob =  CreateTempClob(conn, udtType.IsNChar(), chars);
            return new UDTClobInst(conn, udtType, oClob);
        }

        internal static UDTClobInst CreateClobInst(OracleConnection conn, UDTClobType udtType, OracleClob clob)
        {
            if (clob != null)
            {
                // A CLOB from a different underlying connection is rejected with
                // InvalidOperationException.
                if ((clob.m_connection.m_oracleConnectionImpl as OracleConnectionImpl) != conn.m_oracleConnectionImpl)
                {
                    throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_DIFFERENT_CONNECTIONS));
                }

                // Finishes a temporary CLOB's pending server-side creation, so the locator is
                // ready for the constructor.
                if (clob.m_clobImpl.m_isTemporaryLob && !clob.m_clobImpl.m_doneTempLobCreate)
                {
                    clob.CreateTempLob();
                }
            }

            return new UDTClobInst(conn, udtType, clob);
        }

        // The constructor for an instance container with the value set by the user.
        internal UDTClobInst(OracleConnection conn, UDTClobType clobType, OracleClobImpl tempClob) : base(clobType, tempClob.m_lobLocator)
        {
            // Kept only so that ReleaseResource can drop the reference on the temporary LOB this
            // instance created.
            m_tempClob = tempClob;
        }

        // The constructor for an instance container with the value set by the user.
        internal UDTClobInst(OracleConnection conn, UDTClobType clobType, OracleClob clob) : base(clobType, clob == null ? null : clob.m_clobImpl.m_lobLocator)
        {
        }

        public override void ReleaseResource()
        {
            // A null clob given to the borrowing constructor yields a null locator and therefore a
            // null value. That path never sets m_tempClob, so nothing is released.
            if (m_tempClob != null)
            {
                m_tempClob.RelRef();
                m_tempClob = null;
            }
        }
    }
}
