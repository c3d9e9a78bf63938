namespace SensorEvaluation.Common
{
    using System;
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on each item (also on each key-value pair of a dictionary).
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // Runs eagerly. A null source throws, and an exception in the action stops the loop.
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
