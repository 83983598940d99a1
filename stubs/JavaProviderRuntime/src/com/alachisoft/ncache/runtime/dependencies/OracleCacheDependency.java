// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: dependency on the result of a database command.
package com.alachisoft.ncache.runtime.dependencies;

import java.util.Map;

public class OracleCacheDependency extends CacheDependency {
    private String connectionString;
    private String commandText;
    private CommandType commandType = CommandType.Text;
    private Map<String, OracleCmdParams> commandParams;

    public String getConnectionString() { return connectionString; }
    public void setConnectionString(String connectionString) { this.connectionString = connectionString; }
    public String getCommandText() { return commandText; }
    public void setCommandText(String commandText) { this.commandText = commandText; }
    public CommandType getCommandType() { return commandType; }
    public void setCommandType(CommandType commandType) { this.commandType = commandType; }
    public Map<String, OracleCmdParams> getCommandParams() { return commandParams; }
    public void setCommandParams(Map<String, OracleCmdParams> commandParams) { this.commandParams = commandParams; }
}
