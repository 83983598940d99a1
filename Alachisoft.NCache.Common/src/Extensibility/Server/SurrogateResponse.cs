/*
 * Result of a surrogate call: whether it succeeded, the returned value, and flags that tell the
 * caller how to handle the result.
 */
namespace Alachisoft.NCache.Common.Extensibility.Server
{
    public class SurrogateResponse
    {
        public bool Success { get; set; }

        public object Response { get; set; }

        public bool IsSurrogateObject { get; set; }

        public bool AddToObject { get; set; }

        public bool Dispose { get; set; }

        public bool ReplicateOperation { get; set; }
    }
}
