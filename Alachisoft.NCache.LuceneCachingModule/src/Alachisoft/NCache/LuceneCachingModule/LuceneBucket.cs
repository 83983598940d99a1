/*
 * Collects, for one bucket id, an IndexBucket for each configured index that has data on disk, and
 * streams that data during state transfer. The constructor loads metadata, attaches per-index
 * writers, and builds the buckets into CurrentBucket. GetIndexData is called repeatedly. It sends
 * index file segments one index at a time, marking each DomIndex FullyTransffered as it finishes.
 * After all indexes are done, it sends each bucket's operation log until all are sent, then sets
 * FullyTransfered. LoadHashMap supplies the IndexMaps that LoadIndexesMap and
 * FinalizeBucketForIndex read; all use keys of index name followed directly by the config id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Lucene.Net.Index;
using Lucene.Net.Facet.Taxonomy.Directory;
using Alachisoft.NCache.Caching.Topologies.Local;

using Alachisoft.NCache.Common.Module.Dom;

using System.Timers;
using System.Collections.Concurrent;
using Alachisoft.NCache.Common.Logger;

using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common.Util;
using LuceneCachingModule;
using DomIndex = Alachisoft.NCache.Common.Module.Dom.Index;

namespace Alachisoft.NCache.LuceneCachingModule
{
	class LuceneBucket : IDisposable
	{
		/// <summary>
		/// Bucket id; it suffixes the "name-id" keys and directory names, and is the slot updated
		/// in each IndexMap.
		/// </summary>
		private int _id;

		/// <summary>
		/// Unique id of this chunk
		/// </summary>
		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}


		/// <summary>
		/// Synchronized table of IndexBucket objects keyed by their Id; lookups build the key as
		/// index name, "-" and bucket id, so index "docs" in bucket 7 is looked up as "docs-7".
		/// </summary>
		private Hashtable _indexesBucket = Hashtable.Synchronized(new Hashtable());
		public Hashtable CurrentBucket
		{
			get { return _indexesBucket; }
			set { _indexesBucket = value; }
		}

		/// <summary>
		/// Set only by GetIndexData, once no index is left and every operation log has been sent.
		/// </summary>
		public bool FullyTransfered { get; set; }

		private object _lock = new object();
		/// <summary>
		/// The 50 KB default (51,200 bytes) is replaced in the constructor by the configured module
		/// state transfer size and handed to every IndexBucket.
		/// </summary>
		private int _bufferSize = 1024 * 50;
		/// <summary>
		/// Null until LoadHashMap receives a non-null list; Dispose sets it back to null.
		/// </summary>
		private IndexMaps _indexMaps;
		/// <summary>
		/// Writers by index name, filled before GetBucketData runs so new buckets can be given the
		/// writer of their index.
		/// </summary>
		private IDictionary<String, SurrogateIndexWriter> _writers = new Dictionary<String, SurrogateIndexWriter>();
		private IDictionary<String, SurrogateDirectoryTaxonomyWriter> _taxoWriters = new Dictionary<String, SurrogateDirectoryTaxonomyWriter>();
		/// <summary>
		/// Configured indexes from metadata; their FullyTransffered flags decide which index
		/// GetIndexData serves next.
		/// </summary>
		private DomIndex[] _indices;
		private LuceneServerObjectManager _serverObjectManager;
		private ILogger _ncacheLog;
		string indexDataPath;
		StateTransferManager _maanger;

		/// <summary>
		/// Initializes a new instance of the <see cref="LuceneBucket"/> class.
		/// </summary>
		/// <param name="id">The id.</param>
		public LuceneBucket(StateTransferManager manager, int id, LuceneServerObjectManager luceneServerObjectManager, ILogger logger, string indexPath)
		{
			_id = id;
			_maanger = manager;
			_serverObjectManager = luceneServerObjectManager;
			_ncacheLog = logger;
			_bufferSize = ServiceConfiguration.ModuleStateTransferBufferSize;
			indexDataPath = indexPath;
			// Runs last because loading uses the manager, logger, path, buffer size and id
			// assigned above.
			LoadIndexBucketData(_serverObjectManager.MetaDataMgr);
		}

		#region Async Opration

			/// <summary>
			/// The chunck describes what the receiver last got (index, file, position, whether that
			/// file was complete). A result of true means the bucket is finished; false means the
			/// caller should ask again.
			/// </summary>
			internal StateTxfrInfo GetIndexData( Alachisoft.NCache.Extensibility.Module.Chunck chunck, Stream stream)
			{
				try
				{
					IndexBucket indexBucket;

					string nextIndexName = null;
					if (_indices != null && _indices.Length > 0)
					{
						nextIndexName = GetBestCandidateIndexName(chunck?.IndexName);
					}
					else
					{
						// No configured indexes means there is nothing to send for this bucket.
						return new StateTxfrInfo(true);
					}
					if (nextIndexName != null)
					{
						indexBucket = GetMappedIndexBucket(nextIndexName);
						if (indexBucket != null)
						{
							// A bucket is prepared only until it is sealed, using the manager's
							// move-data setting.
							if (!indexBucket.Sealed)
							{
								indexBucket.Prepare(_maanger._moveData);
							}

							// A null segment means this index has no more files to send from this
							// bucket.
							Segment segment = indexBucket.GetIndexFile(chunck?.FileName, chunck.FullyReceieved);

							if (segment != null)
							{
								// A segment from a different file starts at the beginning rather
								// than at the last file's offset.
								if (chunck.FileName != segment.FileName)
								{
									chunck.Position = 0;
								}
							
								return segment.TransferSegment(indexBucket.Index.Name,  chunck.Position, stream);
							}
							else
							{
								// The served index is always the first one not yet done, so
								// earlier ones are already flagged. With indexes A, B and C and B
								// finishing, B is marked and C returns false. If C is done too,
								// the loop ends and false is returned below, so the next call
								// reaches the operation-log stage.
								foreach (DomIndex index in _indices)
								{
									if (index.Name == nextIndexName)
									{
										index.FullyTransffered = true;
										indexBucket.StopLoggingOperations();
										indexBucket.Dispose();
									}
									if (!index.FullyTransffered)
									{
										return new StateTxfrInfo(false);
									}
								}
							}
						}
						else {
							// This bucket holds nothing of that index: the next index follows.
							foreach (DomIndex index in _indices)
								if (index.Name == nextIndexName) index.FullyTransffered = true;
							return new StateTxfrInfo(false);
						}
					}

					else
					{
						// Operation logs are sent one bucket per call until every bucket reports
						// its log as sent.
						if (!SendAllOpLogged())
						{
							return SendTransactionalLog(stream);
						}
						// To indicate that this chunk is fully transfered.
						FullyTransfered = true;
						return new StateTxfrInfo(true);
					}
				}
				catch (Exception )
				{
					throw;
				}


				return new StateTxfrInfo(false);

			}

			#endregion

		#region Helper Methodes

		/// <summary>
		/// Every branch picks the first index not yet FullyTransffered, whatever name is requested.
		/// For [A done, B, C] with "C" requested, the result is B. Null means all indexes are done.
		/// </summary>
		private string GetBestCandidateIndexName(string requestedIndexName = null)
		{
				string bestCandidateIndexName = null;
				try
				{
					lock (_indices.SyncRoot)
					{
						IEnumerator ie = _indices.GetEnumerator();
						while (ie.MoveNext())
						{
							DomIndex index = (DomIndex)ie.Current;

							if (string.IsNullOrEmpty(requestedIndexName) && !index.FullyTransffered)
							{
								bestCandidateIndexName = index.Name;
								break;
							}

							if (index.Name.Equals(requestedIndexName) && !index.FullyTransffered)
							{
								bestCandidateIndexName = index.Name;
								break;
							}
							else if (index.Name != requestedIndexName && !index.FullyTransffered)
							{
								bestCandidateIndexName = index.Name;
								break;
							}
						}
					}
				}
				catch (Exception )
				{
					throw;
				}
				return bestCandidateIndexName;
		}
		/// <summary>
		/// Returns null for an empty name, a null table, or when this bucket holds no data for the
		/// index.
		/// </summary>
		private IndexBucket GetMappedIndexBucket(string indexName)
		{
			if(_indexesBucket != null)
			{
				if (string.IsNullOrEmpty(indexName))
					return null;

				lock (_indexesBucket.SyncRoot)
				{
					string key = indexName + "-" + _id.ToString();

					if (_indexesBucket.ContainsKey(key))
						return (IndexBucket)_indexesBucket[key];
				}
			}
			
			
			return null;
		}
		#endregion

		#region Stop The World
		
		/// <summary>
		/// Sends the transactional log.
		/// </summary>
		/// <param name="stream">The stream the log is written to.</param>
		/// <returns></returns>
		internal StateTxfrInfo SendTransactionalLog(Stream stream)
		{
			if (_ncacheLog.IsInfoEnabled)
            {

				_ncacheLog.Info("Module Name : Lucene  SendTransactionalLogSend Transactional Log");

            }
			// This false result is never returned: every path through the block returns or throws.
			StateTxfrInfo info = new StateTxfrInfo(false);
			
			try
			{
				lock (_indexesBucket.SyncRoot)
				{
					

					// Each bucket's log is taken and its lock info removed. The first bucket with
					// a non-null log is returned; buckets without one have their index map
					// finalized and the loop moves on.
					IDictionaryEnumerator ide = _indexesBucket.GetEnumerator();
					while (ide.MoveNext())
					{
						IndexBucket indexBucket = (IndexBucket)ide.Value;
						
						ArrayList oplog = indexBucket.GetOperationLog();
						
						indexBucket.RemoveLockInfo();
						
						if (oplog == null)
						{
							FinalizeBucketForIndex(indexBucket);
						}
						else
						{
							// The log is keyed by the IndexBucket Id so the receiver can match
							// operations to their bucket.
							HashVector data = new HashVector();
							data[indexBucket.Id] = oplog;

							// False keeps the transfer going; the count is the number of logged
							// operations.
							return new StateTxfrInfo(data, false, oplog.Count, stream, DataType.OPERATION);
						}
					}
				}
			}
			catch (Exception e)
			{
                _ncacheLog.Error("Module Name : LuceneNet4.8 ", "SendTransactionalLog  Error Stack Trace : " + e.StackTrace.ToString());
                throw e;
			}

			// Reached only when no bucket had a log left.
			return new StateTxfrInfo(true);

		}


		/// <summary>
		/// Finalize the bucket for given index.
		/// </summary>
		/// <param name="indexBucket">The index bucket to finalize.</param>
		/// <returns></returns>
		internal bool FinalizeBucketForIndex(IndexBucket indexBucket)
		{
			try
			{
				lock (_lock)
				{
					IndexMap indexMap = null;
					string key = indexBucket.Index.Name + _serverObjectManager.CacheContext.CacheConfig.ConfigID;

					if (_indexMaps[key] != null)
					{
						indexMap = _indexMaps[key];
					}

					if (indexMap != null)
					{
						indexMap.UpdateMap(_id, indexBucket.Status);
						_indexMaps.PersistIndexMap(_serverObjectManager.MetaDataMgr.IndexPath, key);
					}
				}
			}
			catch (Exception )
			{
				throw;
			}
			return true; ;
		}

		/// <summary>
		/// Uses the same key as FinalizeBucketForIndex, but removes the persisted map after
		/// updating it.
		/// </summary>
		internal void RemoveIndexMap(IndexBucket indexBucket)
		{
			try
			{
				lock (_lock)
				{
					IndexMap indexMap = null;
					string key = indexBucket.Index.Name + _serverObjectManager.CacheContext.CacheConfig.ConfigID;

					if (_indexMaps[key] != null)
					{
						indexMap = _indexMaps[key];
					}

					if (indexMap != null)
					{
						indexMap.UpdateMap(_id, indexBucket.Status);
						
						_indexMaps.RemoveIndexMap(_serverObjectManager.MetaDataMgr.IndexPath, key);

					}
				}
			}
			catch (Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Also true when the table is empty, since no bucket can report an unsent log.
		/// </summary>
		internal bool SendAllOpLogged()
		{
			try
			{
				lock (_indexesBucket.SyncRoot)
				{
					foreach (DictionaryEntry de in _indexesBucket)
					{
						IndexBucket indexBucket = (IndexBucket)de.Value;

						if (!indexBucket.SendAllOpLogged)
							return false;
					}
				}

				return true;
			}
			catch (Exception )
			{
				throw;
			}
		}

		#endregion

		#region Load indices from Dom.xml

		/// <summary>
		/// Loads the index map defined for the corraspondeing index it self.
		/// </summary>
		internal void LoadIndexesMap()
		{
			// Loads the persisted map for each configured index. Where none exists, it creates one
			// with a fresh GUID id and the module hash map installed, then stores it in
			// _indexMaps.
			try
			{

				if (_indices != null)
				{
					lock (_indices.SyncRoot)
					{

						IEnumerator ie = _indices.GetEnumerator();
						while (ie.MoveNext())
						{
							DomIndex index = (DomIndex)ie.Current;
							// Keyed and read from where FinalizeBucketForIndex and RemoveIndexMap
							// keep the map: the index name followed by the config id, in the
							// metadata index path.
							string key = index.Name + _serverObjectManager.CacheContext.CacheConfig.ConfigID;
							IndexMap indexMap = null;

							IndexMapPersister persister = new IndexMapPersister(_serverObjectManager.MetaDataMgr.IndexPath, key);

							indexMap = persister.LaodIndexMap();

							if (indexMap == null)
							{
								indexMap = new IndexMap(key, 1);
								indexMap.MapId = Guid.NewGuid().ToString(); ;
								indexMap.InstalledHashMap = _indexMaps.ModuleMap;
							}

							if (_indexMaps != null)
							{
								_indexMaps[key] = indexMap;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// A null list leaves any existing maps unchanged.
		/// </summary>
		internal void LoadHashMap(ArrayList hashmap)
		{
			if (hashmap != null)
			{
				_indexMaps = new IndexMaps(hashmap);
			}
		}

        /// <summary>
        /// Loads the index bucket data for specified bucket.
        /// </summary>
        /// <param name="metaDataManager">The meta data manager.</param>
        internal void LoadIndexBucketData(ModuleMetaDataManager metaDataManager)
		{
			try
			{

                // Metadata must be loaded before the configured indexes are read from it.
                metaDataManager.LoadMetaData();
				
                _indices = metaDataManager?.GetAllConfiguredIndexes();
              
				if (_indices != null && _indices.Length > 0)
				{
                   
					lock (_indices)
					{
						bool isMirrorRunning = _serverObjectManager.CacheContext.IsStartedAsMirror;
						// A mirror loads only indexes whose Type contains "replica"; otherwise
						// only those containing "main".
						string type = isMirrorRunning ? "replica" : "main";

						foreach (var index in _indices)
						{
							if (index.Type.Contains(type))
							{
								// Writers are loaded before GetBucketData so the new bucket can be
								// given them.
								LoadIndexWriters(index.Name);

								if (index.IsTaxonomy)
								{
									LoadTaxoWriters(index.Name);
								}

								IndexBucket indexBucket = GetBucketData(index);

								if (indexBucket != null)
								{
									AddIndexBucketData(indexBucket);
								}

								
							}
						}
                        
					}
				}
			}
			catch (Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Loads the taxonomy writers.
		/// </summary>
		private void LoadTaxoWriters(string name)
		{
			// The first writer stored for a name is kept; a null writer is not stored.
			if(_taxoWriters != null)
			{
				try
				{
					lock (_taxoWriters)
					{
						string indexName = name;

						SurrogateDirectoryTaxonomyWriter writer = _serverObjectManager.GetTaxoWriter(indexName);

						if (writer != null)
						{
							if (!_taxoWriters.ContainsKey(indexName))
							{
								_taxoWriters.Add(indexName, writer);
							}
						}
					}
				}
				catch (Exception )
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Removes the bucket data and disposes the writers.
		/// </summary>
		/// <param name="bucketId"></param>
		internal void RemoveWriter(int bucketId)
		{
			// Deletes the taxonomy writer and then the index writer of every bucket whose BucketId
			// matches; buckets stay in the table.
			try
			{
				if (_indexesBucket != null)
				{
					lock (_indexesBucket.SyncRoot)
					{
						IDictionaryEnumerator ide = _indexesBucket.GetEnumerator();

						while (ide.MoveNext())
						{
							IndexBucket indexBucket = (IndexBucket)ide.Value;

							if (indexBucket.BucketId == bucketId)
							{
								indexBucket.DeleteTaxoWriter();
								indexBucket.DeleteWriter();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				this._ncacheLog.Error("RemoveWriter".ToString(), " Stack Trace " + Environment.StackTrace);
				throw e;
			}
		}


		/// <summary>
		/// Removes the bucket data.
		/// </summary>
		/// <param name="bucketId"></param>
		internal void RemoveBucketData(int bucketId)
		{
			// Clears the contents of every bucket whose BucketId matches; the buckets stay in the
			// table.
			if (_indexesBucket != null)
			{
				lock (_indexesBucket.SyncRoot)
				{
					IDictionaryEnumerator ide = _indexesBucket.GetEnumerator();

					while (ide.MoveNext())
					{
						IndexBucket indexBucket = (IndexBucket)ide.Value;

						if (indexBucket.BucketId == bucketId)
						{
							indexBucket.RemoveAll();
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds the index bucket data in hashtable against index name and bucket id
		/// </summary>
		/// <param name="indexBucket"></param>
		internal void AddIndexBucketData(IndexBucket indexBucket)
		{
			try
			{
				// A bucket whose Id is already present is ignored, so the first one added wins.
				string key = indexBucket.Id;

				lock (_indexesBucket.SyncRoot)
				{
					if (!_indexesBucket.ContainsKey(key))
					{
						_indexesBucket.Add(key, indexBucket);
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Looks in the index's path under the data path for a directory named "name-id". If the
		/// directory is missing, it returns null, so that index gets no bucket here.
		/// </summary>
		private IndexBucket GetBucketData(DomIndex index)
		{
			try
			{
				IndexBucket ib = null;
                
				lock (_lock)
				{
					string indexName = index.Name + "-" + _id.ToString();
					string indexPath = Path.Combine(indexDataPath, index.Path, indexName);

				
					if (Directory.Exists(indexPath))
					{
						String[] files = Directory.GetFiles(indexPath, "*");

						ib = new IndexBucket(indexName, indexDataPath, index, _bufferSize, _id);

						if (_writers != null)
						{

							SurrogateIndexWriter w = null;
							if (_writers.ContainsKey(index.Name))
							{
								if (_writers.TryGetValue(index.Name, out w))
								{
									ib.SurrogateIndexWriter = w;
								}
							}
						}

						if (_taxoWriters != null)
						{
							SurrogateDirectoryTaxonomyWriter taxoWriter = null;
							if (_taxoWriters.TryGetValue(index.Name, out taxoWriter))
							{
								ib.SurrogateTaxoWriter = taxoWriter;
							}
						}

						// Buckets built from existing directories are marked completely recovered.
						ib.Status = (int)IndexRecovery.RecoveryStatus.COMPLETELY_RECOVERED;
					}
				}

				return ib;
			}
			catch (Exception)
			{
				throw;
			}
		}

		

		/// <summary>
		/// Loads the index writers.
		/// </summary>
		private void LoadIndexWriters(string name)
		{
			if(_writers != null)
			{
				try
				{
					lock (_writers)
					{
						string indexName = name;

						SurrogateIndexWriter writer = _serverObjectManager.GetWriter(indexName);

						if (writer != null)
						{
							if (!_writers.ContainsKey(indexName))
							{
								_writers.Add(indexName, writer);
							}
						}
					}
				}
				catch (Exception )
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Removes the index maps.
		/// </summary>
		internal void RemoveIndexMap()
		{
			// Deletes every file in the metadata index path whose full path contains "modulemap".
			String[] mapFiles = Directory.GetFiles(_serverObjectManager.MetaDataMgr.IndexPath);
			foreach (var item in mapFiles)
			{
				if (item.Contains("modulemap"))
				{
					if(File.Exists(item))
						File.Delete(item);
				}
			}
		}
		#endregion

		/// <summary>
		/// Each bucket has its lock info removed before disposal; the writer table is cleared and
		/// dropped.
		/// </summary>
		public void Dispose()
		{
			_indices = null;
			_indexMaps = null;
			
			if (_indexesBucket != null)
			{
				lock (_indexesBucket.SyncRoot)
				{
					IDictionaryEnumerator ide = _indexesBucket.GetEnumerator();
					while (ide.MoveNext())
					{
						IndexBucket indexBucket = (IndexBucket)ide.Value;
						indexBucket.RemoveLockInfo();
						indexBucket.Dispose();
					}
					_indexesBucket.Clear();
				}
			}
			if(_writers != null)
			{
				_writers.Clear();
			}
			
			_writers = null;
			
		}
		
	}
}
