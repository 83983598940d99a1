// Stand-in for the Lucene.Net fork (not served): the base of its server-side surrogates. A client call
// names a method (010's MethodName) and an overload; the surrogate runs the method marked with that name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Module.Lucene.RPCFramework;

namespace Lucene.Net
{
    public interface IIdentifiableSurrogate
    {
        SurrogateIdentifier GetSurrogateId();
    }

    public abstract class SurrogateBase : ServerSurrogateObject, IIdentifiableSurrogate, IDisposable
    {
        protected SurrogateBase(string objectUID) : base(objectUID) { }

        public SurrogateIdentifier GetSurrogateId()
        {
            return new SurrogateIdentifier { ObjectUID = ObjectUID, TypeName = GetType().FullName };
        }

        /// <summary>Runs the method marked [TargetMethod(method, overload)], or the one marked with the name alone.</summary>
        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext operationContext)
        {
            MethodInfo target = null;
            foreach (MethodInfo candidate in GetType().GetMethods())
            {
                TargetMethodAttribute mark = candidate.GetCustomAttribute<TargetMethodAttribute>();
                if (mark != null && mark.Method == method && (target == null || mark.Overload == overload))
                    target = candidate;
            }
            if (target == null)
                throw new MissingMethodException(GetType().Name, method);

            object result;
            try
            {
                result = target.Invoke(this, new object[] { arguments ?? new object[0] });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            return new SurrogateResponse
            {
                Success = true,
                Response = result,
                IsSurrogateObject = result is ServerSurrogateObject,
                Dispose = method.Contains("Dispose")
            };
        }

        public override SurrogateResponse InvokePropertyGetter(string property)
        {
            return InvokeMethod(property, -1, new object[0], null);
        }

        public override SurrogateResponse InvokePropertySetter(string property, object value)
        {
            return InvokeMethod(property, -1, new object[] { value }, null);
        }

        public virtual void Dispose()
        {
            (WrappedInstance as IDisposable)?.Dispose();
        }
    }

    /// <summary>The fork's bucket directories carry a status latch (bit 1: opened).</summary>
    public static class DirectoryStatus
    {
        private static readonly ConditionalWeakTable<Store.Directory, Latch> _latches = new ConditionalWeakTable<Store.Directory, Latch>();

        extension(Store.Directory directory)
        {
            public Latch StatusLatch => _latches.GetValue(directory, d => new Latch(0));

            public bool DirectoryExist()
            {
                return !(directory is Store.FSDirectory fs) || fs.Directory.Exists;
            }
        }
    }
}

namespace Lucene.Net.Store
{
    /// <summary>Told before and after the fork's directory deletes an index.</summary>
    public interface IDirectoryEventListener
    {
        void OnBeforeDirectoryDelete(string indexName);
        void OnAfterDirectoryDelete(string indexName);
    }
}

namespace Lucene.Net.Extensibility
{
    public enum ExtensibleCommand
    {
        Facet,
        Spatial
    }

    /// <summary>The fork's registry of the processors its extension commands run on.</summary>
    public class ExtensibleCommandManager
    {
        public static ExtensibleCommandManager Instance { get; } = new ExtensibleCommandManager();

        private readonly Dictionary<ExtensibleCommand, object> _processors = new Dictionary<ExtensibleCommand, object>();

        public void Add(ExtensibleCommand command, object processor)
        {
            lock (_processors)
                _processors[command] = processor;
        }
    }
}

namespace Lucene.Net.Facet.LuceneExecutor
{
    /// <summary>The fork's processor of facet commands, registered by the module.</summary>
    public class ProcessFacetCommand
    {
    }
}
