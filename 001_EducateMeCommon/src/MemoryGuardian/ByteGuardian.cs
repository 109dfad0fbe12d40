/*
 * Holds a byte XOR-masked with a key that changes on every write, and the getter unmasks it with
 * the same key. Conversions, equality and hashing use the unmasked Value, and a null instance
 * converts to 0.
 */
namespace MemoryGuardian
{
    /// <summary>
    /// Ein byte mit dem Bewachungssystem "Shaggerey"
    /// </summary>
    public class ByteGuardian
    {
        /// <summary>
        /// Masked byte; shagethed ^ shagger always gives the current value.
        /// </summary>
        private byte shagethed;
        private byte shagger;

        /// <summary>
        /// Erstellt einen neuen ByteGuardian
        /// </summary>
        public ByteGuardian()
        {
            Value = 0;
        }
        /// <summary>
        /// Erstellt einen neuen ByteGuardian
        /// </summary>
        /// <param name="initialValue">Anfangswert</param>
        public ByteGuardian(byte initialValue)
        {
            Value = initialValue;
        }

        ~ByteGuardian()
        {
            shagethed = 0;
            shagger = 0;
        }

        public byte Value
        {
            get 
            { 
                return (byte)(shagethed ^ shagger); 
            }
            set 
            {
                // The key cycles from 1 to 255 and never becomes 0, which would leave the value
                // unmasked: at 255 it resets to 0 and the pre-increment below makes it 1. Example:
                // a first set of 5 with key 0 moves the key to 1 and stores 5 ^ 1 = 4, and reading
                // gives 4 ^ 1 = 5.
                if (shagger == byte.MaxValue) shagger = 0;
                shagethed = (byte)(value ^ ++shagger);
            }
        }
        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator byte(ByteGuardian bg)
        {
            if (bg != null)
                return bg.Value;
            else
                return 0;
        }
        public static implicit operator ByteGuardian(byte b)
        {
            return new ByteGuardian(b);
        }

        public static bool operator ==(ByteGuardian g1, ByteGuardian g2)
        {
            if ((object)g1 == null || (object)g2 == null) return (object)g1 == (object)g2;
            return g1.Value == g2.Value;
        }
        public static bool operator !=(ByteGuardian g1, ByteGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return obj is ByteGuardian && this == (ByteGuardian)obj;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
