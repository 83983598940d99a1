// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: how a write-through operation went.
package com.alachisoft.ncache.runtime.datasourceprovider;

public class OperationResult {
    public enum Status { Success, Failure, FailureRetry, FailureDontRemove }

    private final WriteOperationBase operation;
    private final Status operationStatus;
    private final Exception exception;
    private String error;
    private boolean updateInCache;

    public OperationResult(WriteOperationBase operation, Status operationStatus) { this(operation, operationStatus, (Exception) null); }

    public OperationResult(WriteOperationBase operation, Status operationStatus, String error) {
        this(operation, operationStatus, (Exception) null);
        this.error = error;
    }

    public OperationResult(WriteOperationBase operation, Status operationStatus, Exception exception) {
        this.operation = operation;
        this.operationStatus = operationStatus;
        this.exception = exception;
    }

    public OperationResult(WriteOperation operation, Status operationStatus) { this((WriteOperationBase) operation, operationStatus); }

    public OperationResult(WriteOperation operation, Status operationStatus, Exception exception) { this((WriteOperationBase) operation, operationStatus, exception); }

    public WriteOperationBase getOperation() { return operation; }
    public Status getOperationStatus() { return operationStatus; }
    public Exception getException() { return exception; }
    public String getError() { return error; }
    public boolean getUpdateInCache() { return updateInCache; }
    public void setUpdateInCache(boolean updateInCache) { this.updateInCache = updateInCache; }
}
