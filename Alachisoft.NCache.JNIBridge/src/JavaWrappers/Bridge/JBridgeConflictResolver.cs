/*
 * Puts a Java conflict-resolver class, named at run time, behind IBridgeConflictResolver. The
 * constructor looks up the class, its no-argument constructor and its init, resolve and dispose
 * methods. It then creates one Java instance and holds it by a global reference. Init passes
 * settings as a Java HashMap of strings. Resolve converts both items through JBridgeUtil and maps
 * the Java answer back to a .NET ConflictResolution. Dispose calls Java dispose and then releases
 * the reference, so it must be the last call.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Bridge;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Bridge
{
    public class JBridgeConflictResolver : JObject, IBridgeConflictResolver
    {
        private JClass _bridgeConflictResolver;
        private JConstructor _ctr;
        private JMethod _init;
        private JMethod _resolve;
        private JMethod _dispose;

        public JBridgeConflictResolver(String className)
        {
            // JNI class lookup expects slash-separated names, so "a.b.Resolver" becomes
            // "a/b/Resolver".
            className = className.Replace(".", "/");
            _bridgeConflictResolver = JClass.ForName(className);
            _ctr = _bridgeConflictResolver.GetConstructor();
            // Each signature must match the Java method exactly, or the lookup finds nothing; init
            // takes a HashMap and returns void.
            _init = _bridgeConflictResolver.GetMethod("init", "(Ljava/util/HashMap;)V");
            _resolve = _bridgeConflictResolver.GetMethod("resolve", "(Lcom/alachisoft/ncache/runtime/bridge/ProviderBridgeItem;Lcom/alachisoft/ncache/runtime/bridge/ProviderBridgeItem;)Lcom/alachisoft/ncache/runtime/bridge/ConflictResolution;");
            _dispose = _bridgeConflictResolver.GetMethod("dispose", "()V");

            // Any exception while building the instance is passed on to the caller, so a failed
            // construction does not yield a wrapper without a usable handle.
            try
            {
                // A null argument list calls the no-argument constructor; a zero handle means
                // creation failed and any pending Java exception is rethrown.
                this.Handle = JObject.NewObject(_ctr.DeclaringClass.Handle, _ctr.Handle, null);
                if (base.Handle == System.IntPtr.Zero)
                {
                    JThrowable.CheckAndThrow();
                }
                System.IntPtr localRef = base.Handle;
                // The local reference is valid only in the current native frame, so it is promoted
                // to a global one and the local copy is deleted.
                base.Handle = JObject.NewGlobalRef(base.Handle);
                JObject.DeleteLocalRef(localRef);
                if (base.Handle == System.IntPtr.Zero)
                {
                    JThrowable.CheckAndThrow();
                    // Reached only when CheckAndThrow returns because no Java exception is
                    // pending, so the failure is still reported.
                    throw new OutOfMemoryException("Global reference for the conflict resolver could not be created.");
                }

                // AvoidDelete is set on every cached member and on this object, and Dispose is
                // where the global reference is deleted explicitly.
                _ctr.AvoidDelete = true;
                _init.AvoidDelete = true;
                _resolve.AvoidDelete = true;
                _dispose.AvoidDelete = true;
                base.AvoidDelete = true;

            }
            catch (Exception) { throw; };
        }

        public void Init(IDictionary parameters)
        {
            JHashMap map = new JHashMap();

            // Null parameters still produce an empty map, and the Java init method is still
            // called.
            if (parameters != null)
            {
                IDictionaryEnumerator enumerator = parameters.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    // Keys and values both travel as Java strings built from ToString, so each
                    // value must be non-null.
                    map.Put(new JUTFString(enumerator.Key.ToString()), new JUTFString(enumerator.Value.ToString()));
                }
            }

            _init.CallVoid(this, map);
        }

        public ConflictResolution Resolve(ProviderBridgeItem oldEntry, ProviderBridgeItem newEntry)
        {
            // Both items are rebuilt as Java ProviderBridgeItem objects before the Java resolve
            // method sees them.
            JObject _oldEntry = JBridgeUtil.getBridgeProviderItem(oldEntry);
            JObject _newEntry = JBridgeUtil.getBridgeProviderItem(newEntry);

            JObject _obj = _resolve.CallObject(this, _oldEntry, _newEntry);
            // A zero handle means the Java resolve returned null, and the caller receives null
            // instead of a resolution.
            if (_obj.Handle == IntPtr.Zero)
            {
                return null;
            }

            JConflictResolution _conflictResolution = new JConflictResolution(_obj);
            // The Java action's int is cast directly, so a Java value of 1 becomes whichever
            // ResolutionAction member has value 1.
            return new ConflictResolution((ResolutionAction)_conflictResolution.getResolutionAction());
        }

        public void Dispose()
        {
            // Java dispose runs while the handle is still valid; once the global reference is
            // deleted, this wrapper must not be used again.
            _dispose.CallVoid(this);
            JObject.DeleteGlobalRef(this.Handle);
        }
    }
}
