using System.Collections.Generic;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheEntry
    {
        private List<CallbackInfo> _updateCallbacks;
        private List<CallbackInfo> _removeCallbacks;

        /// <summary>The clients' callbacks registered on the key for its updates; null when none.</summary>
        public IList<CallbackInfo> ItemUpdateCallbacks
        {
            get { return _updateCallbacks; }
        }

        /// <summary>The clients' callbacks registered on the key for its removal; null when none.</summary>
        public IList<CallbackInfo> ItemRemoveCallbacks
        {
            get { return _removeCallbacks; }
        }

        /// <summary>Adds a client's update and remove callbacks; a callback given twice is kept once, a null one is skipped.</summary>
        public void AddCallbackInfo(CallbackInfo updateCallback, CallbackInfo removeCallback)
        {
            AddCallback(ref _updateCallbacks, updateCallback);
            AddCallback(ref _removeCallbacks, removeCallback);
        }

        public void RemoveCallbackInfo(CallbackInfo updateCallback, CallbackInfo removeCallback)
        {
            if (updateCallback != null && _updateCallbacks != null) _updateCallbacks.Remove(updateCallback);
            if (removeCallback != null && _removeCallbacks != null) _removeCallbacks.Remove(removeCallback);
        }

        private static void AddCallback(ref List<CallbackInfo> callbacks, CallbackInfo callback)
        {
            if (callback == null) return;
            if (callbacks == null) callbacks = new List<CallbackInfo>();
            if (!callbacks.Contains(callback)) callbacks.Add(callback);
        }
    }
}
