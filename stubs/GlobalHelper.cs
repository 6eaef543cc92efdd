// Stand-in for global.helper, the maker's helper library (not served by any registry):
// only the members that src/ calls.
using System;
using System.Collections.Generic;

namespace @global.helper
{
    public static class Utils
    {
        public static bool IsList(object value)
        {
            return value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>);
        }

        public static bool IsDictionary(object value)
        {
            return value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>);
        }

        public static bool IsConsolePresent()
        {
            try
            {
                return Console.WindowHeight > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
