/*
 * Keeps a process-wide table of named counters, one per constant in CounterNames. The server and
 * its clients update these counters through static calls, and MakeReport turns them into strings.
 * Counters fed through Accumulate report averages, and the others report their raw sum.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELDERO.Network.Server
{
    public class Counter102
    {
        static Dictionary<string, Counter> counterTable;

        /// <summary>
        /// Reads every public field of CounterNames by reflection, so each constant's value becomes
        /// a key; any other key later throws from the dictionary lookup.
        /// </summary>
        static Counter102()
        {
            counterTable = new Dictionary<string, Counter>();

            var counterNames = typeof(CounterNames).GetFields();
            foreach (var info in counterNames)
            {
                var key = (string)info.GetValue(null);
                AddCounter(key);
            }
        }

        public static Dictionary<string, string> MakeReport()
        {
            var results = new Dictionary<string, string>();

            foreach (var key in counterTable.Keys)
            {
                var counter = counterTable[key];
                // A nonzero count marks an averaged counter. Reading average here also resets it,
                // so each report covers the time since the previous report or GetAverage call.
                if (counter.count > 0)
                {
                    results[key] = counter.average.ToString("0.00");
                }
                else
                {
                    results[key] = counter.sum.ToString();
                }
            }

            // Adds the current local time in ticks, so readers can tell consecutive reports apart
            // and space them.
            results["NowTick"] = DateTime.Now.Ticks.ToString();

            return results;
        }

        public static void AddCounter(string key)
        {
            counterTable[key] = new Counter();
        }

        public static void Accumulate(string key, long value)
        {
            // Locks the same Counter instance that the average getter locks, so a read never sees
            // a sum without its matching count.
            lock (counterTable[key])
            {
                Interlocked.Add(ref counterTable[key].sum, value);
                Interlocked.Increment(ref counterTable[key].count);
            }
        }

        public static void Increment(string key)
        {
            Interlocked.Increment(ref counterTable[key].sum);
        }

        public static void Add(string key, long value)
        {
            Interlocked.Add(ref counterTable[key].sum, value);
        }

        public static void Set(string key, long value)
        {
            // Overwrites the sum, for gauge values such as the queue lengths the server sets on
            // each housekeeping pass.
            counterTable[key].sum = value;
        }

        public static long GetValue(string key)
        {
            return counterTable[key].sum;
        }

        public static double GetAverage(string key)
        {
            return counterTable[key].average;
        }

    }
}
