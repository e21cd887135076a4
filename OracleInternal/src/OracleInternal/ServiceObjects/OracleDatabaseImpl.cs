/*
 * Starts up and shuts down the database over an already open connection. init binds lazily to the
 * connection's implementation and builds the two TTC message objects on its marshalling engine.
 * Each do* method calls init first, maps the public mode enum to a numeric mode code, and then
 * sends the request.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.TTC;
using System;

namespace OracleInternal.ServiceObjects
{
	internal class OracleDatabaseImpl
	{
		private OracleConnection m_conn;

		private OracleConnectionImpl m_connImpl;

		private TTCStartupShutdown m_ttcStartupShutdown;

		private TTCSpfp m_ttcSpfp;

		internal OracleDatabaseImpl(OracleConnection conn)
		{
			m_conn = conn;
		}

		internal void init()
		{
			// Binds only once; if the connection has no implementation yet, the helpers stay null
			// and the next call tries again.
			if (m_connImpl == null)
			{
				m_connImpl = m_conn.m_oracleConnectionImpl;
				if (m_connImpl != null)
				{
					m_ttcStartupShutdown = new TTCStartupShutdown(m_connImpl.m_marshallingEngine);
					m_ttcSpfp = new TTCSpfp(m_connImpl.m_marshallingEngine);
				}
			}
		}

		internal void doShutdown(OracleDBShutdownMode mode)
		{
			init();
			try
			{
				// 4 is used for any mode not listed below.
				int mode2 = 4;
				if (mode == OracleDBShutdownMode.Transactional)
				{
					mode2 = 128;
				}
				else if (mode == OracleDBShutdownMode.TransactionalLocal)
				{
					mode2 = 256;
				}
				else if (mode == OracleDBShutdownMode.Immediate)
				{
					mode2 = 2;
				}
				else if (mode == OracleDBShutdownMode.Final)
				{
					mode2 = 8;
				}
				else if (mode == OracleDBShutdownMode.Abort)
				{
					mode2 = 64;
				}
				m_ttcStartupShutdown.doOV6STOP(mode2);
			}
			catch (Exception)
			{
				throw;
			}
		}

		internal void doStartup(OracleDBStartupMode mode)
		{
			init();
			try
			{
				// 0 is sent unless the mode is Force (16) or Restrict (1).
				int mode2 = 0;
				if (mode == OracleDBStartupMode.Force)
				{
					mode2 = 16;
				}
				else if (mode == OracleDBStartupMode.Restrict)
				{
					mode2 = 1;
				}
				// The OSPFPPUT message goes out before the startup call on the same engine.
				m_ttcSpfp.DoOSPFPPUT();
				m_ttcStartupShutdown.doOV6STRT(mode2);
			}
			catch (Exception)
			{
				throw;
			}
		}
	}
}
