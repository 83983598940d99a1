namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// An extensible dependency that is told of a change instead of being asked: the subclass
    /// calls OnDependencyChanged from its own notification, and HasChanged reports it.
    /// </summary>
    public abstract class NotifyExtensibleDependency : ExtensibleDependency
    {
        private volatile bool _hasChanged;

        public override bool HasChanged => _hasChanged;

        protected void OnDependencyChanged()
        {
            _hasChanged = true;
        }
    }
}
