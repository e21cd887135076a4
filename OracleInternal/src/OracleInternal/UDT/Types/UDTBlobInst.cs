/*
 * Wraps a BLOB as a UDT value by passing its LOB locator to the built-in instance base, which
 * stores it as the value's bytes. From raw bytes, a temporary LOB is created on the caller's
 * connection, filled, and kept in m_tempBlob so ReleaseResource can drop its reference. From an
 * existing OracleBlob, only its locator is borrowed, after the connection is checked and any
 * pending temporary-LOB creation is finished.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.ServiceObjects;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
    internal class UDTBlobInst : UDTCustomBuiltInInst, IUDTCustomInst
    {
        internal OracleBlobImpl m_tempBlob;
        
        internal static OracleBlobImpl CreateTempBlob(OracleConnection conn, byte[] bytes)
        {
            OracleBlobImpl blobTemp = new OracleBlobImpl(conn.m_oracleConnectionImpl, null, false);

            blobTemp.CreateTemporaryLob();

            int len = bytes.Length;
            if (len > 0)
            {
                // LOB offsets start at 1; an empty array leaves the temporary LOB created but
                // empty.
                blobTemp.Write(1, bytes, 0, len, false, null);
            }
            return blobTemp;
        }
        
        internal static UDTBlobInst CreateBlobInst(OracleConnection conn, UDTBlobType udtType, byte[] bytes)
        {
            OracleBlobImpl blobTemp = CreateTempBlob(conn, bytes);
            return new UDTBlobInst(conn, udtType, blobTemp);
        }

        internal static UDTBlobInst CreateBlobInst(OracleConnection conn, UDTBlobType blobTyp, OracleBlob blob)
        {
            if (blob != null)
            {
                // The BLOB must belong to the same underlying connection as conn, or the call
                // fails with InvalidOperationException.
                if ((blob.m_connection.m_oracleConnectionImpl as IOracleConnectionImpl) != conn.m_oracleConnectionImpl)
                {
                    throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_DIFFERENT_CONNECTIONS));
                }

                // A temporary BLOB not yet created on the server is created here, so its locator
                // exists before the constructor reads it.
                if (blob.m_blobImpl.m_isTemporaryLob && !blob.m_blobImpl.m_doneTempLobCreate)
                {
                    blob.CreateTempLob();
                }
            }
            return new UDTBlobInst(conn, blobTyp, blob);
        }

        internal UDTBlobInst(OracleConnection conn, UDTBlobType blobType, OracleBlobImpl tempBlob) : base(blobType, tempBlob.m_lobLocator)
        {
            m_tempBlob = tempBlob;
        }
        
        internal UDTBlobInst(OracleConnection conn, UDTBlobType blobType, OracleBlob blob) : base(blobType, blob.m_blobImpl.m_lobLocator)
        {
        }

        public override void ReleaseResource()
        {
            // Only a LOB created by this class is released. The borrowed-locator constructor
            // leaves m_tempBlob null, and clearing the field makes a repeat call do nothing.
            if ( m_tempBlob != null )
            {
                m_tempBlob.RelRef();
                m_tempBlob = null;
            }
        }
    }
}
