using System;

namespace EducateMeCommon
{
    /// <summary>
    /// One shared random generator, so that numbers drawn in quick succession differ.
    /// </summary>
    public static class Random2
    {
        static Random rnd = new Random();

        /// <summary>
        /// A number from min up to, but not including, max.
        /// </summary>
        public static int GetNext(int min, int max)
        {
            lock (rnd)
                return rnd.Next(min, max);
        }

        /// <summary>
        /// A character from min to max, both included.
        /// </summary>
        public static char GetChar(char min, char max)
        {
            return (char)GetNext(min, max + 1);
        }
    }
}
