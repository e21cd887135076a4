/*
 * Recycles OsonGeneratorState objects through a concurrent queue that is held only by weak
 * reference, so the garbage collector may reclaim the whole pool. GetState takes a pooled state if
 * one is queued and otherwise builds a new one bound to this pool and the given stream. PutState
 * hands a state back, creating and publishing a fresh queue when none exists or the old one was
 * collected. GetQueue resolves the weak reference and yields null in either of those cases.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using OracleInternal.Json.Sql;
using static System.Net.Mime.MediaTypeNames;

namespace OracleInternal.Json.Binary
{
    internal class OsonGeneratorStatePool
    {
        internal volatile WeakReference<ConcurrentQueue<OsonGeneratorState>> m_queue;

        internal OsonGeneratorState GetState(Stream outStream)
        {
            ConcurrentQueue<OsonGeneratorState> m_queue = GetQueue();
            OsonGeneratorState state = null;
            if (m_queue != null)
            {
                m_queue.TryDequeue(out state);
            }
            if (state == null)
            {
                state = new OsonGeneratorState(this, outStream);
            }
            return state;
        }

        internal void PutState(OsonGeneratorState state)
        {
            ConcurrentQueue<OsonGeneratorState> queue = GetQueue();
            if (queue == null)
            {
                queue = new ConcurrentQueue<OsonGeneratorState>();
                queue.Enqueue(state);
                m_queue = new WeakReference<ConcurrentQueue<OsonGeneratorState>>(queue);
            }
            else
            {
                queue.Enqueue(state);
            }
        }

        internal ConcurrentQueue<OsonGeneratorState> GetQueue()
        {
            ConcurrentQueue<OsonGeneratorState> m_queue = null;
            // Reads the volatile field once so the null check and TryGetTarget use the same
            // reference.
            WeakReference<ConcurrentQueue<OsonGeneratorState>> m_queueRef = this.m_queue;
            if (m_queueRef != null)
            {
                m_queueRef.TryGetTarget(out m_queue);
            }
            return m_queue;
        }
    }
}
