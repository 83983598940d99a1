// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: SQL parameter types, numbered as SqlDbType.
package com.alachisoft.ncache.runtime.dependencies;

public enum CmdParamsType {
    BigInt(0),
    Binary(1),
    Bit(2),
    Char(3),
    DateTime(4),
    Decimal(5),
    Float(6),
    Int(8),
    Money(9),
    NChar(10),
    NVarChar(12),
    Real(13),
    UniqueIdentifier(14),
    SmallDateTime(15),
    SmallInt(16),
    SmallMoney(17),
    TinyInt(20),
    VarBinary(21),
    VarChar(22),
    Xml(25),
    Udt(29),
    Structured(30),
    Date(31),
    Time(32),
    DateTime2(33),
    DateTimeOffset(34);

    private final int value;

    CmdParamsType(int value) { this.value = value; }

    public int value() { return value; }

    public static CmdParamsType forValue(int value) {
        for (CmdParamsType e : values()) if (e.value == value) return e;
        return null;
    }
}
