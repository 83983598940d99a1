/*
 * Byte codes for a module's lifecycle: initializing, then running.
 */
namespace Alachisoft.NCache.Extensibility.Module
{
    public class ModuleStatus
    {
        public const byte Initializing = 1;
        public const byte Running = 2;  
    }
}
