/*
 * Feeds the module's performance counters with Lucene index figures: how many indexes are
 * configured, how many documents they hold and how much disk they use. LoadLuceneCounters drives
 * all three in that order, logging any failure. Each figure counts only indexes whose Type is
 * "replica" when the cache started as a mirror, otherwise "main". The totals are handed to the
 * collection's Increment methods. Dispose does nothing.
 */
using Alachisoft.NCache.Extensibility.Module;
using System;

namespace Alachisoft.NCache.LuceneCachingModule
{
    internal class PerfCounterManager : IDisposable
    {
        //Context of the Cache.
        private CacheContext _cacheContext = null;
        private LuceneServerObjectManager _objectManager = null;

        public PerfCounterManager(CacheContext cacheContext, LuceneServerObjectManager objectManager)
        {
            _cacheContext = cacheContext;
	    _objectManager = objectManager;           
        }

        /// <summary>
        /// Sums the sizes of the matching indexes and passes the total on. It is skipped when there
        /// is no metadata manager.
        /// </summary>
        public void UpdateIndexSize()
        {
            if (_objectManager.MetaDataMgr != null)
            {
                try
                {
                    if (_cacheContext.IsStartedAsMirror)
                    {
                        _cacheContext.ModulePerfStatsColl.IncrementTotalIndexSize(GetTotalIndexSize("replica"));                       
                    }
                    else
                    {
                        _cacheContext.ModulePerfStatsColl.IncrementTotalIndexSize(GetTotalIndexSize("main"));                        
                    }
                }
                catch(Exception e)
                {
                    // Exceptions whose message contains this path text are dropped silently. All
                    // other exceptions are logged and not rethrown.
                    if (!e.Message.Contains("Could not find a part of the path"))
                        _cacheContext.NCacheLog.Error("LuceneCachingModule.UpdateIndexSize", e.ToString());

                }
            }
        }

        internal void LoadLuceneCounters()
        {
            try
            {
                // The mirror flag is passed so the count covers the right index set. If anything
                // here throws, the catch logs it and the documents and size updates are skipped.
                _cacheContext.ModulePerfStatsColl.IncrementIndexesCount(_objectManager.MetaDataMgr.GetAllConfiguredIndexesCount(_cacheContext.IsStartedAsMirror));
                UpdateTotalDocumentsCounter();
                UpdateIndexSize();
            }
            catch(Exception ex)
            {
	        _cacheContext.NCacheLog.Error("LuceneCachingModule.LoadLuceneCounters", ex.ToString());
            }
        }

        public void UpdateTotalDocumentsCounter()
        {
	    // With no index manager there are no writers to ask, so the counter is left untouched.
	    if (_objectManager.IndexMgr == null)
		return;

            if (_cacheContext.IsStartedAsMirror)            
            {
                _cacheContext.ModulePerfStatsColl.IncrementDocumentsCount(UpdateDocCount("replica", true));
            }
            else
            {
                _cacheContext.ModulePerfStatsColl.IncrementDocumentsCount(UpdateDocCount("main", true));
            }

        }

        /// <summary>
        /// Opens each configured index whose Type matches and adds the writer's
        /// GetTotalNumDocs(isDirty). Indexes without a writer add nothing, and a null list yields
        /// 0. Example: on a non-mirror with "main" indexes of 10 and 5 documents plus a "replica"
        /// index of 7, the result is 15.
        /// </summary>
        private long UpdateDocCount(string type,bool isDirty)
        {
                   Common.Module.Dom.Index[] indexList = _objectManager.MetaDataMgr.GetAllConfiguredIndexes();

                   if (indexList == null)
                       return 0;

                    long docsCount = 0;

                    for (int i = 0; i < indexList.Length; i = i + 1)
                    {
                        if (indexList[i].Type.Equals(type))
                        {
                        
                           Index index = _objectManager.IndexMgr.GetIndex(indexList[i].Name, null, true, _cacheContext.IsStartedAsMirror);

                            if (index.Writer != null)
                            { 
                                docsCount += index.Writer.GetTotalNumDocs(isDirty);                            
                            }                        
                        }
                    } 

                    return docsCount; 
        }

        /// <summary>
        /// Adds up MetaDataMgr.UpdateIndexSize for each index of the given type, and a null list
        /// yields 0. Example: two "main" indexes of 3 and 4 give 7 when type is "main".
        /// </summary>
        internal long GetTotalIndexSize(string type)
        {
            Common.Module.Dom.Index[] indexList = _objectManager.MetaDataMgr.GetAllConfiguredIndexes();
            if (indexList == null)
                return 0;
            long totalIndexSize = 0;

            foreach (Common.Module.Dom.Index index in indexList)
            {
                if (index.Type.Equals(type))
                {
                    totalIndexSize += _objectManager.MetaDataMgr.UpdateIndexSize(index.Name, _cacheContext.IsStartedAsMirror);
                }
            }

            return totalIndexSize;
        }


        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
