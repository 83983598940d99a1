using System.Collections.Generic;


namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    /// <summary>
    ///  Class encapsulating the arguments passed to a method.
    /// </summary>
    public class MethodArguments
    {
        private List<object> _arguments = new List<object>();

        public MethodArguments()
        {

        }

        public MethodArguments(object[] argument)
        {
            // Throws if argument is null. The empty constructor is for an empty list.
            _arguments.AddRange(argument);
        }

        /// <summary>
        ///  A collection of arguments passed to the method.
        /// </summary>
        public virtual List<object> Arguments
        {
            // Returns the live list, so changes made by the caller affect these arguments.
            get { return _arguments; }
        }

        /// <summary>
        /// Add an argument to the collection.
        /// </summary>
        /// <param name="argument"></param>
        public virtual void Add(object argument)
        {
            _arguments.Add(argument);
        }

        /// <summary>
        /// Add a collection of arguments to our collection
        /// </summary>
        /// <param name="arguments"></param>
        public virtual void Add(IEnumerable<object> arguments)
        {
            _arguments.AddRange(arguments);
        }

        /// <summary>
        /// Remove an argument from the collection.
        /// </summary>
        /// <param name="argumentToRemove"></param>
        /// <returns></returns>
        public virtual bool Remove(object argumentToRemove)
        {
            return _arguments.Remove(argumentToRemove);
        }
    }
}
