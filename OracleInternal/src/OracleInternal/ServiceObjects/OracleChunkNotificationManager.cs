/*
 * Handles ONS notifications about shard chunk events and hands them to the connection pool.
 * GetEventTypeForNotification supplies a fixed subscription filter for chunk events. HandleEvent
 * decodes each notification body and splits it into whitespace-separated KEY=value tokens,
 * collected in a hashtable under lowercased keys. Messages whose version is 2 or higher are
 * ignored; the rest become an OracleChunkEventArgs passed to
 * OraclePoolManager.ProcessChunkMoveEvent. Any failure while decoding, parsing or dispatching is
 * traced and the notification is dropped without rethrowing.
 */
using OracleInternal.Common;
using OracleInternal.ConnectionPool;
using OracleInternal.I18N;
using OracleInternal.NotificationServices;
using System;
using System.Collections;

namespace OracleInternal.ServiceObjects
{
    class OracleChunkNotificationManager : OracleONSNotificationManager
    {
        /// <summary>
        /// The stored trace object is passed to every Trace.Write call in this class.
        /// </summary>
        internal OracleChunkNotificationManager(object traceObj)
        {
            TraceObj = traceObj;
        }

        /// <summary>
        /// Both arguments are ignored, so every call returns the same filter string.
        /// </summary>
        protected override string GetEventTypeForNotification(string eventTypeFromDb, string serviceName)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry,
                    OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.GetEventTypeForNotification, TraceObj);
            }

            try
            {
                // Filter that selects notifications whose eventType is database/event/chunk; it is
                // the only value returned.
                string stringType = "(%\"eventType=database/event/chunk\")";
                // Used only in the trace message below, never returned.
                string stringSubscription = "static";
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj,
                            OracleTraceClassName.OracleONSNotificationManager, OracleTraceFuncName.RegisterForNotification, TraceObj,
                                string.Format("(SHARD) (string.type={0}) (subscription.string={1})", stringSubscription, stringType));
                }

                return stringType;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit,
                        OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.GetEventTypeForNotification, TraceObj);
                }
            }
        }

        /// <summary>
        /// Expects a Notification; a wrong type fails at the cast inside the inner try and is
        /// dropped like any other parse error.
        /// </summary>
        protected override void HandleEvent(object notification)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry,
                    OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.HandleEvent, TraceObj);
            }

            try
            {
                // A null notification returns at once, but the finally block still writes the exit
                // trace.
                if (notification == null) return;

                try
                {
                    // The body arrives as signed bytes; each is cast to byte, keeping the bit
                    // pattern, so the converter below sees raw bytes.
                    byte[] byteMessage = Array.ConvertAll<sbyte, byte>(((Notification)notification).body(), (a) => (byte)a);

                    // The whole byte array is turned into one string through the converter from
                    // Conv.GetInstance before any parsing.
                    string message = Conv.GetInstance(871).
                                        ConvertBytesToString(byteMessage, 0, byteMessage.Length, null, true);

                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.RLB,
                            OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.HandleEvent, TraceObj, message);
                    }

                    // Keys are added with Add, so a key that appears twice in one message throws,
                    // lands in the catch below and drops the whole notification.
                    Hashtable eventData = new Hashtable();

                    // Parse notification
                    // The message string has the following format:
                    // "VERSION=<n.n>
                    // [DATABASE=<dbunique-name>]
                    // [DATABASE_DOMAIN=<database-domain-name>]
                    // [INSTANCE=<instname>]
                    // [EVENT_TYPE=SHARDCHUNK/GLOBAL_SERVICES_CHUNK]
                    // [STATUS=STOP/START/ABORT/RESTART/SUSPEND/RESUME/UP/DOWN/DOWN_IMMEDIATE]
                    //      CHUNK_MOVE 
                    //      CHUNK_TOOLONG
                    //      CHUNK_SPLIT
                    //      CHUNK_MOVE_DONE
                    //      CHUNK_MOVE_IN
                    //      CHUNK_MOVE_OUT
                    // [CHUNK=<chunk-id>]
                    // [NEWCHUNK=<new-chunk-id>]
                    // [TOCHUNK=<to-chunk-id>]
                    // [TIMESTAMP=<yyyy-mm-dd hh:mi:ss>]
                    // [TIMEZONE=<time-zone>]
                    // [PRIORITY=LOW/MEDIUM/HIGH]
                    // [HASH=<calculated-hashvalue>]
                    // [KEYS=(BEGIN=<chunk_begin_key_clob> END=<chunk_end_key_clob>)]
                    // [SPLITVALUE=(k1,k2...,kn)]
                    // [low=<count>]
                    // [high=<count>]

                    message = message.Trim();
                    // The body is split on spaces and tabs only, so every value must be a single
                    // token. The exceptions are timestamp and keys, which are handled below.
                    string[] eventArr = message.Split(new char[] { ' ', '\t' });
                    string val;

                    // The index i can advance inside the body, since keys and timestamp values
                    // consume following tokens.
                    for (int i = 0; i < eventArr.Length; i++)
                    {
                        val = eventArr[i].Trim();
                        if (!string.IsNullOrEmpty(val))
                        {
                            // A token without '=' gives -1 here, Substring then throws, and the
                            // notification is dropped.
                            int indexEquals = val.IndexOf('=');
                            // Keys are lowercased so the lookups further down use lowercase names,
                            // e.g. "EVENT_TYPE" becomes "event_type".
                            string key = val.Substring(0, indexEquals).ToLower();

                            // The keys value holds a space between its parts, so tokens are
                            // joined back until the closing parenthesis, and the BEGIN and END
                            // labels give way to a comma, so "KEYS=(BEGIN=b END=e)" gives ["b","e"].
                            if (string.Compare(key, "keys", true) == 0)
                            {
                                // Stops when a token ends with ")" or the tokens run out; a keys
                                // value that never closes just takes the rest of the message.
                                while (!val.EndsWith(")") && i + 1 < eventArr.Length)
                                {
                                    val = val + " " + eventArr[++i].Trim();
                                }
                                val = val.Replace("(BEGIN=", "(").Replace(" END=", ",");
                            }

                            // indexEquals still points at the first '=' after the keys rewrite,
                            // because the text before it is unchanged.
                            object value;
                            if ((string.Compare(key, "keys", true) == 0)  ||
                                (string.Compare(key, "splitvalue", true) == 0))
                            {
                                // Strips "=(" and the trailing ")" and splits on commas, e.g.
                                // "SPLITVALUE=(k1,k2)" has indexEquals 10, so Substring(12, 18 -
                                // 13) gives "k1,k2" and then ["k1","k2"].
                                value = val.Substring(indexEquals + 2, val.Length - indexEquals - 3).Split(',');
                            }
                            else
                            {
                                // Plain value after the first '=', e.g. "CHUNK=12" gives "12".
                                value = val.Substring(indexEquals + 1, val.Length - indexEquals - 1);
                                
                                //get the timestamp value if it exists
                                if (string.Compare(key, "timestamp", true) == 0)
                                {
                                    // The timestamp's time part is the next token, appended after
                                    // a space; if timestamp is the last token this index fails and
                                    // the notification is dropped.
                                    value = value + " " + eventArr[++i];
                                }
                            }

                            eventData.Add(key, value);
                        }
                    }

                    // A missing version key makes ToString throw on null, which drops the
                    // notification; a value that does not parse leaves version at 0 and processing
                    // continues.
                    float version = 0;
                    float.TryParse(eventData["version"].ToString(), out version);
                    // Only messages below version 2 are dispatched, e.g. "VERSION=1.0" continues
                    // and "VERSION=2.0" returns here.
                    if (version >= 2)
                    {
                        return;
                    }

                    // Each scalar field is lowercased and defaults to an empty string when its key
                    // was absent.
                    string eventType = (eventData["event_type"] != null ? (eventData["event_type"]).ToString().ToLowerInvariant() : string.Empty);
                    string chunk = (eventData["chunk"] != null ? (eventData["chunk"]).ToString().ToLowerInvariant() : string.Empty);
                    string newChunk = (eventData["newchunk"] != null ? (eventData["newchunk"]).ToString().ToLowerInvariant() : string.Empty);
                    string toChunk = (eventData["tochunk"] != null ? (eventData["tochunk"]).ToString().ToLowerInvariant() : string.Empty);
                    string instance = (eventData["instance"] != null ? (eventData["instance"]).ToString().ToLowerInvariant() : string.Empty);
                    string database = (eventData["database"] != null ? (eventData["database"]).ToString().ToLowerInvariant() : string.Empty);
                    string domain = (eventData["db_domain"] != null ? (eventData["db_domain"]).ToString().ToLowerInvariant() : string.Empty);
                    string timestamp = (eventData["timestamp"] != null ? (eventData["timestamp"]).ToString().ToLowerInvariant() : string.Empty);
                    string timezone = (eventData["timezone"] != null ? (eventData["timezone"]).ToString().ToLowerInvariant() : string.Empty);
                    string priority = (eventData["priority"] != null ? (eventData["priority"]).ToString().ToLowerInvariant() : string.Empty);
                    string hash = (eventData["hash"] != null ? (eventData["hash"]).ToString().ToLowerInvariant() : string.Empty);
                    string status = (eventData["status"] != null ? (eventData["status"]).ToString().ToLowerInvariant() : string.Empty);
                    // Keys and split values stay as arrays, are not lowercased, and are null when
                    // absent.
                    string[] keys = (eventData["keys"] != null ? (string[])eventData["keys"] : null);
                    string[] splitValue = (eventData["splitvalue"] != null ? (string[])eventData["splitvalue"] : null);
                    string low = (eventData["low"] != null ? (eventData["low"]).ToString().ToLowerInvariant() : string.Empty);
                    string high = (eventData["high"] != null ? (eventData["high"]).ToString().ToLowerInvariant() : string.Empty);

                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.HA,
                            OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.HandleEvent, TraceObj,
                            ("Event=" + eventType +
                            ";Chunk=" + chunk +
                            ";newchunk=" + newChunk +
                            ";tochunk=" + toChunk +
                            ";Instance=" + instance +
                            ";Database=" + database +
                            ";Database domain=" + domain +
                            ";Status=" + status +
                            ";TimeStamp=" + timestamp +
                            ";TimeZone=" + timezone +
                            ";Priority=" + priority +
                            ";Hash=" + hash +
                            ";Keys=" + StringArrayToString(keys) +
                            ";Splitvalue=" + StringArrayToString(splitValue) +
                            ";low=" + low +
                            ";high=" + high +
                            "\n"));
                    }

                    // Reached only after the whole message parsed and the version check passed;
                    // exceptions from the pool manager are also caught below.
                    OraclePoolManager.ProcessChunkMoveEvent(new OracleChunkEventArgs(eventType, chunk, instance, 
                                                                                        database, domain, 
                                                                                        status, newChunk, toChunk, 
                                                                                        hash, priority, keys, splitValue, 
                                                                                        timestamp, timezone, low, high, TraceObj));
                }
                catch (Exception ex)
                {
                    // Any failure is only traced, never rethrown, so one malformed notification
                    // does not stop delivery of later ones.
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error,
                            OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.HandleEvent, TraceObj,
                                    "OracleShardChunkMoveNotificationManager::HandleEvent() failed. - " + ex.Message);
                    }
                    return;
                }
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit,
                        OracleTraceClassName.OracleChunkNotificationManager, OracleTraceFuncName.HandleEvent, TraceObj);
                }
            }
        }

        /// <summary>
        /// Formats an array for the trace line, e.g. ["b","e"] gives "[b,e]"; null or empty gives
        /// an empty string.
        /// </summary>
        private static string StringArrayToString(string[] strArray)
        {
            string result = string.Empty;
            if (strArray != null && strArray.Length != 0)
            {
                result = "[";
                for (int i = 0; i < strArray.Length; i++)
                {
                    result = result + strArray[i];
                    if (i != strArray.Length - 1)
                    {
                        result = result + ",";
                    }
                }
                result += "]";
            }
            return result;
        }
    }
}
