/*
 * Keeps a DateTime only as its tick count in a LongGuardian field and rebuilds the DateTime from
 * those ticks on each read. Conversions and equality go through Value, and a null instance
 * converts to DateTime.MinValue.
 */
using System;

namespace MemoryGuardian
{
    public class DateTimeGuardian
    {
        private LongGuardian ticks;

        /// <summary>
        /// Leaves ticks unassigned; only the DateTime constructor or a set fills it.
        /// </summary>
        public DateTimeGuardian()
        {
        }

        public DateTimeGuardian(DateTime initialValue)
        {
            Value = initialValue;
        }

        ~DateTimeGuardian()
        {
            ticks = null;
        }

        public DateTime Value
        {
            // Only Ticks is stored, so the rebuilt DateTime has Kind Unspecified whatever Kind was
            // set.
            get { return new DateTime(ticks); }
            set { ticks = value.Ticks; }
        }
        public override string ToString()
        {
            return Value.ToString();
        }

        public static implicit operator DateTime(DateTimeGuardian dtg)
        {
            if (dtg != null)
                return dtg.Value;
            else
                return DateTime.MinValue;
        }
        public static implicit operator DateTimeGuardian(DateTime dt)
        {
            return new DateTimeGuardian(dt);
        }

        public static bool operator ==(DateTimeGuardian g1, DateTimeGuardian g2)
        {
            // Two nulls are equal, and a null side never equals an instance.
            if ((object)g1 == null || (object)g2 == null) return (object)g1 == (object)g2;
            return g1.Value == g2.Value;
        }
        public static bool operator !=(DateTimeGuardian g1, DateTimeGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return obj is DateTimeGuardian && this == (DateTimeGuardian)obj;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
