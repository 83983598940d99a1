/*
 * Holds the byte codes for a stopped and a running status.
 */
namespace Alachisoft.NCache.Caching
{
	internal class StatusConstant
	{
	    public const byte STOPPED = 0;
		public const byte RUNNING = 1;
	}
}
