/*
 * Runs a PL/SQL block that calls DBMS_AQ.LISTEN over a list of agents, waits up to the given time,
 * and returns the agent that has a message as an OracleAQAgent, or null when no address comes
 * back. Commands are reused through a static queue guarded by a shared lock; a command is taken
 * under the lock, run without it, and returned under it. The returned address has double quotes
 * removed from each of its schema, queue and protocol parts.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Oracle.ManagedDataAccess.ServiceObjects
{
  internal class AQUsingDbmsAQ
  {
    // dequeue params
    const int E_SIZE_IN = 0;
    const int L_AGENT_NAME_LIST_IN = 1;
    const int L_AGENT_ADDR_LIST_IN = 2;
    const int L_WAIT_IN = 3;
    const int L_AGENTNAME_OUT = 4;
    const int L_AGENTADDRESS_OUT = 5;

    //for now just share a common command
    internal static object m_aqCommandLock = new object();
    /// <summary>
    /// Holds idle commands for reuse. Each command is used by only one caller at a time, because it
    /// is taken out of the queue before use and put back afterwards.
    /// </summary>
    private static Queue<Client.OracleCommand> m_aqCommandCache = new Queue<Client.OracleCommand>();

    /// <summary>
    /// The block builds the agent list from parallel name and address arrays, listens on it, and
    /// returns the chosen agent's name and address through two output binds.
    /// </summary>
    private const string AQ_LISTEN_COMMAND_TEXT = @" DECLARE type string_t is table of varchar2(1024) index by binary_integer; agent          sys.aq$_agent;qlist dbms_aq.aq$_agent_list_t;agent_name_list  string_t;agent_addr_list string_t;inSize_agents  BINARY_INTEGER;wait  BINARY_INTEGER; i BINARY_INTEGER; BEGIN  inSize_agents  := :1;agent_name_list := :2; agent_addr_list:= :3;wait:= :4;  FOR i IN 1..inSize_agents LOOP qlist(i):= sys.aq$_agent(agent_name_list(i), agent_addr_list(i), NULL);  END LOOP;dbms_aq.listen(qlist, wait, agent); :5 := agent.name;  :6 := agent.address;  END;";

    /// <summary>
    /// agents must be non-null, and each agent's name and address are sent at the same index.
    /// waitTime is passed straight to the listen call.
    /// </summary>
    internal static Client.OracleAQAgent ListenInfoFromDbmsAQCommandExecution(Client.OracleConnection connection, Client.OracleAQAgent[] agents, int waitTime)
    {
      Client.OracleAQAgent retAgent = null;
      Client.OracleCommand aqCommand;

      lock (m_aqCommandLock)
      {
        // An empty cache creates a new command, so the queue grows to as many commands as have run
        // at once.
        if (m_aqCommandCache.Count == 0)
          aqCommand = new Client.OracleCommand();
        else
          aqCommand = m_aqCommandCache.Dequeue();
      }

      int numAgents = agents.Length;
      string[] agentNames = new string[numAgents];
      string[] agentAddresses = new string[numAgents];

      for(int i=0; i<numAgents; i++)
      {
        agentNames[i] = agents[i].m_name;
        agentAddresses[i] = agents[i].m_address;
      }

      aqCommand.Connection = connection;
      aqCommand.CommandType = CommandType.Text;
      aqCommand.CommandText = AQ_LISTEN_COMMAND_TEXT;
      // Binds are positional, so the order of Parameters.Add below must follow the placeholders in
      // the block; the names given to Add are not used to match.
      aqCommand.BindByName = false;

      Client.OracleParameter[] parms = new Client.OracleParameter[7];
      aqCommand.Parameters.Clear();
      // Parameters is cleared first so a reused command does not keep binds from an earlier call.
      parms[E_SIZE_IN] = aqCommand.Parameters.Add("inSize_agents", Client.OracleDbType.Int32);
      parms[E_SIZE_IN].Direction = System.Data.ParameterDirection.Input;
      parms[E_SIZE_IN].Value = numAgents;

      parms[L_AGENT_NAME_LIST_IN] = aqCommand.Parameters.Add("agent_name_list", Client.OracleDbType.Varchar2);
      parms[L_AGENT_NAME_LIST_IN].Direction = System.Data.ParameterDirection.Input;
      parms[L_AGENT_NAME_LIST_IN].Value = agentNames;
      // DotNet must be aware of the number of elements to bind since in OUT direction, 
      // Provider would not know length of input array since PL/SQL code creates the array
      parms[L_AGENT_NAME_LIST_IN].Size = numAgents;
      // Both name and address lists are bound as associative arrays of the same size, so the loop
      // in the block can index them from 1 to the agent count.
      parms[L_AGENT_NAME_LIST_IN].CollectionType = Client.OracleCollectionType.PLSQLAssociativeArray;

      parms[L_AGENT_ADDR_LIST_IN] = aqCommand.Parameters.Add("agent_addr_list", Client.OracleDbType.Varchar2);
      parms[L_AGENT_ADDR_LIST_IN].Direction = System.Data.ParameterDirection.Input;
      parms[L_AGENT_ADDR_LIST_IN].Value = agentAddresses;
      // DotNet must be aware of the number of elements to bind since in OUT direction, 
      // Provider would not know length of input array since PL/SQL code creates the array
      parms[L_AGENT_ADDR_LIST_IN].Size = numAgents;
      parms[L_AGENT_ADDR_LIST_IN].CollectionType = Client.OracleCollectionType.PLSQLAssociativeArray;

      parms[L_WAIT_IN] = aqCommand.Parameters.Add("wait", Client.OracleDbType.Int32);
      parms[L_WAIT_IN].Direction = System.Data.ParameterDirection.Input;
      parms[L_WAIT_IN].Value = waitTime;

      parms[L_AGENTNAME_OUT] = aqCommand.Parameters.Add("agentName", Client.OracleDbType.Varchar2);
      parms[L_AGENTNAME_OUT].OracleDbTypeEx = Client.OracleDbType.Varchar2;
      parms[L_AGENTNAME_OUT].Direction = System.Data.ParameterDirection.Output;
      parms[L_AGENTNAME_OUT].Size = 30;

      parms[L_AGENTADDRESS_OUT] = aqCommand.Parameters.Add("agentAddress", Client.OracleDbType.Varchar2);
      parms[L_AGENTADDRESS_OUT].OracleDbTypeEx = Client.OracleDbType.Varchar2;
      parms[L_AGENTADDRESS_OUT].Direction = System.Data.ParameterDirection.Output;
      parms[L_AGENTADDRESS_OUT].Size = 1024;

      // Runs the listen call and blocks until an agent has a message or the wait ends.
      aqCommand.ExecuteNonQuery();

      string agentName = null;
      string agentAddress = null;
      // A database NULL in either output leaves the matching local value null.
      if (!DBNull.Value.Equals(parms[L_AGENTNAME_OUT].Value))
      {
        agentName= (string)parms[L_AGENTNAME_OUT].Value;
      }
      if (!DBNull.Value.Equals(parms[L_AGENTADDRESS_OUT].Value))
      {
        agentAddress= (string)parms[L_AGENTADDRESS_OUT].Value;
      }

      // index2 is the last '@', and index1 is the last '.' before it, or the last '.' anywhere
      // when there is no '@'.
      int index2 = agentAddress == null ? -1 : agentAddress.LastIndexOf('@');
      // For example, "\"HR\".\"Q1\"@\"DB\"" has index1 at 4 and index2 at 9, giving schema
      // "\"HR\"", queue "\"Q1\"" and protocol "\"DB\"", which are then rebuilt as HR.Q1@DB.
      int index1 = agentAddress == null ? -1 : (index2 != -1 ? agentAddress.LastIndexOf('.', index2) : agentAddress.LastIndexOf('.'));
      if (index1 != -1 && index2 != -1)
      {
        // expected full agent address queue.protocol@agent
        string agentSchema = agentAddress.Substring(0, index1);
        string agentQueue = agentAddress.Substring(index1 + 1, index2 - index1 - 1);
        string agentProtocol = agentAddress.Substring(index2 + 1);

        //remove quote if present
        if (agentSchema[0] == '"' && agentSchema[agentSchema.Length - 1] == '"')
          agentSchema = agentSchema.Substring(1, agentSchema.Length - 2);
        // A part is unquoted only when it both starts and ends with a double quote; a part quoted
        // on one side is kept unchanged.
        if (agentQueue[0] == '"' && agentQueue[agentQueue.Length - 1] == '"')
          agentQueue = agentQueue.Substring(1, agentQueue.Length - 2);
        if (agentProtocol[0] == '"' && agentProtocol[agentProtocol.Length - 1] == '"')
          agentProtocol = agentProtocol.Substring(1, agentProtocol.Length - 2);

        agentAddress = agentSchema + '.' + agentQueue + '@' + agentProtocol;
      }
      else if (index1 != -1)
      {
        // should never come here since queue.protocol is not supported from server
        string agentSchema = agentAddress.Substring(0, index1);
        string agentQueue = agentAddress.Substring(index1 + 1);
        //remove quote if present
        if (agentSchema[0] == '"' && agentSchema[agentSchema.Length - 1] == '"')
          agentSchema = agentSchema.Substring(1, agentSchema.Length - 2);
        if (agentQueue[0] == '"' && agentQueue[agentQueue.Length - 1] == '"')
          agentQueue = agentQueue.Substring(1, agentQueue.Length - 2);

        agentAddress = agentSchema + '.' + agentQueue;
      }
      else if (agentAddress != null)
      {
        // agentAddress is most likely queue
        string agentQueue = agentAddress;
        if (agentQueue[0] == '"' && agentQueue[agentQueue.Length - 1] == '"')
          agentQueue = agentQueue.Substring(1, agentQueue.Length - 2);

        agentAddress = agentQueue;
      }

      // A null address gives no agent, even when a name was returned.
      if(agentAddress != null)
        retAgent = new Client.OracleAQAgent(agentName, agentAddress);

      lock(m_aqCommandLock)
      {
        // The command goes back into the cache for reuse by the next listen call.
        m_aqCommandCache.Enqueue(aqCommand);
      }

      return retAgent;
    }
  }

}
