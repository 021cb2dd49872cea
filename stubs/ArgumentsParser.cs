// Replacement for the utility library's command-line parser, written from what Program.cs calls:
// `-x` short names, `--name` long names, values after '=' or in the next argument.
namespace BaseLib.OS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Parses command-line arguments against the configured ones and calls their handlers.
    /// </summary>
    public class ArgumentsParser
    {
        /// <summary>
        /// How an argument is given.
        /// </summary>
        [Flags]
        public enum CommandArgumentFlags
        {
            None = 0,
            NeedsArgument = 1
        }

        private class Definition
        {
            public string ShortName;
            public string LongName;
            public string Description;
            public CommandArgumentFlags Flags;
            public Action<ArgumentsParser, string> Handler;

            public string Key => ShortName ?? LongName;
            public bool NeedsArgument => (Flags & CommandArgumentFlags.NeedsArgument) != 0;

            public string Names => string.Join(", ", new[] { ShortName == null ? null : "-" + ShortName, "--" + LongName }.Where(a => a != null))
                                   + (NeedsArgument ? " <value>" : "");
        }

        private readonly List<Definition> m_definitions = new List<Definition>();

        /// <summary>
        /// The configured flags given, by short name when the argument has one, else by long name.
        /// </summary>
        public ISet<string> NonParams { get; } = new HashSet<string>();

        /// <summary>
        /// The values of the configured arguments given, keyed as <see cref="NonParams"/>.
        /// </summary>
        public IDictionary<string, string> Params { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Flags given that are not configured, as typed without dashes.
        /// </summary>
        public List<string> UnconfiguredNonparams { get; } = new List<string>();

        /// <summary>
        /// key=value options given that are not configured.
        /// </summary>
        public IDictionary<string, string> UnconfiguredParams { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Arguments that do not start with '-'.
        /// </summary>
        public List<string> PlainArgs { get; } = new List<string>();

        /// <summary>
        /// Printed above the usage line.
        /// </summary>
        public string ApplicationDescription { get; set; }

        /// <summary>
        /// Configures a flag.
        /// </summary>
        public void Argument(string a_shortName, string a_longName, string a_description)
        {
            Argument(a_shortName, a_longName, a_description, CommandArgumentFlags.None, null);
        }

        /// <summary>
        /// Configures a flag with a handler that <see cref="Parse"/> calls when it is given.
        /// </summary>
        public void Argument(string a_shortName, string a_longName, string a_description, Action<ArgumentsParser, string> a_handler)
        {
            Argument(a_shortName, a_longName, a_description, CommandArgumentFlags.None, a_handler);
        }

        /// <summary>
        /// Configures an argument with flags.
        /// </summary>
        public void Argument(string a_shortName, string a_longName, string a_description, CommandArgumentFlags a_flags)
        {
            Argument(a_shortName, a_longName, a_description, a_flags, null);
        }

        /// <summary>
        /// Configures an argument with flags and a handler that <see cref="Parse"/> calls with its
        /// value (null for a flag).
        /// </summary>
        public void Argument(string a_shortName, string a_longName, string a_description, CommandArgumentFlags a_flags, Action<ArgumentsParser, string> a_handler)
        {
            m_definitions.Add(new Definition { ShortName = a_shortName, LongName = a_longName, Description = a_description, Flags = a_flags, Handler = a_handler });
        }

        /// <summary>
        /// Sorts the arguments into the collections, then calls the handler of each configured
        /// argument given; true when a handler was called.
        /// </summary>
        public bool Parse(string[] a_args)
        {
            var given = new List<Tuple<Definition, string>>();
            for (int i = 0; i < a_args.Length; i++)
            {
                var arg = a_args[i];
                if (!arg.StartsWith("-") || arg.Length == 1)
                {
                    PlainArgs.Add(arg);
                    continue;
                }

                var isLong = arg.StartsWith("--");
                var name = arg.Substring(isLong ? 2 : 1);
                string value = null;
                var eq = name.IndexOf('=');
                if (eq >= 0)
                {
                    value = name.Substring(eq + 1);
                    name = name.Substring(0, eq);
                }

                var definition = m_definitions.FirstOrDefault(d => (isLong ? d.LongName : d.ShortName) == name);
                if (definition == null)
                {
                    if (value == null)
                        UnconfiguredNonparams.Add(name);
                    else
                        UnconfiguredParams[name] = value;
                    continue;
                }

                if (definition.NeedsArgument)
                {
                    if (value == null && i + 1 < a_args.Length)
                        value = a_args[++i];
                    Params[definition.Key] = value;
                }
                else
                    NonParams.Add(definition.Key);
                given.Add(Tuple.Create(definition, value));
            }

            var handled = false;
            foreach (var g in given.Where(g => g.Item1.Handler != null))
            {
                g.Item1.Handler(this, g.Item2);
                handled = true;
            }
            return handled;
        }

        /// <summary>
        /// One line: the program name and each argument in brackets.
        /// </summary>
        public string GetUsageLine()
        {
            var program = Path.GetFileName((Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location);
            return "Usage: " + program + " " + string.Join(" ", m_definitions.Select(d => "[" + d.Names.Replace(", ", "|") + "]"));
        }

        /// <summary>
        /// A line per argument: its names and description.
        /// </summary>
        public string GetHelp()
        {
            return string.Join(Environment.NewLine, m_definitions.Select(d => "  " + d.Names.PadRight(32) + " " + d.Description));
        }
    }
}
