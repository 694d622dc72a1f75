using System;

namespace LORVARA.LordaRia
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the index of the first item that matches, else -1.
        /// </summary>
        public static int FindIndex<T>(T[] items, Predicate<T> match)
        {
            return Array.FindIndex(items, match);
        }
    }
}
