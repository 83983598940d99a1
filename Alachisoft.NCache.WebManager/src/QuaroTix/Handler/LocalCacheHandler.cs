/*
 * Declares an empty LocalCacheHandler class with no members.
 */
using Microsoft.Extensions.Logging;

namespace QuaroTix.Handler
{
    public class LocalCacheHandler
    {
    }
}
