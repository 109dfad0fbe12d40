/*
 * Works like IntGuardian for a long: the field keeps the value XORed with a key that advances on
 * every set, so the stored bits change even when the same number is assigned again.
 */
namespace MemoryGuardian
{
    /// <summary>
    /// Keeps a long XORed with the key shagger, which moves on with every assignment.
    /// </summary>
    public class LongGuardian
    {
        private long shagethed;
        private long shagger = 1;

        public LongGuardian()
        {
            Value = 0;
        }

        public LongGuardian(long initialValue)
        {
            Value = initialValue;
        }

        ~LongGuardian()
        {
            shagethed = 0;
            shagger = 0;
        }

        public long Value
        {
            get { return shagethed ^ shagger; }
            set
            {
                // The key runs 2..long.MaxValue, then 1, and is never 0.
                if (shagger++ == long.MaxValue)
                    shagger = 1;
                // Example: new LongGuardian(10) steps the key from 1 to 2 and stores 10 ^ 2 = 8;
                // reading gives 8 ^ 2 = 10.
                shagethed = value ^ shagger;
            }
        }
        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator long(LongGuardian ig)
        {
            // A null guardian converts to 0 instead of throwing.
            if ((object)ig != null)
                return ig.Value;
            else
                return 0;
        }
        public static implicit operator LongGuardian(long i)
        {
            return new LongGuardian(i);
        }

        public static bool operator ==(LongGuardian g1, LongGuardian g2)
        {
            // Two nulls are equal, a null and an instance are not, and two instances compare their
            // decoded values.
            if ((object)g2 == null) return (object)g1 == null;
            if ((object)g1 == null) return false;
            return g1.Value == g2.Value;
        }
        public static bool operator !=(LongGuardian g1, LongGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return obj is LongGuardian && this == (LongGuardian)obj;
        }
        /// <summary>
        /// Hashing the decoded value gives equal guardians equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
