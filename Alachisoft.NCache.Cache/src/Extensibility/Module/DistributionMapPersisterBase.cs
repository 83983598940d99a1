/*
 * Stores a module distribution map as JSON through PersistenceModuleJsonFormatter. Writes go to a
 * temporary file that then replaces the saved one, and loads tolerate a missing file. Helpers turn
 * Hashtables, including Hashtables of ArrayLists, into generic dictionaries that can be
 * serialized. Derived classes must set PersistedFilePath before any of these run.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class DistributionMapPersisterBase
    {
        /// <summary>
        /// DistributionMapPersister appends this to the cache name, so a cache named "demo" is
        /// stored as demo.modulemap.
        /// </summary>
        protected const string FILE_EXTENSION = ".modulemap";

        private string _persistedFilePath;

        /// <summary>
        /// Per-instance lock taken only by RemovePersistedMap.
        /// </summary>
        private object _lock = new object();
        public DistributionMapPersisterBase() { }

        public bool Exists
        {
            get { return IsExists(); }
        }

        public string PersistedFilePath
        {
            get { return _persistedFilePath; }
            set { _persistedFilePath = value; }
        }

        public void RemovePersistedMap()
        {
            lock (_lock)
            {
                // File.Delete does nothing when the file is absent, but throws if its directory is
                // missing.
                File.Delete(PersistedFilePath);
            }
        }

        /// <summary>
        /// Null input yields null. Keys and values are cast to K and V, so a mismatched type throws
        /// InvalidCastException.
        /// </summary>
        protected Dictionary<K, V> HashtableToDictionary<K, V>(Hashtable table)
        {
            if (table == null)
                return null;
            Dictionary<K, V> dict = new Dictionary<K, V>();
            
            foreach (object key in table.Keys)
            {
                if (!dict.ContainsKey((K)key))
                    dict.Add((K)key, (V)table[key]);
            }
            return dict;
        }

        protected Dictionary<K, List<V>> HashtableArrayListToDictionary<K, V>(Hashtable table)
        {

            if (table == null)
                return null;
            Dictionary<K, List<V>> dict = new Dictionary<K, List<V>>();
            foreach (object key in table.Keys)
            {
                // Each value must be an ArrayList whose elements all cast to V.
                if (!dict.ContainsKey((K)key))
                    dict.Add((K)key, ((ArrayList)table[key]).Cast<V>().ToList());
            }
            return dict;
        }

        /// <summary>
        /// Keys are converted with ToString, so non-string keys such as addresses become strings.
        /// If two keys give the same string, only the first enumerated is kept. Each value must be
        /// an ArrayList.
        /// </summary>
        protected Dictionary<string, List<V>> HashtableArrayListToDictionary<V>(Hashtable table)
        {

            if (table == null)
                return null;
            Dictionary<string, List<V>> dict = new Dictionary<string, List<V>>();
            foreach (object key in table.Keys)
            {
                if (!dict.ContainsKey(key.ToString()))
                    dict.Add(key.ToString(), ((ArrayList)table[key]).Cast<V>().ToList());
            }
            return dict;
        }

        private bool IsExists()
        {
            return File.Exists(PersistedFilePath);
        }

        /// <summary>
        /// Returns default(T) both when the file is missing and when it is empty, so callers must
        /// handle a null result.
        /// </summary>
        protected T Load<T>(string filePath)
        {
            T result = default(T);
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(json))
                {
                    return result;
                }
                result = PersistenceModuleJsonFormatter.DeserializeObject<T>(json);
            }

            return result;
        }


        /// <summary>
        /// Writes the JSON to PersistedFilePath plus ".tmp", then deletes the old file and moves
        /// the temporary one into place, since File.Move throws when the destination exists.
        /// FileMode.Create truncates any leftover temporary file. A failure at any step throws
        /// rather than returning false.
        /// </summary>
        protected bool StoreOrOverWrite<T>(T distributioninfo)
        {
            bool isStored = false;
            FileStream fsWriter = null;
            string tempPersistedFilePath = PersistedFilePath + ".tmp";
            fsWriter = new FileStream(tempPersistedFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using (StreamWriter fileWriter = new StreamWriter(fsWriter))
            {
                string json = PersistenceModuleJsonFormatter.SerializeObject(distributioninfo);
                fileWriter.Write(string.Empty);
                fileWriter.Write(json);
                fileWriter.Flush();
                fileWriter.Close();

                if (System.IO.File.Exists(PersistedFilePath))
                {
                    File.Delete(PersistedFilePath);
                }
                File.Move(tempPersistedFilePath, PersistedFilePath);

                isStored = true;
            }
            if (fsWriter != null)
            {
                fsWriter.Close();
                fsWriter.Dispose();
            }

            return isStored;
        }
    }

}
