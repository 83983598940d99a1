/*
 * Rebuilds an OperationResult from a compact stream, reading a boolean presence flag before each
 * optional part: update-in-cache, the write operation, status, exception and error.
 * getWrappedInstance hands back whatever Deserialize produced, or the instance given to the
 * constructor.
 */
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Caching.DatasourceProviders;
using System;


namespace Alachisoft.NCache.Cache.Caching.DatasourceProviders
{
    public class OperationResultWrapper : ICompactSerializable
    {
        private object OperationResultobj;
        private OperationResult operationResult;

        public OperationResultWrapper(OperationResult operationResult)
        {
            this.operationResult = operationResult;
        }

        public OperationResultWrapper()
        {
            this.OperationResultobj = OperationResultobj;
        }

        public OperationResultWrapper(object v)
        {
            this.OperationResultobj = OperationResultobj;
        }

        public void Deserialize(CompactReader Reader)
        {

            // A leading false marks a null result, so every later flag and value is read only when
            // this is true.
            bool hasValue = Reader.ReadBoolean();

            if (hasValue)
            {
                // Starts with no data and Failure status, and keeps Failure unless a status value
                // follows in the stream.
                operationResult = new OperationResult(null, OperationResult.Status.Failure);

                bool hasUpdateinCacheValue = Reader.ReadBoolean();

                if (hasUpdateinCacheValue)
                {
                    operationResult.UpdateInCache = Reader.ReadBoolean();
                }
                bool hasOperationValue = Reader.ReadBoolean();

                if (hasOperationValue)
                {
                    // This flag picks the wrapper to read: true reads a WriteOperationWrapper,
                    // false a DataTypeWriteOperationWrapper, and either wrapper's inner operation
                    // is stored.
                    bool hasWriteOperationValue = Reader.ReadBoolean();

                    if (hasWriteOperationValue)
                    {
                        WriteOperationWrapper writeOperationWrapper = (WriteOperationWrapper)Reader.ReadObject();
                        operationResult.Operation = writeOperationWrapper.writeOperation;
                    }
                    else
                    {
                        DataTypeWriteOperationWrapper dataTypeWriteOperationWrapper = (DataTypeWriteOperationWrapper)Reader.ReadObject();
                        operationResult.Operation = dataTypeWriteOperationWrapper.dataTypeWriteOperation;
                    }
                }
                bool hasOperationStatusValue = Reader.ReadBoolean();


                if (hasOperationStatusValue)
                {
                    OperationResult.Status res;
                    // The status travels as its enum name; if the name doesn't parse, TryParse
                    // leaves res at the enum's default value, and that value is stored.
                    System.Enum.TryParse((string)Reader.ReadObject(), out res);

                    operationResult.OperationStatus = res;
                }

                bool hasExceptionValue = Reader.ReadBoolean();

                if (hasExceptionValue)
                {
                    // Only the message comes back, so the exception arrives as a plain Exception
                    // without its original type or stack trace.
                    operationResult.Exception = new Exception((string)Reader.ReadObject());
                }

                bool hasErroValue = Reader.ReadBoolean();

                if (hasErroValue)
                {
                    operationResult.Error = (string)Reader.ReadObject();
                }


            }
            else
            {
                operationResult = null;
            }
        }

        public OperationResult getWrappedInstance()
        {
            return operationResult;
        }

        public void Serialize(CompactWriter writer)
        {
        }
    }
}
