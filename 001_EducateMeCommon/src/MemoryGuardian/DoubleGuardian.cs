/*
 * Keeps a double as its eight BitConverter bytes, each XORed with a one-byte key that advances on
 * every write. Reading XORs a copy with the same key. Conversions, equality and hashing use that
 * decoded Value, and null converts to 0.
 */
using System;
using System.Text;

namespace MemoryGuardian
{
    public class DoubleGuardian
    {
        private byte[] shagethed;
        private byte shagger = 1;

        public DoubleGuardian()
        {
            Value = 0;
        }

        public DoubleGuardian(double initialValue)
        {
            Value = initialValue;
        }

        ~DoubleGuardian()
        {
            shagethed = null;
            shagger = 0;
        }

        public double Value
        {
            get
            {
                // Works on a clone so the stored masked bytes stay unchanged between reads.
                byte[] temp = (byte[])shagethed.Clone();
                for (int i = 0; i < temp.Length; i++)
                    temp[i] = (byte)(temp[i] ^ shagger);
                return BitConverter.ToDouble(temp, 0);
            }
            set
            {
                // The post-increment tests the old key: an old 255 wraps and is reset to 1, so the
                // key runs 2, 3, …, 255, 1, 2 and is never 0. The first set in a constructor moves
                // it from 1 to 2.
                if (shagger++ == 255) //Standardverschlüsselung
                    shagger = 1;
                shagethed = BitConverter.GetBytes(value);
                for (int i = 0; i < shagethed.Length; i++)
                    shagethed[i] ^= shagger;
            }
        }
        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator double(DoubleGuardian dg)
        {
            if (dg != null)
                return dg.Value;
            else
                return 0;
        }
        public static implicit operator DoubleGuardian(double d)
        {
            return new DoubleGuardian(d);
        }

        public static bool operator ==(DoubleGuardian g1, DoubleGuardian g2)
        {
            // Two nulls are equal. A null side never equals an instance.
            if ((object)g1 == null || (object)g2 == null) return (object)g1 == (object)g2;
            // Compares decoded doubles, so two guardians holding NaN are not equal.
            return g1.Value == g2.Value;
        }
        public static bool operator !=(DoubleGuardian g1, DoubleGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return obj is DoubleGuardian && this == (DoubleGuardian)obj;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
