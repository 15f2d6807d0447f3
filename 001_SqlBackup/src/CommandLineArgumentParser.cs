/*
 * Wraps each command-line token in a node that shares the full token list and knows its own
 * position. Callers can look up a flag by its exact text and then step to the tokens after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlBackup
{

    public class CommandLineArgumentParser
    {
        private readonly List<CommandLineArgument> _arguments;

        public CommandLineArgumentParser(string[] args)
        {
            _arguments = new List<CommandLineArgument>();

            for (int i = 0; i < args.Length; i++)
            {
                // Every node holds the same list reference, which is how Next and Previous read
                // neighbours by index.
                _arguments.Add(new CommandLineArgument(_arguments, i, args[i]));
            }
        }

        public static CommandLineArgumentParser Parse(string[] args)
        {
            return new CommandLineArgumentParser(args);
        }

        public CommandLineArgument Get(string argumentName)
        {
            // Comparison is exact and case-sensitive. With duplicate tokens the first occurrence
            // wins, and an absent name gives null.
            return _arguments.FirstOrDefault(p => p.ToString() == argumentName);
        }

        /// <summary>
        /// Despite its name this is an iterator method, so the list is read lazily when the
        /// sequence is enumerated.
        /// </summary>
        public IEnumerable<CommandLineArgument> GetEnumerator()
        {
            foreach (var argument in _arguments)
            {
                yield return argument;
            }
        }

        public bool Has(string argumentName)
        {
            return _arguments.Count(p => p.ToString() == argumentName) > 0;
        }
    }

    public class CommandLineArgument
    {
        private readonly List<CommandLineArgument> _arguments;
        private readonly string _argumentText;
        private readonly int _index;

        internal CommandLineArgument(List<CommandLineArgument> args, int index, string argument)
        {
            _arguments = args;
            _index = index;
            _argumentText = argument;
        }

        public CommandLineArgument Next
        {
            get
            {
                if (_index < _arguments.Count - 1)
                {
                    return _arguments[_index + 1];
                }
                return null;
            }
        }

        public CommandLineArgument Previous
        {
            get
            {
                if (_index > 0)
                {
                    return _arguments[_index - 1];
                }
                return null;
            }
        }

        public CommandLineArgument Take()
        {
            return Next;
        }

        /// <summary>
        /// Collects up to count following tokens and stops early at the end. For tokens a b c,
        /// a.Take(5) yields b and c, and a count of 0 or less yields an empty list.
        /// </summary>
        public IEnumerable<CommandLineArgument> Take(int count)
        {
            List<CommandLineArgument> rst = new List<CommandLineArgument>();
            CommandLineArgument val = this;
            for (int i=0;i<count;i++)
            {
                CommandLineArgument temp = val.Next;
                if (temp==null)
                {
                    break;
                }
                rst.Add(temp);
                val = temp;
            }
            return rst;
        }

        /// <summary>
        /// Lets a node be used directly as a string. A null node throws NullReferenceException
        /// here, so check Get's result before converting.
        /// </summary>
        public static implicit operator string(CommandLineArgument argument)
        {
            return argument._argumentText;
        }

        public override string ToString()
        {
            return _argumentText;
        }
    }
}
