using System;

namespace ShadowSense.Utils
{
    /// <summary>
    /// In-place shifts of an array's elements. ShiftUp moves every element count places towards
    /// the end (the first count places become default); ShiftDown moves them towards the start.
    /// </summary>
    internal static class ArrayShiftExtensions
    {
        public static void ShiftUp<T>(this T[] array, int count = 1)
        {
            if (count <= 0) return;
            if (count >= array.Length) { Array.Clear(array, 0, array.Length); return; }
            Array.Copy(array, 0, array, count, array.Length - count);
            Array.Clear(array, 0, count);
        }

        public static void ShiftDown<T>(this T[] array, int count = 1)
        {
            if (count <= 0) return;
            if (count >= array.Length) { Array.Clear(array, 0, array.Length); return; }
            Array.Copy(array, count, array, 0, array.Length - count);
            Array.Clear(array, array.Length - count, count);
        }
    }
}
