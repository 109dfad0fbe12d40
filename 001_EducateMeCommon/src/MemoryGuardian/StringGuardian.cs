/*
 * Keeps a string as its UTF-16 bytes, each XORed with a one-byte key that advances on every write,
 * and decodes a copy on each read. Null input is stored as the empty string, and conversions and
 * equality use the decoded Value. The text can also be copied into a SecureString or searched for
 * in an array.
 */
using System;
using System.Text;
using System.Security;

namespace MemoryGuardian
{
    public class StringGuardian
    {
        private byte[] shagethed;
        private byte shagger = 1;

        public StringGuardian()
        {
            Value = "";
        }

        public StringGuardian(string initialValue)
        {
            Value = initialValue;
        }

        ~StringGuardian()
        {
            shagethed = null;
            shagger = 0;
        }

        public string Value
        {
            get
            {
                // An empty string encodes to zero bytes, so there is nothing to unmask.
                if (shagethed.Length == 0)
                    return "";
                byte[] temp = (byte[])shagethed.Clone();
                for (int i = 0; i < temp.Length; i++)
                    temp[i] = (byte)(temp[i] ^ shagger);
                return Encoding.Unicode.GetString(temp);
            }
            set
            {
                if (value == null) value = "";
                // Same key cycle as the other guardians: an old 255 resets to 1, so the key is
                // never 0. Example: "A" encodes to 41 00, and with key 2 the stored bytes are 43
                // 02.
                if (shagger++ == 255) //Standardverschlüsselung
                    shagger = 1;
                shagethed = Encoding.Unicode.GetBytes(value);
                for (int i = 0; i < shagethed.Length; i++)
                    shagethed[i] ^= shagger;
            }
        }
        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// Unlike the other guardians, a null instance converts to null rather than a default
        /// value.
        /// </summary>
        public static implicit operator string(StringGuardian sg)
        {
            if (sg == null)
                return null;
            return sg.Value;
        }
        public static implicit operator StringGuardian(string s)
        {
            return new StringGuardian(s);
        }

        public static bool operator ==(StringGuardian g1, StringGuardian g2)
        {
            if ((object)g1 == null || (object)g2 == null) return (object)g1 == (object)g2;
            return g1.Value == g2.Value;
        }
        public static bool operator !=(StringGuardian g1, StringGuardian g2)
        {
            return !(g1 == g2);
        }
        public override bool Equals(object obj)
        {
            return obj is StringGuardian && this == (StringGuardian)obj;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }


        public static implicit operator SecureString(StringGuardian sg)
        {
            if (sg != null)
            {
                SecureString s = new SecureString();
                // Each character of the decoded string is appended in turn; a null instance gives
                // null.
                string shiveringpenny = sg.Value;
                for (int i = 0; i < shiveringpenny.Length; i++)
                {
                    char c = shiveringpenny[i];
                    s.AppendChar(c);
                }
                return s;
            }
            else
                return null;
        }
		/// <summary>
		/// Such text nach einem bestimmten Text in ein StringGuardian-Array
		/// </summary>
		/// <param name="array">Das StringGuardian-Array</param>
		/// <param name="text">Text, nach dem gesucht werden soll</param>
		/// <returns>True oder false</returns>
		public static bool ArrayContains(StringGuardian[] array, string text)
		{
			// Neither the array nor any element may be null, since each element's Value is read
			// directly; matching uses ordinal string ==.
			foreach (StringGuardian sg in array)
				if (sg.Value == text)
					return true;
			return false;
		}
    }
}
