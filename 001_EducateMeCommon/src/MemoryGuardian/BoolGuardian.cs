/*
 * Keeps a boolean as two ByteGuardian values: a random nonzero marker, and a slot that holds that
 * marker for true or zero for false, so true has no fixed byte pattern. Each set draws a new
 * marker, and reading compares the slot with the marker. Conversions and equality go through
 * Value, with null counted as false.
 */
using System;

namespace MemoryGuardian
{
    public class BoolGuardian
    {
        private ByteGuardian valtrue;
        private ByteGuardian val = (byte)0;

        public BoolGuardian()
        {
            Value = false;
        }

        public BoolGuardian(bool initialValue)
        {
            Value = initialValue;
        }

        ~BoolGuardian()
        {
            val = null;
            valtrue = null;
        }

        public bool Value
        {
            get
            {
                return (val == valtrue);
            }
            set
            {
                Random r = new Random();
                // Next(0, 254) yields 0 to 253, so the marker falls in 1 to 254 and can never
                // equal the zero stored for false.
                valtrue = (byte)(1 + r.Next(0, 254));
                if (value)
                    val = valtrue;
                else
                    val = (byte)0;
            }
        }
        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator bool(BoolGuardian bg)
        {
            return (object)bg != null && bg.Value;
        }
        public static implicit operator BoolGuardian(bool b)
        {
            return new BoolGuardian(b);
        }

        public static bool operator ==(BoolGuardian g1, BoolGuardian g2)
        {
            // A null side counts as false: null == new BoolGuardian(false) is true, and null ==
            // new BoolGuardian(true) is false.
            if ((object)g2 == null) return (object)g1 == null || !g1.Value;
			if ((object)g1 == null) return (object)g2 == null || !g2.Value;
			else return g1.Value == g2.Value;
        }
        public static bool operator !=(BoolGuardian g1, BoolGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return (obj == null || obj is BoolGuardian) && this == (BoolGuardian)obj;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
