// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a parameter of a SQL Server command.
package com.alachisoft.ncache.runtime.dependencies;

public class SqlCmdParams {
    private CmdParamsType cmdParamsType;
    private SqlParamDirection sqlParameterDirection = SqlParamDirection.Input;
    private Object value;
    private int size;
    private boolean isNullable;
    private int localeId;
    private int offset;
    private byte precision;
    private byte scale;
    private String sourceColumn;
    private boolean sourceColumnNullMapping;
    private Object sqlValue;
    private String typeName;
    private String udtTypeName;
    private SqlDataRowVersion sourceVersion = SqlDataRowVersion.Current;
    private SqlCmpOptions compareInfo = SqlCmpOptions.None;

    public CmdParamsType getCmdParamsType() { return cmdParamsType; }
    public void setCmdParamsType(CmdParamsType cmdParamsType) { this.cmdParamsType = cmdParamsType; }
    public SqlParamDirection getSqlParameterDirection() { return sqlParameterDirection; }
    public void setSqlParameterDirection(SqlParamDirection direction) { this.sqlParameterDirection = direction; }
    public Object getValue() { return value; }
    public void setValue(Object value) { this.value = value; }
    public int getSize() { return size; }
    public void setSize(int size) { this.size = size; }
    public boolean getIsNullable() { return isNullable; }
    public void setIsNullable(boolean isNullable) { this.isNullable = isNullable; }
    public int getLocaleId() { return localeId; }
    public void setLocaleID(int localeId) { this.localeId = localeId; }
    public int getoffset() { return offset; }
    public void setOffset(int offset) { this.offset = offset; }
    public byte getPrecision() { return precision; }
    public void setPrecision(byte precision) { this.precision = precision; }
    public byte getScale() { return scale; }
    public void setScale(byte scale) { this.scale = scale; }
    public String getSourceColumn() { return sourceColumn; }
    public void setSourceColumn(String sourceColumn) { this.sourceColumn = sourceColumn; }
    public boolean getSourceColumnNullMapping() { return sourceColumnNullMapping; }
    public void setSourceColumnNullMapping(boolean mapping) { this.sourceColumnNullMapping = mapping; }
    public Object getSqlValue() { return sqlValue; }
    public void setSqlValue(Object sqlValue) { this.sqlValue = sqlValue; }
    public String getTypeName() { return typeName; }
    public void setTypeName(String typeName) { this.typeName = typeName; }
    public String getUdtTypeName() { return udtTypeName; }
    public void setUdtTypeName(String udtTypeName) { this.udtTypeName = udtTypeName; }
    public SqlDataRowVersion getSourceVersion() { return sourceVersion; }
    public void setSourceVersion(SqlDataRowVersion sourceVersion) { this.sourceVersion = sourceVersion; }
    public SqlCmpOptions getCompareInfo() { return compareInfo; }
    public void setCompareInfo(SqlCmpOptions compareInfo) { this.compareInfo = compareInfo; }
}
