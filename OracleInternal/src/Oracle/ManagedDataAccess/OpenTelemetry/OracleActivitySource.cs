/*
 * Creates OpenTelemetry client spans for database calls and tags them with connection details,
 * statement text, rows affected, SQL id and error details. A caller gets an activity from one of
 * the SpanStart overloads and gets it back as a plain object. It must then pass that object by
 * reference to exactly one of SpanStop or SetException, which sets the status, adds tags, disposes
 * the activity and nulls the caller's reference. Instance flags decide which tags are written.
 * Every step that touches telemetry swallows its own exceptions so that tracing cannot fail the
 * database call.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oracle.ManagedDataAccess.OpenTelemetry
{
  internal class OracleActivitySource
  {
    /// <summary>
    /// One source is shared by all instances; every span from this class is started from it, so
    /// listeners subscribe by its name.
    /// </summary>
    internal static readonly ActivitySource m_Source;

    /// <summary>
    /// Statement text for plain-text commands is off by default, while stored procedure text is on
    /// by default; SpanStart and SetStatementTags read both flags.
    /// </summary>
    internal bool SetDbStatementForText { get; set; } = false;
    internal bool SetDbStatementForStoredProcedure { get; set; } = true;
    internal bool EnableDBRoundTripTracing { get; set; } = true;
    internal bool EnableConnectionLevelAttributes { get; set; } = false;
    internal bool InstrumentOracleDataReaderRead { get; set; } = false;
    internal bool RecordException { get; set; } = false;
    internal EnableOpenCloseTracing EnableOpenCloseTracing { get; set; }
    internal bool RequireApplicationRootSpanCreation { get; set; } = false;
    internal bool AddDBInfoToDisplayName { get; set; } = false;
    internal bool EnableSqlIdTracing { get; set; } = false;

    static OracleActivitySource()
    {
      // The name passed here matches ODPC_ACTIVITY_SOURCE_NAME, and the version is the provider
      // package version.
      m_Source = new ActivitySource("Oracle.ManagedDataAccess.Core", Client.OracleConnectionInternal.ProviderNuGetVersion);
    }

    /// <summary>
    /// Tag keys and fixed values written on spans; keys under db.odp are specific to this driver,
    /// and the others follow the OpenTelemetry database, server and exception conventions.
    /// </summary>
    internal static class SemanticConventions
    {
      // Oracle DB server related
      public const string DB_SYSTEM_NAME = "oracle";

      // Driver related
      public const string SOURCE_NAME = "ODPNET";
      public const string ODPC_ACTIVITY_SOURCE_NAME = "Oracle.ManagedDataAccess.Core";
      public const string ODPM_ACTIVITY_SOURCE_NAME = "Oracle.ManagedDataAccess";

      // Semantic conventions
      public const string DB_SYSTEM = "db.system";
      public const string DB_NAME = "db.name";
      public const string DB_USER = "db.user";
      public const string DB_STATEMENT = "db.statement";
      public const string DB_USER_STATEMENT = "db.odp.user.statement";

      // Status related
      public const string OK = "OK";
      public const string ERROR = "ERROR";

      // Error handling related
      public const string EXCEPTION_TYPE = "exception.type";
      public const string EXCEPTION_MESSAGE = "exception.message";
      public const string EXCEPTION_STACKTRACE = "exception.stacktrace";
      public const string EXCEPTION = "exception";

      // Others -- odp_net specific
      public const string DB_SQL_ID = "db.odp.sql_id";

      // server
      public const string SERVER_ADDRESS = "server.address";
      public const string SERVER_PORT = "server.port";

      // rows_affected
      public const string DB_ROWS_AFFECTED_COUNT = "db.odp.rows_affected";
    }

    /// <summary>
    /// Returns the started Activity as an object, or null when no span is created, because sampling
    /// or listeners declined, a root span was required but absent, or any step threw. Statement
    /// tags come from sqlStatement when it is non-blank, otherwise from cmdImpl's command text and
    /// pooled text.
    /// </summary>
    internal object SpanStart(string activityDisplayName, OracleInternal.ServiceObjects.OracleConnectionImpl connImpl = null, string sqlStatement = null, string statementType = null, OracleInternal.ConnectionPool.ConnectionString cs = null, object parentActivity = null, OracleInternal.ServiceObjects.OracleCommandImpl cmdImpl = null)
    {
      // Any exception from here on is swallowed and null is returned, so a tracing failure never
      // reaches the data access call.
      try
      {
        // With this flag set, spans are only created under an ambient application span; without
        // one nothing is traced.
        if (RequireApplicationRootSpanCreation && Activity.Current == null)
        {
          return null;
        }
        Activity activity = null;
        // A parent is used only when it has a non-blank Id; otherwise StartActivity falls back to
        // Activity.Current as the parent.
        if (parentActivity == null || string.IsNullOrWhiteSpace((parentActivity as Activity).Id))
        {
          // This code will cover the method calls - DataReader.Close and Dispose
          activity = m_Source.StartActivity(activityDisplayName, ActivityKind.Client);
        }
        else
        {
          activity = m_Source.StartActivity(
                      name: activityDisplayName,
                      kind: ActivityKind.Client,
                      parentId: (parentActivity as Activity).Id
                  );
        }

        // StartActivity returns null when no listener wants the span, and then no tags are set at
        // all.
        if (activity != null)
        {
          activity.SetTag(SemanticConventions.DB_SYSTEM, SemanticConventions.DB_SYSTEM_NAME);
          // Host, port, database name and user are only recorded when connection-level attributes
          // are enabled.
          if (connImpl != null && EnableConnectionLevelAttributes == true)
          {
            if (connImpl.m_oracleCommunication != null && connImpl.m_oracleCommunication.ConnectionOption != null)
            {
              if(AddDBInfoToDisplayName)
              {
                // For example, a display name of "Execute" with host dbhost, port 1521 and
                // database orcl becomes "Execute dbhost:1521:orcl"; a port of -1 gives "Execute
                // dbhost::orcl".
                string displayNameTemp = activity.DisplayName + " " + connImpl.m_oracleCommunication.ConnectionOption.Hostname + ":" + (connImpl.m_oracleCommunication.ConnectionOption.Port != -1 ? connImpl.m_oracleCommunication.ConnectionOption.Port.ToString() : string.Empty) + ":" + connImpl.m_databaseName;
                activity.DisplayName = displayNameTemp;
              } 
              activity.SetTag(SemanticConventions.SERVER_ADDRESS, connImpl.m_oracleCommunication.ConnectionOption.Hostname);
              activity.SetTag(SemanticConventions.SERVER_PORT, connImpl.m_oracleCommunication.ConnectionOption.Port);
            }
            activity.SetTag(SemanticConventions.DB_NAME, connImpl.m_databaseName);
            // The user id from the connection's own connection string wins; the cs argument is
            // only a fallback.
            if (connImpl.m_cs != null)
            {
              activity.SetTag(SemanticConventions.DB_USER, connImpl.m_cs.m_userId);
            }
            else if (cs != null)
            {
              activity.SetTag(SemanticConventions.DB_USER, cs.m_userId);
            }
          }
          else if (cs != null && EnableConnectionLevelAttributes == true)
          {
            activity.SetTag(SemanticConventions.DB_USER, cs.m_userId);
          }
          if (!string.IsNullOrWhiteSpace(sqlStatement))
          {
            // An explicit statement is tagged only for Text commands with text tagging on; stored
            // procedure text passed this way is not recorded.
            if (statementType == CommandType.Text.ToString() && SetDbStatementForText == true)
            {
              // Execute Non-Query
              string reconstructedStatement = LexerToken.ReconstructSQL(LexerToken.Parse(sqlStatement, false,true));
              activity.SetTag(SemanticConventions.DB_STATEMENT, reconstructedStatement);
            }
          }
          else
          {
            // When ExecuteResult is getting called and Command is set
            // Command must be set for a Select-type command
            string pooledSQl = null;
            string reconstructedStatement = null;
            // With no explicit statement, the text comes from the command implementation, which
            // has both the user's command text and a pooled command text.
            string sqlText = cmdImpl != null ? cmdImpl.m_commandText : null;
            string pooledCmdText = cmdImpl != null ? cmdImpl.m_pooledCmdText : null;
            // This branch matches SetStatementTags; when both texts are present, which tags are
            // written depends on the command type and its flag.
            if (!string.IsNullOrWhiteSpace(sqlText) && !string.IsNullOrWhiteSpace(pooledCmdText))
            {
              if (statementType == CommandType.StoredProcedure.ToString() && SetDbStatementForStoredProcedure == true)
              {
                // Equal texts give a single db.statement tag. Different texts put the pooled text
                // in db.statement and the normalized user text in db.odp.user.statement.
                if (string.Equals(sqlText, pooledCmdText))
                {
                  reconstructedStatement = LexerToken.ReconstructSQL(LexerToken.Parse(sqlText, false, true));
                  activity.SetTag(SemanticConventions.DB_STATEMENT, reconstructedStatement);
                }
                else
                {
                  pooledSQl = LexerToken.ReconstructSQL(LexerToken.Parse(pooledCmdText, false, true));
                  activity.SetTag(SemanticConventions.DB_STATEMENT, pooledSQl);
                  reconstructedStatement = GetNormalizedSql(null, cmdImpl, sqlText);
                  activity.SetTag(SemanticConventions.DB_USER_STATEMENT, reconstructedStatement);
                }
              }
              else if (statementType == CommandType.Text.ToString() && SetDbStatementForText == true)
              {
                if (string.Equals(sqlText, pooledCmdText))
                {
                  reconstructedStatement = LexerToken.ReconstructSQL(LexerToken.Parse(sqlText, false,true));
                  activity.SetTag(SemanticConventions.DB_STATEMENT, reconstructedStatement);
                }
                else
                {
                  pooledSQl = LexerToken.ReconstructSQL(LexerToken.Parse(pooledCmdText, false,true));
                  activity.SetTag(SemanticConventions.DB_STATEMENT, pooledSQl);
                  reconstructedStatement = GetNormalizedSql(null, cmdImpl, sqlText);
                  activity.SetTag(SemanticConventions.DB_USER_STATEMENT, reconstructedStatement);
                }
              }
            }
            else if (!string.IsNullOrWhiteSpace(pooledCmdText))
            {
              if (SetDbStatementForText == true && statementType == CommandType.Text.ToString())
              {
                reconstructedStatement = LexerToken.ReconstructSQL(LexerToken.Parse(pooledCmdText, false, true));
                activity.SetTag(SemanticConventions.DB_STATEMENT, reconstructedStatement);
              }
              else if (SetDbStatementForStoredProcedure == true && statementType == CommandType.StoredProcedure.ToString())
              {
                reconstructedStatement = LexerToken.ReconstructSQL(LexerToken.Parse(pooledCmdText, false, true));
                activity.SetTag(SemanticConventions.DB_STATEMENT, reconstructedStatement);
              }
            }
          }
        }
        return activity;
      }
      catch
      {
        // Won't interfere with data access layer if any exception thrown from OpenTelemetry module
        return null;
      }
    }

    /// <summary>
    /// Starts a span from a public command; only the connection and command type are passed, so
    /// statement tags are added later when the same command is given to SpanStop or SetException.
    /// </summary>
    internal object SpanStart(string activityDisplayName, Client.OracleCommand command = null)
    {
      if (command != null)
      {
        return SpanStart(activityDisplayName,
                          command.Connection?.m_oracleConnectionImpl,
                          null,
                          command.CommandType.ToString());
      }
      else
      {
        // Naming sqlStatement makes this call resolve to the full overload rather than to this one
        // again.
        return SpanStart(activityDisplayName, sqlStatement: null);
      }
    }

    /// <summary>
    /// Starts a span from a command implementation, so the full overload can tag the statement from
    /// its command and pooled text at once.
    /// </summary>
    internal object SpanStart(string activityDisplayName, OracleInternal.ServiceObjects.OracleConnectionImpl connImpl = null, OracleInternal.ServiceObjects.OracleCommandImpl command = null)
    {
      if (command != null)
      {
        return SpanStart(activityDisplayName,
                          connImpl,
                          null,
                          command.m_commandType.ToString(),
                          cmdImpl: command);
      }
      else
      {
        // The named sqlStatement argument picks the full overload, giving a span with connection
        // tags only.
        return SpanStart(activityDisplayName, connImpl, sqlStatement: null);
      }
    }

    /// <summary>
    /// Starts a span with no statement, using a connection string for the user tag when connImpl is
    /// null and an optional parent activity.
    /// </summary>
    internal object SpanStart(string activityDisplayName,
                                  OracleInternal.ServiceObjects.OracleConnectionImpl connImpl = null,
                                  OracleInternal.ServiceObjects.OracleCommandImpl command = null,
                                  OracleInternal.ConnectionPool.ConnectionString cs = null,
                                  object parentActivity = null)
    {
      return SpanStart(activityDisplayName,
                        connImpl,
                        sqlStatement: null,
                        cs: cs,
                        parentActivity: parentActivity);
    }

    /// <summary>
    /// Ends a span as successful: it adds statement tags from cmd and, when enabled, database name,
    /// server and SQL id tags, then disposes the activity. The caller's reference is always set to
    /// null, so a second call, or a call after SetException, does nothing.
    /// </summary>
    internal void SpanStop(ref object activity,
                            string dbname = "",
                            string hostname = null,
                            int? port = null,
                            string sqlid = "",
                            int? rows_affected = null,
                            Client.OracleCommand cmd = null
                          )
    {
      try
      {
        if (activity != null)
        {
          if (cmd != null)
          {
            // Statement tags are added here, at stop time, because command-based spans carry no
            // statement when they start.
            SetStatementTags(cmd, ref activity);
          }

          (activity as Activity).SetStatus(ActivityStatusCode.Ok, null);

          if (EnableConnectionLevelAttributes == true)
          {
            if (!string.IsNullOrEmpty(dbname))
            {
              (activity as Activity).SetTag(SemanticConventions.DB_NAME, dbname);
            }
            // Server tags need both hostname and port; with either missing, the display name is
            // left unchanged as well.
            if (hostname != null && port != null)
            {
              (activity as Activity).SetTag(SemanticConventions.SERVER_ADDRESS, hostname);
              (activity as Activity).SetTag(SemanticConventions.SERVER_PORT, port);
              if (AddDBInfoToDisplayName)
              {
                // With display name "Execute", host dbhost, port 1521 and dbname orcl, the name
                // becomes "Execute dbhost:1521:orcl"; port -1 leaves the port part empty.
                string displayNameTemp = (activity as Activity).DisplayName + " " + hostname + ":" + (port != -1 ? port.Value.ToString() : string.Empty) + ":" + dbname;
                (activity as Activity).DisplayName = displayNameTemp;
              }
            }
          }
          if (rows_affected.HasValue)
          {
            // Negative counts are not recorded, so only zero or more rows affected become a tag.
            if (rows_affected >= 0)
            {
              (activity as Activity).SetTag(SemanticConventions.DB_ROWS_AFFECTED_COUNT, rows_affected);
            }
          }
          if (EnableSqlIdTracing == true)
          {
            if (!string.IsNullOrWhiteSpace(sqlid))
            {
              (activity as Activity).SetTag(SemanticConventions.DB_SQL_ID, sqlid);
            }
          }
        }
      }
      catch
      {
        // Won't interfere with data access layer if any exception thrown from OpenTelemetry module
      }
      finally
      {
        // Disposing an Activity stops it, which ends the span; nulling the reference even when
        // Dispose throws keeps the span from being ended twice.
        try
        {
          (activity as Activity)?.Dispose();
        }
        catch
        {
          // ignored
        }
        finally
        {
          activity = null;
        }
      }
    }

    /// <summary>
    /// Ends a span as failed, with the exception message as the status description. It also
    /// disposes the activity and nulls the reference, so SpanStop must not be relied on afterwards;
    /// a later call is a no-op.
    /// </summary>
    internal void SetException(ref object activity, Exception ex, Client.OracleCommand cmd = null)
    {
      try
      {
        if (activity != null && ex != null)
        {
          if (cmd != null)
          {
            SetStatementTags(cmd,ref activity);
          }

          (activity as Activity).SetStatus(ActivityStatusCode.Error, ex.Message);

          // When recording is on, one exception event is added with type and stack trace, and with
          // the message only when it is non-blank.
          if (RecordException == true)
          {
            // With regards to Events, our application level tracing won't support any other events
            // Only Exception and tags/attributes associated with it will get recorded
            ActivityTagsCollection activityTags = new ActivityTagsCollection()
            {
              { SemanticConventions.EXCEPTION_TYPE, ex.GetType().FullName },
              { SemanticConventions.EXCEPTION_STACKTRACE, ex.StackTrace }
            };

            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
              activityTags.Add(SemanticConventions.EXCEPTION_MESSAGE, ex.Message);
            }

            ActivityEvent activityEvent = new ActivityEvent(SemanticConventions.EXCEPTION, tags: activityTags);
            (activity as Activity).AddEvent(activityEvent);
          }
        }
      }
      catch
      {
        // Won't interfere with data access layer if any exception thrown from OpenTelemetry module
      }
      finally
      {
        // As in SpanStop, the span is ended here and the caller's reference is cleared whatever
        // happened above.
        try
        {
          (activity as Activity)?.Dispose();
        }
        catch
        {
          // ignored
        }
        finally
        {
          activity = null;
        }
      }
    }

    /// <summary>
    /// Writes statement tags for a public command, following the same rules as the both-texts
    /// branch of SpanStart.
    /// </summary>
    private void SetStatementTags(Client.OracleCommand cmd,ref object activity)
    {
      string commandType = cmd.CommandType.ToString();
      string result = null;
      string sqlText = cmd.CommandText;
      string pooledCmdText = cmd.m_commandImpl?.m_pooledCmdText;
      // Nothing is tagged unless both the command text and the pooled text are non-blank; a
      // command without an implementation has no pooled text.
      if (!string.IsNullOrWhiteSpace(sqlText) && !string.IsNullOrWhiteSpace(pooledCmdText))
      {
        if (commandType == CommandType.StoredProcedure.ToString() && SetDbStatementForStoredProcedure == true)
        {
          if (string.Equals(sqlText, pooledCmdText))
          {
            result = LexerToken.ReconstructSQL(LexerToken.Parse(sqlText, false, true));
            (activity as Activity).SetTag(SemanticConventions.DB_STATEMENT, result);
          }
          else
          {
            result = LexerToken.ReconstructSQL(LexerToken.Parse(pooledCmdText, false, true));
            (activity as Activity).SetTag(SemanticConventions.DB_STATEMENT, result);
            result = GetNormalizedSql(command: cmd, null, sqlText);
            (activity as Activity).SetTag(SemanticConventions.DB_USER_STATEMENT, result);
          }
        }
        else if (commandType == CommandType.Text.ToString() && SetDbStatementForText == true)
        {
          if (string.Equals(sqlText, pooledCmdText))
          {
            result = LexerToken.ReconstructSQL(LexerToken.Parse(sqlText, false, true));
            (activity as Activity).SetTag(SemanticConventions.DB_STATEMENT, result);
          }
          else
          {
            result = LexerToken.ReconstructSQL(LexerToken.Parse(pooledCmdText, false, true));
            (activity as Activity).SetTag(SemanticConventions.DB_STATEMENT, result);
            result = GetNormalizedSql(command: cmd, null, sqlText);
            (activity as Activity).SetTag(SemanticConventions.DB_USER_STATEMENT, result);
          }
        }
      }
    }

    /// <summary>
    /// Returns the text to record for a user statement. For XML insert, update or delete commands
    /// with save properties, it returns a key-value summary from GetNormalizedXml; otherwise it
    /// returns sqlStatement rebuilt through LexerToken, with null or blank input returned as given.
    /// </summary>
    internal string GetNormalizedSql(Client.OracleCommand command = null, OracleInternal.ServiceObjects.OracleCommandImpl cmdImpl = null, string sqlStatement = null)
    {
      // cmdImpl, when given, is used instead of command; the XML type and save properties are read
      // from whichever one is used.
      if (cmdImpl == null)
      {
        Client.OracleXmlCommandType xmlCommandType = Client.OracleXmlCommandType.None;
        xmlCommandType = (command != null) ? command.m_commandImpl != null ? command.m_commandImpl.m_xmlCommandType : xmlCommandType : xmlCommandType;
        Client.OracleXmlSaveProperties xmlSaveProp = (command != null) ?
                                                      command.m_commandImpl != null ? command.m_commandImpl.m_xmlSaveProperties : null : null;

        //For XML DML statements, we would need to prepare the SQLStatement based on OracleXmlSaveProperties

        if (xmlCommandType == Client.OracleXmlCommandType.Insert
            || xmlCommandType == Client.OracleXmlCommandType.Update
            || xmlCommandType == Client.OracleXmlCommandType.Delete)
        {
          if (xmlSaveProp != null)
          {
            return GetNormalizedXml(xmlSaveProp, xmlCommandType);
          }
        }

        string normalizedSql = sqlStatement;
        // Blank text is not parsed, so null or whitespace input comes back unchanged.
        if (!string.IsNullOrWhiteSpace(normalizedSql))
        {
          normalizedSql = LexerToken.ReconstructSQL(LexerToken.Parse(normalizedSql, false, true));
        }

        return normalizedSql;
      } 
      else
      {
        Client.OracleXmlCommandType xmlCommandType = Client.OracleXmlCommandType.None;
        xmlCommandType = (cmdImpl != null)? cmdImpl.m_xmlCommandType : xmlCommandType;
        Client.OracleXmlSaveProperties xmlSaveProp = (cmdImpl != null)? cmdImpl.m_xmlSaveProperties : null;

        //For XML DML statements, we would need to prepare the SQLStatement based on OracleXmlSaveProperties

        if (xmlCommandType == Client.OracleXmlCommandType.Insert
            || xmlCommandType == Client.OracleXmlCommandType.Update
            || xmlCommandType == Client.OracleXmlCommandType.Delete)
        {
          if (xmlSaveProp != null)
          {
            return GetNormalizedXml(xmlSaveProp, xmlCommandType);
          }
        }

        string normalizedSql = sqlStatement;
        if (!string.IsNullOrWhiteSpace(normalizedSql))
        {
          normalizedSql = LexerToken.ReconstructSQL(LexerToken.Parse(normalizedSql, false, true));
        }

        return normalizedSql;
      }
    }

    /// <summary>
    /// Builds a summary of an XML save operation instead of SQL text. For example, an Update with
    /// Table EMP, RowTag ROW, keys ID and DEPT and update column SAL gives
    /// "XmlCommandType=Update;Table=EMP;RowTag=ROW;KeyColumnsList={ID,DEPT};UpdateColumnsList={SAL};".
    /// </summary>
    internal string GetNormalizedXml(Client.OracleXmlSaveProperties xmlSaveProp, Client.OracleXmlCommandType xmlCommandType)
    {
      Client.OracleXmlSaveProperties copyXmlSaveProp = xmlSaveProp;
      System.Text.StringBuilder normalizedSql = new System.Text.StringBuilder();

      System.Text.StringBuilder xmlCommandTypeString = new System.Text.StringBuilder();
      switch (xmlCommandType)
      {
        case Client.OracleXmlCommandType.Insert:
          xmlCommandTypeString.Append("Insert");
          break;
        case Client.OracleXmlCommandType.Update:
          xmlCommandTypeString.Append("Update");
          break;
        case Client.OracleXmlCommandType.Delete:
          xmlCommandTypeString.Append("Delete");
          break;
        default:
          xmlCommandTypeString.Append("None");
          break;
      }
      System.Text.StringBuilder xmlTable = new System.Text.StringBuilder("Table=").Append(copyXmlSaveProp?.Table).Append(";");
      System.Text.StringBuilder xmlRowtag = new System.Text.StringBuilder("RowTag=").Append(copyXmlSaveProp?.RowTag).Append(";");
      System.Text.StringBuilder xmlUpdColumnList = (copyXmlSaveProp?.UpdateColumnsList != null) ? new System.Text.StringBuilder("UpdateColumnsList=") : null;
      // An Update always gets a key column section, even with no key list, and then shows
      // "KeyColumnsList={};".
      System.Text.StringBuilder xmlKeyColumnList = (copyXmlSaveProp?.KeyColumnsList != null || xmlCommandTypeString.ToString() == "Update") ? new System.Text.StringBuilder("KeyColumnsList=") : null;

      System.Text.StringBuilder keyColumns = new System.Text.StringBuilder();
      // A null list makes the lifted comparison false, so the loop does not run. On the last item
      // the trailing comma is removed, so ID and DEPT give "ID,DEPT".
      for (int i = 0; i < copyXmlSaveProp?.KeyColumnsList?.Length; i++)
      {
        string current = copyXmlSaveProp?.KeyColumnsList[i];
        keyColumns.Append(current).Append(",");
        if (i == copyXmlSaveProp?.KeyColumnsList?.Length - 1)
          --keyColumns.Length;//remove extra ','
      }
      if (xmlKeyColumnList != null)
        xmlKeyColumnList.AppendFormat("{{{0}}}", keyColumns).Append(";");

      // Insert never shows key columns, even when a key list was set.
      if (xmlCommandTypeString.ToString() == "Insert")
        xmlKeyColumnList = null;

      System.Text.StringBuilder updateColumns = new System.Text.StringBuilder();
      for (int i = 0; i < copyXmlSaveProp?.UpdateColumnsList?.Length; i++)
      {
        string current = copyXmlSaveProp?.UpdateColumnsList[i];
        updateColumns.Append(current).Append(",");
        if (i == copyXmlSaveProp?.UpdateColumnsList?.Length - 1)
          --updateColumns.Length;//remove extra ','
      }
      if (xmlUpdColumnList != null)
        xmlUpdColumnList.AppendFormat("{{{0}}}", updateColumns).Append(";");

      // Delete never shows update columns, even when an update list was set.
      if (xmlCommandTypeString.ToString() == "Delete")
        xmlUpdColumnList = null;

      // The type section is built last by prefixing the key, so "Update" becomes
      // "XmlCommandType=Update;".
      xmlCommandTypeString.Insert(0, "XmlCommandType=").Append(";");
      normalizedSql.Append(xmlCommandTypeString).
                      Append(xmlTable).
                      Append(xmlRowtag).
                      Append(xmlKeyColumnList != null ? xmlKeyColumnList.ToString() : "").
                      Append(xmlUpdColumnList != null ? xmlUpdColumnList.ToString() : "");

      return normalizedSql.ToString();
    }

    /// <summary>
    /// Activity.Current flows with the async context, so clearing it makes later spans in this flow
    /// start without a parent; with RequireApplicationRootSpanCreation set, SpanStart then returns
    /// null.
    /// </summary>
    internal void SetNullToCurrentActivity()
    {
      Activity.Current = null;
    }
  }
}
