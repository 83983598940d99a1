/*
 * Reads two boolean flags from an OperationContext, each false when the context is null or lacks
 * the field, so callers need no checks of their own.
 */
using System;
using Alachisoft.NCache.Caching;

namespace Alachisoft.NCache.DataPersistence.Util
{
    /// <summary>
    /// The persistence flags an OperationContext carries; the data types read them on every change.
    /// </summary>
    static internal partial class PersistenceStoreUtil
    {
        internal static bool IsPersistenceEnabled(OperationContext context)
        {
            if (context != null && context.Contains(OperationContextFieldName.PersistenceContext))
            {
                // Convert.ToBoolean accepts a stored bool or a "True"/"False" string; a null value
                // gives false.
                return Convert.ToBoolean(context.GetValueByField(OperationContextFieldName.PersistenceContext));

            }

            return false;

        }

        internal static bool IsPersistenceLoggedOperation(OperationContext context)
        {
            if (context != null && context.Contains(OperationContextFieldName.IsBulkPersistenceIgnored))
            {
                // The result is the IsBulkPersistenceIgnored field's value, read the same way as
                // the persistence flag above.
                return Convert.ToBoolean(context.GetValueByField(OperationContextFieldName.IsBulkPersistenceIgnored));
            }

            return false;
        }
    }
}
