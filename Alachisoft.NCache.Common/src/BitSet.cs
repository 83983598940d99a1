namespace Alachisoft.NCache.Common
{
    /// <summary>Eight flags packed in one byte.</summary>
    public partial class BitSet
    {
        private byte _bitset;

        public BitSet()
        {
        }

        public BitSet(byte bitset)
        {
            _bitset = bitset;
        }

        public byte Data
        {
            get => _bitset;
            set => _bitset = value;
        }

        public void SetBit(byte bits) => _bitset |= bits;

        public void UnsetBit(byte bits) => _bitset &= (byte)~bits;

        /// <summary>True when every one of the given bits is set.</summary>
        public bool IsBitSet(byte bits) => (_bitset & bits) == bits;

        public bool IsAnyBitSet(byte bits) => (_bitset & bits) != 0;
    }
}
