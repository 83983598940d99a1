namespace Alachisoft.NCache.Common.RuntimeEnvironment
{
    /// <summary>A command line for one of the product's daemons: a command and its argument.</summary>
    public class RuntimeOption
    {
        public string Command { get; set; }
        public string Argument { get; set; }
    }
}
