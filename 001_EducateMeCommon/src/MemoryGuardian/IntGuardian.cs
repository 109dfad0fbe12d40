/*
 * Wraps an int so its plain value is not kept in a field: the field holds the value XORed with a
 * key that steps on at each set, and the getter XORs the two back.
 */
namespace MemoryGuardian
{
    /// <summary>
    /// Keeps an int XORed with the key shagger, which moves on with every assignment.
    /// </summary>
    public class IntGuardian
    {
        private int shagethed;
        private int shagger = 1;

        public IntGuardian()
        {
            Value = 0;
        }

        public IntGuardian(int initialValue)
        {
            Value = initialValue;
        }

        ~IntGuardian()
        {
            shagethed = 0;
            shagger = 0;
        }

        public int Value
        {
            get { return shagethed ^ shagger; }
            set
            {
                // The key runs 2..int.MaxValue, then 1, and is never 0.
                if (shagger++ == int.MaxValue)
                    shagger = 1;
                // Example: new IntGuardian(5) moves the key from 1 to 2 and stores 5 ^ 2 = 7,
                // which Value reads back as 7 ^ 2 = 5.
                shagethed = value ^ shagger;
            }
        }
        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator int(IntGuardian ig)
        {
            if ((object)ig != null)
                return ig.Value;
            else
                return 0;
        }
        /// <summary>
        /// Assigning an int builds a new instance with a fresh key instead of setting the Value of
        /// an existing one.
        /// </summary>
        public static implicit operator IntGuardian(int i)
        {
            return new IntGuardian(i);
        }

        public static bool operator ==(IntGuardian g1, IntGuardian g2)
        {
            // The object casts keep the null tests from calling this operator again.
            if ((object)g2 == null) return (object)g1 == null;
            if ((object)g1 == null) return false;
            return g1.Value == g2.Value;
        }
        public static bool operator !=(IntGuardian g1, IntGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return obj is IntGuardian && this == (IntGuardian)obj;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
