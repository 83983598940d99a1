/*
 * Wraps a Mongo find query and turns it into either a dictionary or a reader. Both run the query
 * again on every call, since enumerating an IFindFluent executes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;

namespace Alachisoft.NCache.PersistenceProviders.Mongo
{
    internal class MongoDataset : IDisposable
    {
        private readonly IFindFluent<MongoItem, MongoItem> _dataset;

        public Dictionary<string, string> Dataset
        {
            get
            {
                // A key that appears twice makes ToDictionary throw.
                return _dataset.ToEnumerable().ToDictionary(x => x.Key, x => x.Value);
            }
        }

        public MongoDataset(IFindFluent<MongoItem, MongoItem> dataset)
        {
            _dataset = dataset;
        }

        public void Dispose()
        {
        }

        public Runtime.DataPersistence.IDataReader<string, string> GetDataReader()
        {
            return new MongoDataReader(_dataset.ToEnumerable());
        }
    }
}
