/*
 * Holds the records kept so that calls can be replayed after a failover. CallHistoryRecord
 * captures one call: its target, method, arguments, clones, status, a snapshot of its parameters
 * and fetch settings. It reaches the target through a weak reference or a shared
 * InvokingInstanceWrapper, so history never keeps objects alive. AdapterFillState tracks a data
 * adapter fill across the original run and its replay. GetPSCallsState stores one recorded
 * function call with its argument and return value.
 */
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.TTC;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace OracleInternal.ServiceObjects
{
	internal class GetPSCallsState
	{
		internal string m_fnName;

		internal int m_argValue;

		internal object m_returnedValue;

		internal GetPSCallsState(string fnName, int argValue, object returnValue)
		{
			m_fnName = fnName;
			m_argValue = argValue;
			m_returnedValue = returnValue;
		}
	}
	internal class AdapterFillState
	{
		internal DataSet m_DSToFill;

		internal DataTable[] m_DTArrayToFill;

		internal DataTable m_DTToFill;

		internal short m_numNextResultCalls;

		internal bool m_bSkipsDoneInReplay;

		internal Dictionary<int, List<List<GetPSCallsState>>> m_rsVsRead = new Dictionary<int, List<List<GetPSCallsState>>>();

		internal List<List<GetPSCallsState>> m_readCalls = new List<List<GetPSCallsState>>();

		/// <summary>
		/// The -1 values mark that no result set index or read count has been set yet.
		/// </summary>
		internal int m_currentRSIndexInOriginalCall = -1;

		internal int m_currentRSIndexInReplay = -1;

		internal long m_numReadsOnCurrentRS = -1L;

		internal DataTableMappingCollection m_dtMappingColl;
	}
	internal class InvokingInstanceWrapper
	{
		/// <summary>
		/// Weak, so the wrapper does not keep the instance from being collected.
		/// </summary>
		internal WeakReference m_invokingInstanceWeakRef;

		internal InvokingInstanceWrapper(object instance)
		{
			m_invokingInstanceWeakRef = new WeakReference(instance);
		}
	}
	internal class CallHistoryRecord
	{
		internal bool m_bAlreadyEnqueuedInQueue;

		internal WeakReference m_instanceWeakRef;

		internal object m_instanceWrapper;

		internal object m_resultWrapper;

		internal object m_clonedInstance;

		internal object m_methodInfo;

		internal object[] m_args;

		internal object[] m_clonedArgs;

		internal OracleParameterCollection m_listOfOriginalParameterObjects;

		internal object[] m_parameterOriginalValues;

		internal int m_rowsToFetch;

		internal ColumnDescribeInfo[] m_columnDefines;

		internal WeakReference m_resultWeakRef;

		internal OracleClob m_clobForXmlTextReader;

		internal CallStatus m_callStatus;

		/// <summary>
		/// ReadCommitted unless the caller records another level.
		/// </summary>
		internal IsolationLevel m_isolationLvl = IsolationLevel.ReadCommitted;

		internal AdapterFillState m_adptFillState;

		internal AppContCtlCtx[] m_appContCtlCtx;

		internal bool m_serverAsksToEnqueue;

		internal Exception m_callException;

		internal ArrayList m_listOfDMLsForUpdate;

		/// <summary>
		/// Returns null when no reference was stored or its target is gone. Setting null is
		/// ignored, so an earlier reference stays in place.
		/// </summary>
		internal object m_instance
		{
			get
			{
				object result = null;
				if (m_instanceWeakRef != null && m_instanceWeakRef.IsAlive)
				{
					result = m_instanceWeakRef.Target;
				}
				return result;
			}
			set
			{
				if (value != null)
				{
					m_instanceWeakRef = new WeakReference(value);
				}
			}
		}

		/// <summary>
		/// Same weak-reference rules as m_instance: reads may return null, and null writes are
		/// ignored.
		/// </summary>
		internal object m_result
		{
			get
			{
				object result = null;
				if (m_resultWeakRef != null && m_resultWeakRef.IsAlive)
				{
					result = m_resultWeakRef.Target;
				}
				return result;
			}
			set
			{
				if (value != null)
				{
					m_resultWeakRef = new WeakReference(value);
				}
			}
		}

		/// <summary>
		/// Data readers, transactions and LOB objects share their existing invoking wrapper instead
		/// of getting a direct weak reference.
		/// </summary>
		internal CallHistoryRecord(object instance, object clonedInstance, object method, object[] args, CallStatus status)
		{
			if (instance is OracleDataReader)
			{
				m_instanceWrapper = ((OracleDataReader)instance).m_invokingInstanceWrapper;
			}
			else if (instance is OracleTransaction)
			{
				m_instanceWrapper = ((OracleTransaction)instance).m_invokingInstanceWrapper;
			}
			else if (instance is OracleClob)
			{
				m_instanceWrapper = ((OracleClob)instance).m_invokingInstanceWrapper;
			}
			else if (instance is OracleBlob)
			{
				m_instanceWrapper = ((OracleBlob)instance).m_invokingInstanceWrapper;
			}
			else if (instance is OracleBFile)
			{
				m_instanceWrapper = ((OracleBFile)instance).m_invokingInstanceWrapper;
			}
			else
			{
				m_instance = instance;
			}
			// Falls back to a weak reference to the instance itself when that type carries no
			// wrapper.
			if (m_instanceWrapper == null)
			{
				m_instance = instance;
			}
			m_clonedInstance = clonedInstance;
			m_methodInfo = method;
			m_args = args;
			m_callStatus = status;
			// Copies the command's parameter references into a new collection. Later adds or
			// removes on the command then leave this snapshot unchanged, but the parameter objects
			// themselves are still shared.
			if (instance != null && instance is OracleCommand)
			{
				OracleCommand oracleCommand = instance as OracleCommand;
				// With no parameters the snapshot stays null, not empty.
				if (oracleCommand.Parameters.Count > 0)
				{
					m_listOfOriginalParameterObjects = new OracleParameterCollection();
					foreach (OracleParameter parameter in oracleCommand.Parameters)
					{
						m_listOfOriginalParameterObjects.m_array.Add(parameter);
					}
				}
			}
		}
	}
}
