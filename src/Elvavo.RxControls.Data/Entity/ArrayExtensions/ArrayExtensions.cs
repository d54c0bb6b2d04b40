/*
 * Calls a delegate once for every index combination of an array of any rank. An index counter
 * advances like an odometer, with dimension 0 varying fastest.
 */
using System;

namespace Elvavo.RxControls.Data.Entity.ArrayExtensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Invokes the delegate for every element in a multi-dimensional array.
        /// </summary>
        public static void ForEach(this Array array, Action<Array, int[]> action)
        {
            // Without this, an empty dimension would still produce one call at index zero.
            if (array.LongLength == 0) return;
            ArrayTraverse walker = new ArrayTraverse(array);
            // The same Position array is passed each time and then changed, so callers must copy
            // it to keep it.
            do action(array, walker.Position);
            while (walker.Step());
        }
    }

    internal class ArrayTraverse
    {
        public int[] Position;
        private int[] MaxLengths { get; set; }

        public ArrayTraverse(Array array)
        {
            MaxLengths = new int[array.Rank];
            for (int i = 0; i < array.Rank; ++i)
            {
                MaxLengths[i] = array.GetLength(i) - 1;
            }
            Position = new int[array.Rank];
        }

        /// <summary>
        /// E.g. on a 2x3 array, [1,0] steps to [0,1]; returns false after the last index.
        /// </summary>
        public bool Step()
        {
            for (int i = 0; i < Position.Length; ++i)
            {
                if (Position[i] < MaxLengths[i])
                {
                    Position[i]++;
                    for (int j = 0; j < i; j++)
                    {
                        Position[j] = 0;
                    }
                    return true;
                }
            }
            return false;
        }



    }
}
