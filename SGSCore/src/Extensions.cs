/*
 * Returns the next enum value in Enum.GetValues order (ascending underlying value); the last value
 * returns itself.
 */
using System;

public static class Extensions
{
    public static T Next<T>(this T src) where T : struct
    {
        if (!typeof(T).IsEnum) throw new ArgumentException(
            String.Format("Argument {0} is not an Enum", typeof(T).FullName));

        T[] Arr = (T[])Enum.GetValues(src.GetType());
        int j = Array.IndexOf(Arr, src) + 1;
        return (Arr.Length == j) ? src : Arr[j];
    }
}
