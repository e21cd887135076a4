/*
 * Wraps a REF locator byte array together with the connection and UDT type name it belongs to, and
 * treats a null or empty locator as a null REF. Reading, updating and deleting the referenced
 * object each build a short-lived command on the stored connection, bind this object positionally
 * as a Ref parameter, run it, and dispose it. Non-null instances register with the connection's
 * implementation and deregister when closed. Close and Dispose call each other under a shared
 * lock, and their flags keep the pair from recursing, so either one may be called first.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using System;
using System.Data;
using System.Text;

namespace Oracle.ManagedDataAccess.Types
{
	internal sealed class OracleRef : MarshalByRefObject, IDisposable, ICloneable, INullable
	{
        /// <summary>
        /// Server procedure names, run through GetCmd as stored-procedure commands with this object
        /// bound positionally as the REF argument.
        /// </summary>
        const string SQL_GetUDTFromRef = "SYS.UTL_REF.SELECT_OBJECT";

        const string SQL_UpdateUDTFromRef = "SYS.UTL_REF.UPDATE_OBJECT";

        const string SQL_DeleteRef = "SYS.UTL_REF.DELETE_OBJECT";

        const string SQL_LockRef = "SYS.UTL_REF.LOCK";

        /// <summary>
        /// True only while a non-empty locator is held. When it is false, Value, Delete,
        /// GetCustomObject, GetString and Update throw OracleNullValueException.
        /// </summary>
        internal bool m_bNotNull;

        internal bool m_bDisposed;

        /// <summary>
        /// Once set, every member except IsNull and Dispose throws InvalidOperationException.
        /// </summary>
        internal bool m_bClosed;

        internal byte[] m_refLocator;

        /// <summary>
        /// Lazily filled cache for Value; SetRefLocator and Close reset it.
        /// </summary>
        internal string m_refHexString;

        internal OracleConnection m_conn;

        internal OracleCommand m_cmd;

        internal string m_typeName;

        /// <summary>
        /// Runs Dispose(false), which still closes and deregisters a non-null instance. The catch
        /// reports any exception through HandleError and does not rethrow it.
        /// </summary>
        ~OracleRef()
		{
			if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.dtor, m_conn?.TraceObj);

			try
			{
				Dispose(false);
			}
			catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.dtor, m_conn?.TraceObj, e);
			}
			finally
			{
				if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.dtor, m_conn?.TraceObj);
			}
		}

		/// <summary>
		/// Guards the double-checked m_bClosed and m_bDisposed transitions in Close and
		/// Dispose(bool). Monitor locks are reentrant, so Close can call Dispose while holding it
		/// on the same thread.
		/// </summary>
		internal object m_lock = new object();


		/// <summary>
		/// This ctor is used to create NULL ref only
		/// </summary>
		OracleRef()
		{
			m_bNotNull = false;
		}
	
		/// <summary>
		/// Only a non-empty locator makes the instance non-null and registers it. A non-empty
		/// locator therefore requires conn to be non-null, because m_conn is dereferenced before
		/// the null-conditional.
		/// </summary>
		internal OracleRef(OracleConnection conn, string typeName, byte[] refLocator)
		{
			m_conn = conn;

            m_typeName = typeName;

			m_refLocator = refLocator;

			if ((m_refLocator != null) && (m_refLocator.Length > 0))
			{
				m_bNotNull = true;

				m_conn.m_oracleConnectionImpl?.RegisterForConnectionClose(this);
			} 
			else
			{
				m_bNotNull = false;
			}
		}
		
		public OracleConnection Connection
		{
			get
			{
				if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				}

				// A null REF reports no connection even if one was passed to the constructor.
				if (!m_bNotNull)
				{
					return null;
				}

				return m_conn;
			}
		}
		
		public bool IsNull
		{
			get
			{
				return !m_bNotNull;
			}
		}
		
		public string Value
		{
			get
			{

                if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				}

				if (!m_bNotNull)
				{
					throw new OracleNullValueException();
				}

                // The hex form is computed once and cached. For example, the locator {0x0A, 0xFF}
                // yields "0AFF".
                if (string.IsNullOrEmpty(m_refHexString))
				{
					if (m_refLocator == null)
					{
						throw new OracleNullValueException();
					}

					m_refHexString = ConvertBytesToHexString(m_refLocator);
				}

				return m_refHexString;
			}
		}
	
		public bool IsEqual(OracleRef obj)
		{
            if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.IsEqual, m_conn?.TraceObj);

			try
			{ 
                if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				}

				if (obj == null)
					throw new ArgumentNullException("obj");

				// Two null REFs are equal, and one null with one non-null REF is unequal.
				if (!m_bNotNull || obj.IsNull)
				{
					if (!m_bNotNull && obj.IsNull)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					// Only locator bytes are compared; the type name and connection play no part.
					return ByteArrayCompare(m_refLocator, obj.m_refLocator);
				}
			}
            catch (Exception e)
            {
                OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.IsEqual, m_conn?.TraceObj, e);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPublic)
                    Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.IsEqual, m_conn?.TraceObj);
            }
		}
	
		public object Clone()
		{
            if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.Clone, m_conn?.TraceObj);

			try
			{
				if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				}

				// The clone receives the same locator array reference, not a copy, and registers
				// with the connection on its own.
				return new OracleRef(m_conn, m_typeName, m_refLocator);
			} catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.Clone, m_conn?.TraceObj, e);
				throw;
			} finally
			{
				if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.Clone, m_conn?.TraceObj);
			}
		}
	
		public void Delete()
		{
			OracleCommand cmd = null;
			try
			{
				if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				} 
				if (!m_bNotNull)
				{
					throw new OracleNullValueException();
				}
				
				cmd = GetCmd(SQL_DeleteRef);
				// Positional binding maps the single parameter to the procedure's first argument
				// regardless of the "REF" name.
				cmd.BindByName = false;
				OracleParameter param = new OracleParameter("REF", OracleDbType.Ref, this, ParameterDirection.Input);
				param.UdtTypeName = m_typeName;
                cmd.Parameters.Add(param);
				cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.Delete, m_conn?.TraceObj, e);
				throw;
			}
			finally
			{
				if (cmd != null)
				{
					cmd.Parameters.Clear();
					cmd.Dispose();
				}
                if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.Delete, m_conn?.TraceObj);
            }
		}
	
		public void Dispose()
		{
            if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.Dispose, m_conn?.TraceObj);

			try
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			} catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.Dispose, m_conn?.TraceObj, e);
			} finally
			{
				if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.Dispose, m_conn?.TraceObj);
			}
		}
	
		public object GetCustomObject()
		{
            if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.GetCustomObject, m_conn?.TraceObj);

			OracleCommand cmd = null;
			OracleDataReader reader = null;
			try
			{
				if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				} 
				if (!m_bNotNull)
				{
					throw new OracleNullValueException();
				}

				// Dereferences on the server. If no row comes back, the method returns null.
				cmd = new OracleCommand("select deref(:1) from dual", m_conn);
				cmd.BindByName = false;
				OracleParameter param = new OracleParameter("REF", OracleDbType.Ref, this, ParameterDirection.Input);
				param.UdtTypeName = m_typeName;
				cmd.Parameters.Add(param);
				reader = cmd.ExecuteReader();
				object value = null;
				if (reader.Read())
				{
					value = reader.GetCustomObject(0);
				}
				return value;
			}
			catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.GetCustomObject, m_conn?.TraceObj, e);
				throw;
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
					reader.Dispose();
				}
				if (cmd != null)
				{
					cmd.Parameters.Clear();
					cmd.Dispose();
				}
                if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.GetCustomObject, m_conn?.TraceObj);
            }
		}

		public string GetString()
		{
            if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.GetString, m_conn?.TraceObj);

			OracleCommand cmd = null;
			OracleDataReader reader = null;
			try
			{
				if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				} 
				if (!m_bNotNull)
				{
					throw new OracleNullValueException();
				}

				cmd = new OracleCommand("select deref(:1) from dual", m_conn);
				cmd.BindByName = false;
				OracleParameter param = new OracleParameter("REF", OracleDbType.Ref, this, ParameterDirection.Input);
				param.UdtTypeName = m_typeName;
				cmd.Parameters.Add(param);
				reader = cmd.ExecuteReader();
				string strValue = null;
				if (reader.Read())
				{
					// A database NULL in the dereferenced column returns null rather than throwing
					// from GetString.
					if (reader.IsDBNull(0))
					{
						return null;
					}
					else
					{
						strValue = reader.GetString(0);
					}
				}
				return strValue;
			}
			catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.GetString, m_conn?.TraceObj, e);
				throw;
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
					reader.Dispose();
				}
				if (cmd != null)
				{
					cmd.Parameters.Clear();
					cmd.Dispose();
				}
                if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.GetString, m_conn?.TraceObj);
            }
        }

		public void Update(object customObj)
		{
			if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.Update, m_conn?.TraceObj);

			OracleCommand cmd = null;
			try
			{
				if (m_bClosed)
				{
					throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.OBJECT_CLOSED));
				} 
				if (!m_bNotNull)
				{
					throw new OracleNullValueException();
				}
				
				cmd = GetCmd(SQL_UpdateUDTFromRef);
				cmd.BindByName = false;

				// Binding is positional, so REF must be added before OBJECT to match the
				// procedure's argument order.
				OracleParameter param = new OracleParameter("REF", OracleDbType.Ref, this, ParameterDirection.Input);
				param.UdtTypeName = m_typeName;
                cmd.Parameters.Add(param);
                // Both parameters use m_typeName, so customObj must map to the same UDT the REF
                // points to.
                param = new OracleParameter("OBJECT", OracleDbType.Object, customObj, ParameterDirection.Input);
				param.UdtTypeName = m_typeName;
                cmd.Parameters.Add(param);

				cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				OracleException.HandleError(OracleTraceLevel.Public, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.Update, m_conn?.TraceObj, e);
				throw;
			}
			finally
			{
                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }

                if (ProviderConfig.m_bTraceLevelPublic)
					Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.Update, m_conn?.TraceObj);
            }
		}
	
		/// <summary>
		/// Shared null instance built by the private constructor. It never registers and is never
		/// closed, because Close returns early for null REFs.
		/// </summary>
		public static readonly OracleRef Null = new OracleRef();
	
		internal static string ConvertBytesToHexString(byte[] refBytes)
		{
            // BitConverter produces "0A-FF", and removing the dashes gives uppercase "0AFF".
            return BitConverter.ToString(refBytes).Replace("-", "");
		}
		
		/// <summary>
		/// Maps one hex digit of either case to 0–15, for example 'c' to 12; any other character
		/// throws InvalidOperationException.
		/// </summary>
		internal static int GetHexByte(char c)
		{
			if (c >= '0' && c <= '9')
				return (c - '0');

			if (c >= 'A' && c <= 'F')
				return (c - 'A' + 10);

			if (c >= 'a' && c <= 'f')
				return (c - 'a' + 10);

			throw new InvalidOperationException();
		}
		
		internal static byte[] ConvertHexStrToBytes(string hex)
		{
			// Each pair of characters becomes one byte, high nibble first. An odd trailing
			// character is dropped by the integer division, so "0AF" yields {0x0A}, and an empty
			// string yields an empty array.
			byte[] refBytes = new byte[hex.Length/2];
			char c;
			for (int i = 0; i < hex.Length/2; i++)
			{
				c = hex[i*2];
				refBytes[i] = (byte)(GetHexByte(c) << 4);
				c = hex[(i*2)+1];
				// The high nibble is at most 0xF0 and the low at most 0x0F, so the sum stays
				// within a byte.
				refBytes[i] += (byte)(GetHexByte(c));
			}
			return refBytes;
		}
	
		/// <summary>
		/// Arrays of different lengths are unequal at once; otherwise the first mismatching byte
		/// decides.
		/// </summary>
		static bool ByteArrayCompare(byte[] a1, byte[] a2)
		{
			if (a1.Length != a2.Length)
			{
				return false;
			}

			for (int i=0; i < a1.Length; i++)
			{
				if (a1[i] != a2[i])
				{
					return false;
				}
			}

			return true;
		}
	
		internal OracleCommand GetCmd(string cmdText)
		{
			OracleCommand cmd = new OracleCommand(cmdText, m_conn);
			// StoredProcedure makes cmdText a procedure name rather than a SQL statement.
			cmd.CommandType = CommandType.StoredProcedure;
			return cmd;
		}

		/// <summary>
		/// Clears the cached hex string in both branches. A null or empty locator makes the REF
		/// null and drops and deregisters the connection. A non-empty one only stores the bytes and
		/// neither re-registers nor restores a connection.
		/// </summary>
		internal void SetRefLocator(byte[] refLocator)
		{
			m_refHexString = null;
			if (refLocator == null || refLocator.Length == 0)
			{
				if (m_conn != null)
				{
					m_conn.m_oracleConnectionImpl?.DeregisterForConnectionClose(this);
					m_conn = null;
				}
					
				m_refLocator = null;
				m_bNotNull = false;
			} else
			{
				m_refLocator = refLocator;
				m_bNotNull = true;
			}
		}
		
		/// <summary>
		/// When this runs first on a non-null REF, it marks the instance disposed and then calls
		/// Close. Close then sees m_bDisposed set and does not call Dispose back.
		/// </summary>
		internal void Dispose(bool disposing)
		{
			if (ProviderConfig.m_bTraceLevelPrivate)
				Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.Dispose, m_conn?.TraceObj);

			if (!m_bDisposed)
			{
				lock (m_lock)
				{
					if (!m_bDisposed)
					{
						try
						{
							// A null REF returns here without being marked disposed; the finally
							// block still suppresses finalization.
							if (!m_bNotNull)
							{
								return;
							}
							m_bDisposed = true;
							if (!m_bClosed)
							{
								Close();
							}
							// A false value, from the finalizer, skips disposing m_cmd and
							// clearing m_conn, though Close has already cleared m_conn for a
							// non-null REF.
							if (disposing)
							{
								if (m_cmd != null)
								{
                                    m_cmd?.Dispose();
									m_cmd = null;
								}
							
								m_conn = null;
							}
						}
						catch (Exception e)
						{
							OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.OracleRef, OracleTraceFuncName.Dispose, m_conn?.TraceObj, e);
							throw;
						}
						finally
						{
							GC.SuppressFinalize(this);
							if (ProviderConfig.m_bTraceLevelPrivate)
								Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.Dispose, m_conn?.TraceObj);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// For a non-null REF, drops the locator, type name and cached hex string, marks the
		/// instance closed, deregisters it from the connection and then disposes it.
		/// </summary>
		internal void Close()
		{
            if (ProviderConfig.m_bTraceLevelPublic)
				Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Entry, OracleTraceClassName.OracleRef, OracleTraceFuncName.Close, m_conn?.TraceObj);

			// Null REFs are never marked closed, so their members still act on null state rather
			// than throwing InvalidOperationException.
			if (!m_bNotNull)
			{
				return;
			}

			if (!m_bClosed)
			{
				lock (m_lock)
				{
					if (!m_bClosed)
					{

						try
						{
							m_refHexString = null;
							m_typeName = null;
							m_refLocator = null;
						}
						finally
						{
							// Kept in finally so the closed flag, deregistration and disposal
							// happen even if clearing the fields fails.
							m_bClosed = true;
							if (m_conn != null)
							{
								{
									m_conn.m_oracleConnectionImpl?.DeregisterForConnectionClose(this);
									m_conn = null;
								}
							}
							// When Close comes first, this Dispose re-enters m_lock on the same
							// thread. It marks the instance disposed and skips Close because
							// m_bClosed is already set.
							if (!m_bDisposed)
							{
								Dispose();
							}
                            if (ProviderConfig.m_bTraceLevelPublic)
								Trace.Write(OracleTraceLevel.Public, OracleTraceTag.Exit, OracleTraceClassName.OracleRef, OracleTraceFuncName.Close, m_conn?.TraceObj);
                        }
					}
				}
			}
		}
	}
}
