// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a parameter of an Oracle command.
package com.alachisoft.ncache.runtime.dependencies;

public class OracleCmdParams {
    private OracleCmdParamsType type;
    private OracleParameterDirection direction = OracleParameterDirection.Input;
    private Object value;

    public OracleCmdParamsType getType() { return type; }
    public void setType(OracleCmdParamsType type) { this.type = type; }
    public OracleParameterDirection getDirection() { return direction; }
    public void setDirection(OracleParameterDirection direction) { this.direction = direction; }
    public Object getValue() { return value; }
    public void setValue(Object value) { this.value = value; }
}
