using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Module;

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC.Impl
{
    /// <summary>
    /// Recreates a remote object the server no longer holds, before a call is retried.
    /// </summary>
    public delegate void CreateInstanceCallback();

    /// <summary>
    /// Joins the replies of the partitions a call went to.
    /// </summary>
    public interface IResponseConsolidator
    {
    }

    /// <summary>
    /// Decides which partitions receive which arguments of a call.
    /// </summary>
    public interface IMethodArgumentPartitioner
    {
    }

    /// <summary>
    /// Sends every argument to every partition.
    /// </summary>
    public sealed class BroadcastingMethodArgumentPartitioner : IMethodArgumentPartitioner
    {
        public static readonly BroadcastingMethodArgumentPartitioner Instance = new BroadcastingMethodArgumentPartitioner();

        private BroadcastingMethodArgumentPartitioner()
        {
        }
    }

    public interface IRPCMethodCall
    {
        IResponseConsolidator Consolidator { get; set; }
    }

    public interface IRPCPropertyCall
    {
        IResponseConsolidator Consolidator { get; set; }
    }

    public interface IRPCConstructorCall
    {
    }

    /// <summary>
    /// Builds the calls a client surrogate sends for its remote object.
    /// </summary>
    public interface IRPCCallBuilder
    {
        IRPCMethodCall BuildMethodCall(string method, int overload, bool isStatic, Type targetType, object[] arguments, string objectUID, IMethodArgumentPartitioner partitioner, IResponseConsolidator consolidator);

        IRPCMethodCall BuildMultipartionMethodCall(string method, int overload, object[] arguments, string objectUID);

        IRPCPropertyCall BuildPropertySetterCall(string property, object value, string objectUID);

        IRPCPropertyCall BuildPropertyGetterCall(string property, string objectUID);

        IRPCConstructorCall BuildConstructorCall(Type targetType, string objectUID, object[] arguments);

        IList<Partition> GetAllPartitions();
    }

    /// <summary>
    /// Carries built calls to the server and returns their results.
    /// </summary>
    public interface IRPCTransport
    {
        TResult ExecuteMethod<TResult>(IRPCMethodCall call, ExecutionContext executionContext, out long reqItemSize, out long resItemSize);

        TResult ExecuteMethod<TResult>(IRPCMethodCall call, ExecutionContext executionContext);

        TValue ExecuteProperty<TValue>(IRPCPropertyCall call, ExecutionContext executionContext);

        void ExecuteConstructor(IRPCConstructorCall call, ExecutionContext executionContext);
    }

    /// <summary>
    /// Something whose partial results from several partitions are joined into one.
    /// </summary>
    public interface IMergable
    {
        void BeginMerge();

        void EndMerge();

        IMergable MergeWith(IMergable input);
    }
}
