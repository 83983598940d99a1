/*
 * Holds two plain int counters, input and output, that callers increment, set or zero; none of the
 * members synchronize access.
 */
namespace Alachisoft.NCache.Bridging.Statistics
{
    class ReplicatorStats
    {
        #region	    Private Data
        private int _input;
        private int _output;
        #endregion
        #region	    Public methods

        /// <summary>
        /// Zeroes both counters together.
        /// </summary>
        public void Reset()
        {
              _input = 0;
             _output = 0;
        }
        public int Input
        {
            get { return _input; }
            set { _input = value; }
        }

        public int Output
        {
            get { return _output; }
            set { _output = value; }
        }

        public void IncrementInput()
        {
            _input++;
        }

        public void IncrementOutput()
        {
            _output++;
        }
        public override string ToString()
        {
            // Formats both counters on two lines, for example "INPUT: 3" followed by "OUTPUT: 2".
            return "INPUT: " + Input.ToString() + "\nOUTPUT: " + Output.ToString();
        }
        #endregion
    }
}
