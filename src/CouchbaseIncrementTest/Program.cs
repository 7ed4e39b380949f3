/*
 * Checks a Couchbase counter for duplicate values under concurrent increments. The test resets one
 * key, then runs 1000 iterations on up to 8 threads. Each iteration retries Increment until it
 * succeeds and collects the returned value. Finally it compares the total count with the distinct
 * count. CBClient.Init must run before the bucket is opened, because it creates the shared
 * cluster.
 */
using Couchbase;
using Couchbase.Core;
using Couchbase.Management;
using Shared.DB;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CouchbaseIncrementTest
{
    class Program
    {
        static void Main(string[] args)
        {
            Shared.DB.CBClient.Init();

            var Results = new ConcurrentBag<ulong>();
            using (var bucket = Shared.DB.CBClient.Instance.OpenBucket("default"))
            {
                // Deleting the key first means the counter restarts rather than continuing from an
                // earlier run's value.
                bucket.Remove("xxx");

                var options = new ParallelOptions { MaxDegreeOfParallelism = 8 };
                Parallel.For(0, 1000, options, i =>
                {
                    // Failed increments are logged and retried, so each of the 1000 iterations
                    // adds exactly one value.
                    while (true)
                    {
                        var got = bucket.Increment("xxx");
                        if (got.Success)
                        {
                            // This check and the Add below are separate steps, so a duplicate
                            // added by another thread at the same time may not print here; the
                            // grouping after the loop still catches it.
                            if (Results.Contains(got.Value))
                            {
                                Console.WriteLine("Cas: {0} Value: {1}", got.Cas, got.Value);
                            }
                            Results.Add(got.Value);
                            break;
                        }
                        else
                        {
                            Console.WriteLine(i + " " + got.Message);
                        }
                    }
                });
                // This performs one more increment, so the printed value is one step past the last
                // value collected.
                Console.WriteLine("Last value: {0}", bucket.Increment("xxx").Value);
            }

            var distinctValues = Results.Distinct().ToList();

            // Counts distinct values returned more than once, not the number of extra copies.
            var doubles = Results.GroupBy(x => x)
                .Where(x => x.Count() > 1)
                .ToList();

            // Equal numbers here mean every increment returned a unique value.
            Console.WriteLine("ERROR: DOUBLES!!!="+distinctValues.Count + " GOT="+Results.Count);

            Console.WriteLine("WhichAreDoubles: {0}", doubles.Count());
            Console.WriteLine("Done");

            Console.ReadLine();
        }
    }
}
