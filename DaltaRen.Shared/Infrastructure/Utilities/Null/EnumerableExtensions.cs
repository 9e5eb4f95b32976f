using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Shared.Infrastructure.Utilities.Null
{
    public static class EnumerableExtensions
    {
        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return !source.IsNotNullOrEmpty();
        }
    }
}
