/*
 * Wraps a System.Diagnostics.Metrics observable instrument whose callback reports one measurement
 * per key, tagged "Instance" with that key. Values come either from an optional provider delegate
 * or from CounterData totals registered with AddCounterLevel and changed by Increment, IncrementBy
 * and Decrement. Levels must be added before they are changed, because updates index the
 * dictionary directly and an unknown name throws KeyNotFoundException. Adding levels and reading
 * them for measurements share one lock, while counter updates use Interlocked.
 */
using System;
using System.Diagnostics.Metrics;
using System.Collections.Generic;

namespace Oracle.ManagedDataAccess.Client
{
  internal class OracleMetricsInstrument
  {
    readonly ObservableInstrument<long> m_instrument;
    /// <summary>
    /// When set, GetMeasurements reports only this delegate's values and ignores counterLevels.
    /// </summary>
    Func<IDictionary<string, long>>? m_valuesProvider;
    Dictionary<string, CounterData> counterLevels = new();
    private object lockObject = new();

    public OracleMetricsInstrument(string name, Meter meter, CounterType counterType, string? description = null, Func<IDictionary<string, long>>? valuesProvider = null)
    {
      if(valuesProvider != null)
      {
        m_valuesProvider = valuesProvider;
      }

      // A per-second rate rises and falls, so it is a gauge; raw totals produce an observable counter.
      if(counterType == CounterType.RatePerSecond)
      {
        m_instrument = meter.CreateObservableGauge(name,
                                                  GetMeasurements,
                                                  null,
                                                  null);
      }
      else 
      {
        m_instrument= meter.CreateObservableCounter(name,
                                                  GetMeasurements,
                                                  null,
                                                  null);
      }
    }

    public bool Enabled
    {
      get
      {
        // Reports whether any listener is subscribed to the underlying instrument.
        return m_instrument.Enabled;
      }
    }

    public void AddCounterLevel(string levelName)
    {
      // The unlocked check skips locking for existing names, and the second check inside the lock
      // keeps two threads from adding the same name, so duplicates are ignored.
      if(counterLevels.ContainsKey(levelName)) {
        return;
      }
      lock(lockObject)
      {
        if(!counterLevels.ContainsKey(levelName)) {
          counterLevels.Add(levelName, new CounterData());
        }
      }
    }

    public bool DoesLevelExists(String levelName) {
      return counterLevels.ContainsKey(levelName);
    }

    public void Increment(params string[] levels)
    {
      // Increment("a", "b") raises both levels by one; if "b" is unregistered it throws after "a"
      // has already changed.
      foreach(string l in levels) {
        counterLevels[l].Increment();
      }
    }

    public void IncrementBy(string level, int value) {
      counterLevels[level].IncrementBy(value);
    }

    public void Decrement(params string[] levels)
    {
      foreach(string l in levels) {
        counterLevels[l].Decrement();
      }
    }

    IEnumerable<Measurement<long>> GetMeasurements()
    {
      List<Measurement<long>> measurements = new List<Measurement<long>>();

      if (m_valuesProvider != null)
      {
        var dictionary = m_valuesProvider();
        foreach(KeyValuePair<string, long> item in dictionary) {
          measurements.Add(new Measurement<long>(item.Value, new KeyValuePair<string, object?>("Instance", item.Key)));
        }
      }
      else
      {
        // Holding the lock keeps a concurrent AddCounterLevel from altering the dictionary during
        // enumeration.
        lock(lockObject)
        {
          foreach(KeyValuePair<string, CounterData> item in counterLevels) {
            measurements.Add(new Measurement<long>(item.Value.Value, new KeyValuePair<string, object?>("Instance", item.Key)));
          }
        }
      }
      return measurements;
    }
  }

  internal class CounterData
  {
    /// <summary>
    /// Changed only through Interlocked calls, so concurrent updates to one level are not lost.
    /// </summary>
    long m_counter;

    public CounterData(long value = 0)
    {
      m_counter = value;
    }

    public long Value
    {
      get
      {
        return m_counter;
      }
    }

    public void Increment()
    {
      System.Threading.Interlocked.Increment(ref m_counter);
    }

    public void IncrementBy(int value) {
      System.Threading.Interlocked.Add(ref m_counter, value);
    }

    public void Decrement()
    {
      System.Threading.Interlocked.Decrement(ref m_counter);
    }
  }
}
