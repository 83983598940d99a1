/*
 * Wraps a Java write-operation result so .NET code can read its outcome through JNI. The method
 * handles are resolved once in the static constructor and shared by all instances. Each getter
 * calls into the Java object and converts the answer, turning a Java null into null or a fixed
 * default.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    class JOperationResult : JObject
    {
        private static readonly JClass _jOperationResult = JClass.ForName("com/alachisoft/ncache/runtime/datasourceprovider/OperationResult");

        private static readonly JConstructor _ctrError, _ctrException;

        private static readonly JMethod _getOperation, _getStatus, _getUpdateInCache, _getErrorMessage, _getException;

        /// <summary>
        /// Two constructor signatures are resolved: one takes an operation and a status, and the
        /// other also takes an exception.
        /// </summary>
        static JOperationResult()
        {
            _ctrError = _jOperationResult.GetConstructor("(Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperation;Lcom/alachisoft/ncache/runtime/datasourceprovider/OperationResult$Status;)V");
            _ctrException = _jOperationResult.GetConstructor("(Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperation;Lcom/alachisoft/ncache/runtime/datasourceprovider/OperationResult$Status;Ljava/lang/Exception;)V");
            _getOperation = _jOperationResult.GetMethod("getOperation", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperationBase;");
            _getStatus = _jOperationResult.GetMethod("getOperationStatus", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/OperationResult$Status;");
            _getUpdateInCache = _jOperationResult.GetMethod("getUpdateInCache", "()Z");
            _getErrorMessage = _jOperationResult.GetMethod("getError", "()Ljava/lang/String;");
            _getException = _jOperationResult.GetMethod("getException", "()Ljava/lang/Exception;");
        }

        public JOperationResult(JObject other) : base(other) { }

        public bool GetUpdateInCache()
        {
            return _getUpdateInCache.CallBoolean(this);
        }

        /// <summary>
        /// Maps the Java status enum to an int through JEnumUtil. When Java returns no status, the
        /// result is 0.
        /// </summary>
        public int GetOperationStatus()
        {
            JObject jstatus = _getStatus.CallObject(this);

            if (jstatus != null)
                return Alachisoft.NCache.NetJNIBridge.Util.JEnumUtil.GetOperationResultStatus(jstatus);

            return 0;
        }

        /// <summary>
        /// GetOperation and GetDataTypeOperation call the same Java getter and wrap the same
        /// reference in different wrapper types. The caller picks the one that matches the kind of
        /// operation it expects.
        /// </summary>
        public JWriteOperation GetOperation()
        {
            JObject jWriteOperation = _getOperation.CallObject(this);
            if (jWriteOperation == null)
                return null;

            return new JWriteOperation(jWriteOperation);
        }

        public JDataTypeWriteOperation GetDataTypeOperation()
        {
            JObject jDataTypeWriteOperation = _getOperation.CallObject(this);
            if (jDataTypeWriteOperation == null)
                return null;

            return new JDataTypeWriteOperation(jDataTypeWriteOperation);
        }

        /// <summary>
        /// Builds a new System.Exception that carries only the Java exception's message, so the
        /// Java exception type and stack trace are not kept.
        /// </summary>
        public System.Exception GetException()
        {
            JObject jException = _getException.CallObject(this);

            if (jException == null)
                return null;

            Alachisoft.NCache.NetJNIBridge.Net.JException exception = new Alachisoft.NCache.NetJNIBridge.Net.JException(jException);

            return new System.Exception(exception.GetMessage());
        }

        /// <summary>
        /// Converts the Java error string, returning null when Java returns none.
        /// </summary>
        public String GetError()
        {
            JObject jErrorMessage = _getErrorMessage.CallObject(this);

            if (jErrorMessage == null)
                return null;

            return JUTFString.toString(jErrorMessage);
        }
    }
}
