/*
 * Adapts event callbacks between the delegate types declared in this namespace and the delegate
 * types of Alachisoft.NCache.Client, in both directions. Each wrapper class holds one callback
 * from this namespace, and its Callback property hands out a Client delegate bound to the
 * wrapper's own handler method. When the Client side raises the event, that handler converts the
 * arguments (reasons, event args, node info, write-behind results) and forwards them to the held
 * callback. Each unwrapper class goes the other way: given a Client delegate that a wrapper handed
 * out, it reads the delegate's Target back as that wrapper and returns the original callback.
 * Unwrapping therefore works only on delegates produced by a wrapper's Callback property.
 */
using System;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Caching;

using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Web.Util;

namespace Alachisoft.NCache.Web.Caching
{
    /// <summary>
    /// Recovers the CacheItemUpdatedCallback of this namespace from a Client delegate that
    /// CacheItemUpdatedCallbackWrapper.Callback produced.
    /// </summary>
    class CacheItemUpdatedCallbackUnwrapper
    {
        /// <summary>
        /// Stays null when the constructor got a null delegate, so Callback then returns null
        /// instead of throwing.
        /// </summary>
        private CacheItemUpdatedCallbackWrapper _cacheItemUpdatedWrapper;

        internal CacheItemUpdatedCallbackUnwrapper(Alachisoft.NCache.Client.CacheItemUpdatedCallback callback)
        {
            // A delegate bound to an instance method has that instance as its Target. Here that
            // instance is the wrapper, so the cast recovers it. For a delegate bound to a static
            // method, Target is null and the cast yields null. Any other target type makes the
            // cast throw InvalidCastException.
            if (callback != null)
            {
                _cacheItemUpdatedWrapper = (CacheItemUpdatedCallbackWrapper)callback.Target;
            }
        }

        /// <summary>
        /// Returns the callback the wrapper was built with, cast from the untyped Delegate that
        /// WrappedDeleage exposes. Returns null when no wrapper was found.
        /// </summary>
        internal CacheItemUpdatedCallback Callback
        {
            get {
                if (_cacheItemUpdatedWrapper != null)
                {
                    return (CacheItemUpdatedCallback)_cacheItemUpdatedWrapper.WrappedDeleage; 
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Maps a Client QueryDataNotificationCallback back to the QueryDataNotificationCallback of
    /// this namespace held by a QueryDataNotificationCallbackWrapper. A null delegate leaves the
    /// field null.
    /// </summary>
    class QueryDataNotificationUnWrapper
    {
        private QueryDataNotificationCallbackWrapper _queryNotificationWrapper = null;

        internal QueryDataNotificationUnWrapper(Alachisoft.NCache.Client.QueryDataNotificationCallback callback)
        {
            if (callback!=null)
                _queryNotificationWrapper = (QueryDataNotificationCallbackWrapper)callback.Target;
        }

        /// <summary>
        /// Returns null for a null input delegate. Otherwise it returns the stored delegate cast to
        /// its original type.
        /// </summary>
        internal QueryDataNotificationCallback GetQueryDataNotificationCallback()
        {
            if (_queryNotificationWrapper == null) return null;
            return (QueryDataNotificationCallback)_queryNotificationWrapper.WrappedDeleage;
        }
    }
    /// <summary>
    /// Reverses MemberLeftWrapper. The Client delegate's Target must be the MemberLeftWrapper whose
    /// Callback produced it, or the cast in the constructor throws.
    /// </summary>
    class MemberLeftUnWrapper
    {
        private MemberLeftWrapper _memberLeftWrapper;

        internal MemberLeftUnWrapper(Alachisoft.NCache.Client.MemberLeftCallback callback)
        {
            if (callback != null)
            {
                _memberLeftWrapper = (MemberLeftWrapper)callback.Target;
            }
        }

        /// <summary>
        /// Null-safe: a null delegate passed to the constructor gives null here.
        /// </summary>
        internal MemberLeftCallback GetMemberLeftCallback()
        {
            if (_memberLeftWrapper == null)
                return null;
            return (MemberLeftCallback)_memberLeftWrapper.WrappedDeleage;
        }
    }
    /// <summary>
    /// Reverses MemberJoinedWrapper in the same way. The wrapper is found through the Target of the
    /// Client delegate its Callback property created.
    /// </summary>
    class MemberJoinedUnWrapper
    {
        private MemberJoinedWrapper _memberJoineedWrapper;

        internal MemberJoinedUnWrapper(Alachisoft.NCache.Client.MemberJoinedCallback callback)
        {
            if (callback != null)
            {
                _memberJoineedWrapper = (MemberJoinedWrapper)callback.Target;
            }
        }

        /// <summary>
        /// Returns null when the constructor got null. Otherwise it returns the
        /// MemberJoinedCallback given to the wrapper.
        /// </summary>
        internal MemberJoinedCallback GetMemberJoinedCallback()
        {
            if (_memberJoineedWrapper == null)
                return null;
            return (MemberJoinedCallback)_memberJoineedWrapper.WrappedDeleage;
        }
    }

    /// <summary>
    /// The added, updated and removed wrappers all hand out the same DataSourceModifiedCallBack
    /// type. This unwrapper therefore checks the target's type rather than casting blindly.
    /// </summary>
    class DataSourceItemsUpdatedUnWrapper
    {
        private DataSourceItemsUpdatedCallbackWrapper _DSUpdatedWrapper;

        internal DataSourceItemsUpdatedUnWrapper(DataSourceModifiedCallBack callback)
        {
            // Unlike the plain casts elsewhere, a non-matching target is ignored here. For
            // example, a delegate from DataSourceItemsAddedCallbackWrapper.Callback leaves
            // _DSUpdatedWrapper null, and Callback returns null instead of throwing
            // InvalidCastException.
            if (callback != null && callback.Target is DataSourceItemsUpdatedCallbackWrapper)
            {
                _DSUpdatedWrapper = (DataSourceItemsUpdatedCallbackWrapper)callback.Target;
            }
        }
        /// <summary>
        /// Returns the updated-items callback, or null when the given delegate came from another
        /// wrapper type or was null.
        /// </summary>
        internal DataSourceItemsUpdatedCallback Callback
        {
            get
            {
                if (_DSUpdatedWrapper != null)
                {
                    return (DataSourceItemsUpdatedCallback)_DSUpdatedWrapper.WrappedDeleage;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Counterpart for removed items. It accepts only delegates whose Target is a
    /// DataSourceItemsRemovedCallbackWrapper and leaves the field null for any other.
    /// </summary>
    class DataSourceItemsRemovedUnWrapper
    {
        private DataSourceItemsRemovedCallbackWrapper _DSRemoveedWrapper;

        internal DataSourceItemsRemovedUnWrapper(DataSourceModifiedCallBack callback)
        {
            if (callback != null && callback.Target is DataSourceItemsRemovedCallbackWrapper)
            {
                _DSRemoveedWrapper = (DataSourceItemsRemovedCallbackWrapper)callback.Target;
            }
        }
        /// <summary>
        /// Returns null unless the constructor matched a removed-items wrapper.
        /// </summary>
        internal DataSourceItemsRemovedCallback Callback
        {
            get
            {
                if (_DSRemoveedWrapper != null)
                {
                    return (DataSourceItemsRemovedCallback)_DSRemoveedWrapper.WrappedDeleage;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Counterpart for added items. The same type check lets one DataSourceModifiedCallBack be
    /// offered to all three data-source unwrappers, and only the matching one yields a callback.
    /// </summary>
    class DataSourceItemsAddedUnWrapper
    {
        private DataSourceItemsAddedCallbackWrapper _DSItemAddedWrapper;

        internal DataSourceItemsAddedUnWrapper(DataSourceModifiedCallBack callback)
        {
            if (callback != null && callback.Target is DataSourceItemsAddedCallbackWrapper)
            {
                _DSItemAddedWrapper = (DataSourceItemsAddedCallbackWrapper)callback.Target;
            }
        }
        /// <summary>
        /// Returns null unless the constructor matched an added-items wrapper.
        /// </summary>
        internal DataSourceItemsAddedCallback Callback
        {
            get
            {
                if (_DSItemAddedWrapper != null)
                {
                    return (DataSourceItemsAddedCallback)_DSItemAddedWrapper.WrappedDeleage;
                }
                return null;
                
            }
        }
    }


    /// <summary>
    /// Recovers the CustomEventCallback of this namespace from a Client delegate created by
    /// CustomEventCallbackWrapper.Callback.
    /// </summary>
    class CustomEventUnWrapper
    {
        private CustomEventCallbackWrapper _customEventWrapper = null;

        internal CustomEventUnWrapper(Alachisoft.NCache.Client.CustomEventCallback callback)
        {
            if (callback != null)
                _customEventWrapper = (CustomEventCallbackWrapper)callback.Target;
        }

        /// <summary>
        /// Returns null when no wrapper was recorded, and otherwise returns the callback the
        /// wrapper holds.
        /// </summary>
        internal CustomEventCallback GetCustomEventCallback()
        {
            if (_customEventWrapper == null) return null;
            return (CustomEventCallback)_customEventWrapper.WrappedDeleage;
        }
    }

    //CQ Notifications wrapper classes
    class ContinuousQueryItemUpdatedUnWrapper
    {
        /// <summary>
        /// Set only from a non-null delegate. The cast requires the delegate's Target to be a
        /// ContinuousQueryItemUpdatedCallbackWrapper.
        /// </summary>
        ContinuousQueryItemUpdatedCallbackWrapper _CQItemUpdatedWrapper;

        internal ContinuousQueryItemUpdatedUnWrapper(Alachisoft.NCache.Client.ContinuousQueryItemUpdatedCallback callback)
        {
            if (callback != null)
                _CQItemUpdatedWrapper = (ContinuousQueryItemUpdatedCallbackWrapper)callback.Target;
        }
        /// <summary>
        /// Returns the continuous-query update callback originally wrapped, or null.
        /// </summary>
        internal ContinuousQueryItemUpdatedCallback GetCQItemUpdatedCallback()
        {
            if (_CQItemUpdatedWrapper == null) return null;
            return (ContinuousQueryItemUpdatedCallback)_CQItemUpdatedWrapper.WrappedDeleage; 
        }
    }

    /// <summary>
    /// Reverses ContinuousQueryItemRemovedCallbackWrapper through the Target of the Client
    /// delegate.
    /// </summary>
    class ContinuousQueryItemRemovedUnWrapper
    {
        ContinuousQueryItemRemovedCallbackWrapper _CQItemRemovedWrapper;

        internal ContinuousQueryItemRemovedUnWrapper(Alachisoft.NCache.Client.ContinuousQueryItemRemovedCallback callback)
        {
            if (callback != null)
                _CQItemRemovedWrapper = (ContinuousQueryItemRemovedCallbackWrapper)callback.Target;
        }

        /// <summary>
        /// Returns null for a null input, and otherwise returns the wrapped removed-item callback.
        /// </summary>
        internal ContinuousQueryItemRemovedCallback GetCQItemRemovedCallback()
        {
            if (_CQItemRemovedWrapper == null) return null;
            return (ContinuousQueryItemRemovedCallback)_CQItemRemovedWrapper.WrappedDeleage; 
        }
    }

    /// <summary>
    /// Reverses ContinuousQueryItemAddedCallbackWrapper through the Target of the Client delegate.
    /// </summary>
    class ContinuousQueryItemAddedUnWrapper
    {
        ContinuousQueryItemAddedCallbackWrapper _CQItemAddedUnWrapper;

        internal ContinuousQueryItemAddedUnWrapper(Alachisoft.NCache.Client.ContinuousQueryItemAddedCallback callback)
        {
            if (callback != null)
                _CQItemAddedUnWrapper = (ContinuousQueryItemAddedCallbackWrapper)callback.Target;
        }
        /// <summary>
        /// Returns null for a null input, and otherwise returns the wrapped added-item callback.
        /// </summary>
        internal ContinuousQueryItemAddedCallback GetCQItemAddedCallback()
        {
            if (_CQItemAddedUnWrapper == null) return null;
            return (ContinuousQueryItemAddedCallback)_CQItemAddedUnWrapper.WrappedDeleage; 
        }
    }

    /// <summary>
    /// Reverses CacheStoppedWrapper. Its accessor is a method named after the callback type it
    /// returns.
    /// </summary>
    class CacheStoppedUnwrapper
    {
        CacheStoppedWrapper _cacheStoppedWrapper;

        internal CacheStoppedUnwrapper(Alachisoft.NCache.Client.CacheStoppedCallback callback)
        {
            if (callback != null)
                _cacheStoppedWrapper = (CacheStoppedWrapper)callback.Target;
        }

        /// <summary>
        /// Returns null when the constructor got null, and otherwise returns the
        /// CacheStoppedCallback held by the wrapper.
        /// </summary>
        internal CacheStoppedCallback CacheStoppedCallback()
        {
            if (_cacheStoppedWrapper == null) return null;
            return (CacheStoppedCallback)_cacheStoppedWrapper.WrappedDeleage;
        }
    }

    /// <summary>
    /// Reverses ContinuousQueryClearCallbackWrapper through the Target of the Client delegate.
    /// </summary>
    class ContinuousQueryClearUnWrapper
    {
        ContinuousQueryClearCallbackWrapper __continouseQueryClearUnWrapper;

        internal ContinuousQueryClearUnWrapper(Alachisoft.NCache.Client.ContinuousQueryClearCallback callback)
        {
            if (callback != null)
                __continouseQueryClearUnWrapper = (ContinuousQueryClearCallbackWrapper)callback.Target;
        }

        /// <summary>
        /// Returns null for a null input, and otherwise returns the wrapped clear callback.
        /// </summary>
        internal ContinuousQueryClearCallback GetCQClearCallback()
        {
            if (__continouseQueryClearUnWrapper == null) return null;
            return (ContinuousQueryClearCallback)__continouseQueryClearUnWrapper.WrappedDeleage;
        }
    }


    #region[wrapper classes <-Callback->]
    /// <summary>
    /// Pattern shared by every wrapper below. It stores one callback of this namespace and exposes
    /// a Client delegate bound to its own handler. Equality and hashing are defined by the stored
    /// callback, so two wrappers around the same callback are interchangeable when one is looked up
    /// or removed.
    /// </summary>
    class CacheClearedWrapper : IDelegateWrapper
    {
        /// <summary>
        /// Never checked for null. Equals on another wrapper and GetHashCode dereference it, so the
        /// constructor needs a non-null callback.
        /// </summary>
        private CacheClearedCallback _wrappedDelegate;

        internal CacheClearedWrapper(CacheClearedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Takes no arguments, so there is nothing to convert; it just invokes the stored callback.
        /// </summary>
        public void OnCacheCleared()
        {
            _wrappedDelegate();
        }

        /// <summary>
        /// Builds a new delegate on each read. Two reads still compare equal, because delegate
        /// equality compares target and method, and both are this wrapper and OnCacheCleared.
        /// </summary>
        public Alachisoft.NCache.Client.CacheClearedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.CacheClearedCallback(OnCacheCleared); }
        }
        /// <summary>
        /// Matches either another wrapper holding an equal callback, or the bare callback itself.
        /// For example, a wrapper around callback f equals new CacheClearedWrapper(f) and also
        /// equals f. Any other object gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CacheClearedWrapper) return ((CacheClearedWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is CacheClearedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        /// <summary>
        /// Uses the stored callback's hash, so wrappers that Equals treats as equal also hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        /// <summary>
        /// Exposed as the untyped Delegate through IDelegateWrapper. The unwrappers cast it back to
        /// the concrete type.
        /// </summary>
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Recovers the CacheDataNotificationCallback of this namespace from a Client delegate that
    /// CacheDataNotificationWrapper.Callback produced.
    /// </summary>
    class CacheDataNotificationUnwrapper
    {
        private CacheDataNotificationWrapper _cacheDataNotificationWrapper;

        internal CacheDataNotificationUnwrapper(Alachisoft.NCache.Client.CacheDataNotificationCallback callback)
        {
            if (callback != null)
            {
                _cacheDataNotificationWrapper = (CacheDataNotificationWrapper)callback.Target;
            }
        }

        /// <summary>
        /// Returns the original callback when a wrapper was found, and null when the constructor
        /// got null.
        /// </summary>
        internal CacheDataNotificationCallback Callback
        {
            get
            {
                if (_cacheDataNotificationWrapper != null)
                {
                    return (CacheDataNotificationCallback)_cacheDataNotificationWrapper.WrappedDeleage; 
                }

                return null;
            }
        }
    }

    /// <summary>
    /// Bridges item-removal notifications. The Client callback's arguments reach the stored
    /// callback with the same key and value, and the reason is converted.
    /// </summary>
    class CacheItemRemovedCallbackWrapper : IDelegateWrapper
    {
        private CacheItemRemovedCallback _wrappedDelegate;

        internal CacheItemRemovedCallbackWrapper(CacheItemRemovedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Key and value pass through unchanged. Only the reason is translated, by
        /// Extensions.GetCacheOldtemRemovedReason, into the reason type the stored callback takes.
        /// </summary>
        public void OnCacheDataNotification(string key, object value, Alachisoft.NCache.Client.CacheItemRemovedReason reason)
        {
            _wrappedDelegate(key, value, Extensions.GetCacheOldtemRemovedReason(reason));
        }

        public Alachisoft.NCache.Client.CacheItemRemovedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.CacheItemRemovedCallback(OnCacheDataNotification); }
        }
        /// <summary>
        /// Equal to another wrapper with an equal callback or to that callback itself, so a removal
        /// can be looked up by the bare callback.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CacheItemRemovedCallbackWrapper) return ((CacheItemRemovedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is CacheItemRemovedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges item-update notifications, which carry only the key.
    /// </summary>
    class CacheItemUpdatedCallbackWrapper : IDelegateWrapper
    {
        private CacheItemUpdatedCallback _wrappedDelegate;

        internal CacheItemUpdatedCallbackWrapper(CacheItemUpdatedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Forwards the key as is; the Client callback supplies nothing else to convert.
        /// </summary>
        public void OnCacheDataNotification(string key)
        {
            _wrappedDelegate(key);
        }

        public Alachisoft.NCache.Client.CacheItemUpdatedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.CacheItemUpdatedCallback(OnCacheDataNotification); }
        }
        public override bool Equals(object obj)
        {
            if (obj is CacheItemUpdatedCallbackWrapper) return ((CacheItemUpdatedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is CacheItemUpdatedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges cache-stopped notifications. The cache identifier is passed straight through.
    /// </summary>
    class CacheStoppedWrapper : IDelegateWrapper
    {
        private CacheStoppedCallback _wrappedDelegate;

        internal CacheStoppedWrapper(CacheStoppedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Invokes the stored callback with the same cacheID it received.
        /// </summary>
        public void OnCacheStoppedCallback(string cacheID)
        {
            _wrappedDelegate(cacheID);
        }

        public Alachisoft.NCache.Client.CacheStoppedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.CacheStoppedCallback(OnCacheStoppedCallback); }
        }
        public override bool Equals(object obj)
        {
            if (obj is CacheStoppedWrapper) return ((CacheStoppedWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is CacheStoppedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges write-behind "items added" results. Its Callback has the DataSourceModifiedCallBack
    /// type shared with the updated and removed wrappers.
    /// </summary>
    class DataSourceItemsAddedCallbackWrapper : IDelegateWrapper
    {
        private DataSourceItemsAddedCallback _wrappedDelegate;

        internal DataSourceItemsAddedCallbackWrapper(DataSourceItemsAddedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// ConvertToLegacyCallbackResult folds the key and WriteBehindOpResult into a single
        /// argument, because the stored callback takes one value rather than two.
        /// </summary>
        public void OnDataSourceItemsAdded(string key, WriteBehindOpResult result)
        {
            _wrappedDelegate(Util.Extensions.ConvertToLegacyCallbackResult(key, result));
        }

        /// <summary>
        /// The delegate's Target is this wrapper, which is what lets DataSourceItemsAddedUnWrapper
        /// tell it apart from the other two data-source wrappers.
        /// </summary>
        public DataSourceModifiedCallBack Callback
        {
            get { return new DataSourceModifiedCallBack(OnDataSourceItemsAdded); }
        }
        public override bool Equals(object obj)
        {
            if (obj is DataSourceItemsAddedCallbackWrapper) return ((DataSourceItemsAddedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is DataSourceItemsAddedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Same as the added-items wrapper, for removed items. Only the type of the stored callback
    /// differs.
    /// </summary>
    class DataSourceItemsRemovedCallbackWrapper : IDelegateWrapper
    {
        private DataSourceItemsRemovedCallback _wrappedDelegate;

        internal DataSourceItemsRemovedCallbackWrapper(DataSourceItemsRemovedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Combines key and result through the same conversion as the added and updated wrappers
        /// before invoking the stored callback.
        /// </summary>
        public void OnDataSourceItemsRemoved(string key, Runtime.Caching.WriteBehindOpResult result)
        {
            _wrappedDelegate(Util.Extensions.ConvertToLegacyCallbackResult(key, result));
        }

        public DataSourceModifiedCallBack Callback
        {
            get { return new DataSourceModifiedCallBack(OnDataSourceItemsRemoved); }
        }
        public override bool Equals(object obj)
        {
            if (obj is DataSourceItemsRemovedCallbackWrapper) return ((DataSourceItemsRemovedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is DataSourceItemsRemovedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Same as the other data-source wrappers, for updated items.
    /// </summary>
    class DataSourceItemsUpdatedCallbackWrapper : IDelegateWrapper
    {
        private DataSourceItemsUpdatedCallback _wrappedDelegate;

        internal DataSourceItemsUpdatedCallbackWrapper(DataSourceItemsUpdatedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Converts the key and WriteBehindOpResult into the single argument the stored callback
        /// takes, then invokes it.
        /// </summary>
        public void OnDataSourceItemsUpdated(string key, WriteBehindOpResult result)
        {
            _wrappedDelegate(Util.Extensions.ConvertToLegacyCallbackResult(key, result));
        }

        public DataSourceModifiedCallBack Callback
        {
            get { return new DataSourceModifiedCallBack(OnDataSourceItemsUpdated); }
        }
        public override bool Equals(object obj)
        {
            if (obj is DataSourceItemsUpdatedCallbackWrapper) return ((DataSourceItemsUpdatedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is DataSourceItemsUpdatedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges custom events. Both arguments are plain objects and pass through unconverted.
    /// </summary>
    class CustomEventCallbackWrapper : IDelegateWrapper
    {
        private CustomEventCallback _wrappedDelegate;

        internal CustomEventCallbackWrapper(CustomEventCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// notifId and data reach the stored callback exactly as received.
        /// </summary>
        public void OnCustomEventCallback(object notifId, object data)
        {
            _wrappedDelegate(notifId, data);
        }

        public Alachisoft.NCache.Client.CustomEventCallback Callback
        {
            get { return new Alachisoft.NCache.Client.CustomEventCallback(OnCustomEventCallback); }
        }
        public override bool Equals(object obj)
        {
            if (obj is CustomEventCallbackWrapper) return ((CustomEventCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is CustomEventCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges general cache data notifications. The Client CacheEventArg is converted before
    /// forwarding.
    /// </summary>
    class CacheDataNotificationWrapper : IDelegateWrapper
    {
        private CacheDataNotificationCallback _wrappedDelegate;

        internal CacheDataNotificationWrapper(CacheDataNotificationCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// GetOldCacheEventArg turns the Client event argument into the argument type the stored
        /// callback takes. The key is passed unchanged.
        /// </summary>
        public void OnCacheDataNotification(string key, Alachisoft.NCache.Client.CacheEventArg arg)
        {
            _wrappedDelegate(key, Util.Extensions.GetOldCacheEventArg(arg));
        }

        public Alachisoft.NCache.Client.CacheDataNotificationCallback Callback
        {
            get { return new Alachisoft.NCache.Client.CacheDataNotificationCallback(OnCacheDataNotification); }
        }

        public override bool Equals(object obj)
        {
            if (obj is CacheDataNotificationWrapper) return ((CacheDataNotificationWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is CacheDataNotificationCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges continuous-query removal notifications, which carry only the key.
    /// </summary>
    class ContinuousQueryItemRemovedCallbackWrapper : IDelegateWrapper
    {
        private ContinuousQueryItemRemovedCallback _wrappedDelegate;

        internal ContinuousQueryItemRemovedCallbackWrapper(ContinuousQueryItemRemovedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Forwards the key unchanged to the stored callback.
        /// </summary>
        public void OnQueryItemRemovedCall(string key)
        {
            _wrappedDelegate(key);
        }

        public Alachisoft.NCache.Client.ContinuousQueryItemRemovedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.ContinuousQueryItemRemovedCallback(OnQueryItemRemovedCall); }
        }
        public override bool Equals(object obj)
        {
            if (obj is ContinuousQueryItemRemovedCallbackWrapper) return ((ContinuousQueryItemRemovedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is ContinuousQueryItemRemovedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges continuous-query update notifications, which carry only the key.
    /// </summary>
    class ContinuousQueryItemUpdatedCallbackWrapper : IDelegateWrapper
    {
        private ContinuousQueryItemUpdatedCallback _wrappedDelegate;

        internal ContinuousQueryItemUpdatedCallbackWrapper(ContinuousQueryItemUpdatedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Forwards the key unchanged to the stored callback.
        /// </summary>
        public void OnQueryItemUpdatedCall(string key)
        {
            _wrappedDelegate(key);
        }

        public Alachisoft.NCache.Client.ContinuousQueryItemUpdatedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.ContinuousQueryItemUpdatedCallback(OnQueryItemUpdatedCall); }
        }
        public override bool Equals(object obj)
        {
            if (obj is ContinuousQueryItemUpdatedCallbackWrapper) return ((ContinuousQueryItemUpdatedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is ContinuousQueryItemUpdatedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges continuous-query add notifications, which carry only the key.
    /// </summary>
    class ContinuousQueryItemAddedCallbackWrapper : IDelegateWrapper
    {
        private ContinuousQueryItemAddedCallback _wrappedDelegate;

        internal ContinuousQueryItemAddedCallbackWrapper(ContinuousQueryItemAddedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Forwards the key unchanged to the stored callback.
        /// </summary>
        public void OnQueryItemAddedCall(string key)
        {
            _wrappedDelegate(key);
        }

        public Alachisoft.NCache.Client.ContinuousQueryItemAddedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.ContinuousQueryItemAddedCallback(OnQueryItemAddedCall); }
        }
        public override bool Equals(object obj)
        {
            if (obj is ContinuousQueryItemAddedCallbackWrapper) return ((ContinuousQueryItemAddedCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is ContinuousQueryItemAddedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges continuous-query clear notifications, which carry no arguments.
    /// </summary>
    class ContinuousQueryClearCallbackWrapper : IDelegateWrapper
    {
        private ContinuousQueryClearCallback _wrappedDelegate;

        internal ContinuousQueryClearCallbackWrapper(ContinuousQueryClearCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Invokes the stored callback directly, since there is nothing to convert.
        /// </summary>
        public void OnQueryClearCall()
        {
            _wrappedDelegate();
        }

        public Alachisoft.NCache.Client.ContinuousQueryClearCallback Callback
        {
            get { return new Alachisoft.NCache.Client.ContinuousQueryClearCallback(OnQueryClearCall); }
        }
        public override bool Equals(object obj)
        {
            if (obj is ContinuousQueryClearCallbackWrapper) return ((ContinuousQueryClearCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is ContinuousQueryClearCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges member-joined notifications by rebuilding the node description as
    /// Alachisoft.NCache.Web.Net.NodeInfo.
    /// </summary>
    class MemberJoinedWrapper : IDelegateWrapper
    {
        private MemberJoinedCallback _wrappedDelegate;

        internal MemberJoinedWrapper(MemberJoinedCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Only IpAddress and Port are copied into the new NodeInfo; any other data on the Client
        /// node info does not reach the stored callback. A null nodeInfo throws
        /// NullReferenceException here.
        /// </summary>
        public void OnMemberJoin(Alachisoft.NCache.Client.NodeInfo nodeInfo)
        {
            _wrappedDelegate(new Alachisoft.NCache.Web.Net.NodeInfo(nodeInfo.IpAddress, nodeInfo.Port));
        }

        public Alachisoft.NCache.Client.MemberJoinedCallback Callback
        {
            get { return new Alachisoft.NCache.Client.MemberJoinedCallback(OnMemberJoin); }
        }
        public override bool Equals(object obj)
        {
            if (obj is MemberJoinedWrapper) return ((MemberJoinedWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is MemberJoinedCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges member-left notifications in the same way as MemberJoinedWrapper.
    /// </summary>
    class MemberLeftWrapper : IDelegateWrapper
    {
        private MemberLeftCallback _wrappedDelegate;

        internal MemberLeftWrapper(MemberLeftCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// Builds a fresh Web.Net.NodeInfo from the address and port alone for each notification,
        /// then invokes the stored callback.
        /// </summary>
        public void OnMemeberLeft(Alachisoft.NCache.Client.NodeInfo info)
        {
            _wrappedDelegate(new Alachisoft.NCache.Web.Net.NodeInfo(info.IpAddress, info.Port));
        }

        public Alachisoft.NCache.Client.MemberLeftCallback Callback
        {
            get { return new Alachisoft.NCache.Client.MemberLeftCallback(OnMemeberLeft); }
        }
        public override bool Equals(object obj)
        {
            if (obj is MemberLeftWrapper) return ((MemberLeftWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is MemberLeftCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }

    /// <summary>
    /// Bridges query data notifications. The Client CQEventArg is converted before it reaches the
    /// stored callback.
    /// </summary>
    class QueryDataNotificationCallbackWrapper : IDelegateWrapper
    {
        private QueryDataNotificationCallback _wrappedDelegate;

        internal QueryDataNotificationCallbackWrapper(QueryDataNotificationCallback callback)
        {
            _wrappedDelegate = callback;
        }

        /// <summary>
        /// GetOldCQEventArg converts the continuous-query event argument. The key is forwarded
        /// unchanged.
        /// </summary>
        public void OnCacheDataNotification(string key, Alachisoft.NCache.Client.CQEventArg arg)
        {
            _wrappedDelegate(key, Util.Extensions.GetOldCQEventArg(arg));
        }

        public Alachisoft.NCache.Client.QueryDataNotificationCallback Callback
        {
            get { return new Alachisoft.NCache.Client.QueryDataNotificationCallback(OnCacheDataNotification); }
        }

        /// <summary>
        /// Matches another wrapper with an equal callback or the bare
        /// QueryDataNotificationCallback, consistent with the hash code below.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is QueryDataNotificationCallbackWrapper) return ((QueryDataNotificationCallbackWrapper)obj)._wrappedDelegate.Equals(_wrappedDelegate);

            if (obj is QueryDataNotificationCallback) return _wrappedDelegate.Equals(obj);

            return false;
        }

        public override int GetHashCode()
        {
            return _wrappedDelegate.GetHashCode();
        }
        #region IDelegateWrapper Members
        public Delegate WrappedDeleage
        {
            get { return _wrappedDelegate; }
        }
        #endregion
    }
    #endregion
}
