using System;
using System.Collections.Generic;
using Mono.Options;

namespace Burst.Options
{
    public static class OptionUtil
    {
        /// <summary>
        /// Splits an option value into its non-empty entries, e.g. "a;;b" gives a and b. An empty
        /// value is an error that names the option.
        /// </summary>
        public static List<string> ParseSeparated(string optionName, string value, string separator)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new OptionException($"Missing value for option --{optionName}", optionName);
            }

            return new List<string>(value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
