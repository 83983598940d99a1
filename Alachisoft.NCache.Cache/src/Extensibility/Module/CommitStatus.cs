/*
 * Byte codes for a commit state: waiting, then committed.
 */
namespace Alachisoft.NCache.Extensibility.Module
{
    public class CommitStatus
    {
      public const byte Waiting = 1;
      public const byte Committed = 2;
    }
}
