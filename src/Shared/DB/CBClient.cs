/*
 * Holds one process-wide Couchbase Cluster for the program. Init builds that cluster against a
 * single server on localhost port 8091 and configures a "default" bucket without SSL, with a
 * connection pool of 5 to 10 connections. Instance stays null until Init runs or a caller assigns
 * it, so Init must come before any OpenBucket call.
 */
using Couchbase;
using Couchbase.Configuration.Client;
using System;
using Couchbase.Configuration.Server;
using Couchbase.Configuration.Server.Serialization;
using System.Collections.Generic;

namespace Shared.DB
{
    public static class CBClient 
    {
        public static Cluster Instance
        {
            get { return cluster; }
            set { cluster = value; }
        }

        private static Cluster cluster = null;

        /// <summary>
        /// Each call builds a new Cluster and replaces the current Instance; it always returns
        /// true.
        /// </summary>
        public static bool Init() 
        {
            Instance =  
                    new Cluster(new ClientConfiguration
                    {
                        Servers = new List<Uri>
                                    {
                                        new Uri("http://localhost:8091/pools/")
                                    },
                        BucketConfigs = new Dictionary<string, BucketConfiguration> 
                                        { 
                                            {"default", new BucketConfiguration { BucketName = "default", UseSsl = false, PoolConfiguration = new PoolConfiguration { MaxSize = 10, MinSize = 5 } } }
                                        }
                        });
            return true;
        }
    }
}
