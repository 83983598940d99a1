/*
 * Wraps the resolver's ResolutionAction in an object that sets it once in the constructor and
 * keeps it read-only after.
 */
namespace Alachisoft.NCache.Runtime.Bridge
{
    /// <summary>
    /// A conflict resolver's answer.
    /// </summary>
    public class ConflictResolution
    {
        public ConflictResolution(ResolutionAction resolutionAction)
        {
            ResolutionAction = resolutionAction;
        }

        public ResolutionAction ResolutionAction { get; }
    }
}
