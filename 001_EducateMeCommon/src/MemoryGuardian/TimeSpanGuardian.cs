/*
 * Holds a TimeSpan as its tick count inside a LongGuardian and converts it back on each read.
 * Implicit conversions let it stand in for a TimeSpan in both directions, and equality compares
 * the held values.
 */
using System;

namespace MemoryGuardian
{
    public class TimeSpanGuardian
    {

        /// <summary>
        /// Value's setter replaces this object with a new one built from the ticks instead of
        /// changing it.
        /// </summary>
        private LongGuardian ticks = new LongGuardian();

        public TimeSpanGuardian()
        {
        }

        public TimeSpanGuardian(TimeSpan initialValue)
        {
            Value = initialValue;
        }

        ~TimeSpanGuardian()
        {
            ticks = null;
        }

        public TimeSpan Value
        {
            get
            {
                return new TimeSpan((long)ticks);
            }
            set
            {
                ticks = (LongGuardian)(value.Ticks);
            }
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator TimeSpan(TimeSpanGuardian tsg)
        {
            if ((object)tsg != null)
                return tsg.Value;
            // A null guardian converts to a zero TimeSpan.
            return (new TimeSpan((long)0));
        }

        public static implicit operator TimeSpanGuardian(TimeSpan ts)
        {
            return (new TimeSpanGuardian(ts));
        }

        public static bool operator ==(TimeSpanGuardian ts1, TimeSpanGuardian ts2)
        {
            // The casts to object keep this operator from calling itself. Two nulls are equal; a
            // single null is not.
            if (((object)ts1 == null) || ((object)ts2 == null))
                return ((object)ts1 == (object)ts2);

            return ts1.Value == ts2.Value;
        }

        public static bool operator !=(TimeSpanGuardian ts1, TimeSpanGuardian ts2)
        {
            if (((object)ts1 == null) || ((object)ts2 == null))
                return !((object)ts1 == (object)ts2);

            return ts1.Value != ts2.Value;
        }

        public override bool Equals(object obj)
        {
            // Only another TimeSpanGuardian can be equal; a plain TimeSpan passed as an object is
            // not.
            return obj is TimeSpanGuardian && this == (TimeSpanGuardian)obj;
        }

        public override int GetHashCode()
        {
            // Hashes the held value, so guardians that compare equal hash alike.
            return Value.GetHashCode();
        }
    }
}
