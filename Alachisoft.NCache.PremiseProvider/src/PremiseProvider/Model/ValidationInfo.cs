/*
 * Immutable result of a sync check.
 */
namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class ValidationInfo
    {
        /// <summary>
        /// The defaults describe success: code 0, the in-sync message and an empty node.
        /// </summary>
        public ValidationInfo(int validationcode = 0, string errorMessage = "Cache is in sync across all server nodes.", string node = "")
        {
            this.validationCode = validationcode;
            this.ErrorMessage = errorMessage;
            this.Node = node;
        }

        public int validationCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string Node { get; private set; }
    }
}
