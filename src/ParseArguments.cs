using System;
using System.Collections.Generic;

namespace Zalmerio.CommandLine
{
    /// <summary>
    /// Splits a command line into unnamed values and options.
    /// </summary>
    /// <remarks>
    /// The words before the first option are stored under the empty name. A word that starts with
    /// "--" (or "-" when single dash options are allowed) is an option, and the words after it up to
    /// the next option are its values; an option without values is a flag.
    /// </remarks>
    public class ParseArguments
    {
        #region Constructor

        /// <summary>
        /// Create a new instance of the ParseArguments class.
        /// </summary>
        /// <param name="ignoreCase">True: option names match without regard to case</param>
        /// <param name="singleDashOptions">True: a word starting with a single '-' is an option too</param>
        /// <param name="multipleValues">True: an option takes all the words up to the next option, else only the first one</param>
        public ParseArguments(bool ignoreCase, bool singleDashOptions, bool multipleValues)
        {
            this.singleDashOptions = singleDashOptions;
            this.multipleValues = multipleValues;
            this.allValues = new Dictionary<string, List<string>>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        #endregion

        #region Public access

        /// <summary>
        /// Parse a command line; earlier results are discarded.
        /// </summary>
        /// <param name="args">Command line words</param>
        public void Parse(string[] args)
        {
            this.allValues.Clear();
            List<string> values = this.GetOrAdd(string.Empty);
            foreach (string arg in args)
            {
                bool isOption = arg.StartsWith("--", StringComparison.Ordinal)
                    || (this.singleDashOptions && arg.Length > 1 && arg[0] == '-');
                if (isOption)
                {
                    values = this.GetOrAdd(arg);
                }
                else if (values.Count == 0 || this.multipleValues || values == this.allValues[string.Empty])
                {
                    values.Add(arg);
                }
                else
                {
                    this.allValues[string.Empty].Add(arg);
                }
            }
        }

        /// <summary>
        /// True when the name was given on the command line.
        /// </summary>
        public bool Exists(string name)
        {
            return this.allValues.ContainsKey(name);
        }

        /// <summary>
        /// Number of values of a name; 0 for a flag or an absent name.
        /// </summary>
        public int GetValueCount(string name)
        {
            List<string> values;
            return this.allValues.TryGetValue(name, out values) ? values.Count : 0;
        }

        /// <summary>
        /// First value of a name, or null.
        /// </summary>
        public string GetValue(string name)
        {
            return this.GetValueByIndex(name, 0);
        }

        /// <summary>
        /// Value of a name at an index, or null when the name is absent or the index past the end.
        /// </summary>
        public string GetValueByIndex(string name, int index)
        {
            List<string> values;
            if (this.allValues.TryGetValue(name, out values) && index >= 0 && index < values.Count)
            {
                return values[index];
            }

            return null;
        }

        #endregion

        #region Local area

        private List<string> GetOrAdd(string name)
        {
            List<string> values;
            if (!this.allValues.TryGetValue(name, out values))
            {
                values = new List<string>();
                this.allValues.Add(name, values);
            }

            return values;
        }

        /// <summary>
        /// Values by name; the unnamed values are stored under the empty name
        /// </summary>
        private Dictionary<string, List<string>> allValues;

        private bool singleDashOptions;
        private bool multipleValues;

        #endregion
    }
}
