// Stand-in for the attribute-based command-line parser API (namespaces CommandLine and
// CommandLine.Text) that options.cs is written for. NuGet serves only a later line of that
// package, whose API differs, so this is a small working replacement with only the members
// that the program calls: verbs, options with defaults, the parser state and the help text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CommandLine.Text;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
        public object DefaultValue { get; set; }

        internal string Name
        {
            get { return "-" + ShortName + ", --" + LongName; }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class VerbOptionAttribute : Attribute
    {
        public VerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; private set; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpVerbOptionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParserStateAttribute : Attribute
    {
    }

    public class ParsingError
    {
        public ParsingError(string option, string message)
        {
            Option = option;
            Message = message;
        }

        public string Option { get; private set; }
        public string Message { get; private set; }
    }

    public interface IParserState
    {
        IList<ParsingError> Errors { get; }
    }

    public class ParserState : IParserState
    {
        private readonly List<ParsingError> errors = new List<ParsingError>();

        public IList<ParsingError> Errors
        {
            get { return errors; }
        }
    }

    public class Parser
    {
        public static readonly Parser Default = new Parser();

        /// <summary>
        /// The first argument names a verb, a property of options marked with VerbOption. On
        /// success onVerbCommand gets the verb and its filled object; on failure, or for help,
        /// the usage is written and false is returned.
        /// </summary>
        public bool ParseArguments(string[] args, object options, Action<string, object> onVerbCommand)
        {
            var verbs = options.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<VerbOptionAttribute>() != null).ToList();
            if (args.Length > 0 && args[0] == "help")
            {
                foreach (PropertyInfo property in verbs)
                {
                    property.SetValue(options, Activator.CreateInstance(property.PropertyType));
                }
                MethodInfo helpVerb = FindMethod<HelpVerbOptionAttribute>(options);
                Console.WriteLine(helpVerb.Invoke(options, new object[] { args.Length > 1 ? args[1] : null }));
                return false;
            }
            PropertyInfo verbProperty = verbs.FirstOrDefault(
                p => args.Length > 0 && p.GetCustomAttribute<VerbOptionAttribute>().LongName == args[0]);
            if (verbProperty == null)
            {
                Console.WriteLine(FindMethod<HelpOptionAttribute>(options).Invoke(options, null));
                return false;
            }
            object verbOptions = Activator.CreateInstance(verbProperty.PropertyType);
            verbProperty.SetValue(options, verbOptions);
            ParserState state = Fill(verbOptions, args.Skip(1).ToList());
            if (state.Errors.Count > 0)
            {
                PropertyInfo stateProperty = FindProperty<ParserStateAttribute>(verbOptions);
                if (stateProperty != null)
                {
                    stateProperty.SetValue(verbOptions, state);
                }
                Console.WriteLine(FindMethod<HelpOptionAttribute>(verbOptions).Invoke(verbOptions, null));
                return false;
            }
            onVerbCommand(args[0], verbOptions);
            return true;
        }

        private static MethodInfo FindMethod<T>(object target) where T : Attribute
        {
            return target.GetType().GetMethods().First(m => m.GetCustomAttribute<T>() != null);
        }

        internal static PropertyInfo FindProperty<T>(object target) where T : Attribute
        {
            return target.GetType().GetProperties().FirstOrDefault(p => p.GetCustomAttribute<T>() != null);
        }

        private static ParserState Fill(object target, List<string> args)
        {
            var state = new ParserState();
            var options = target.GetType().GetProperties()
                .Select(p => new { Property = p, Option = p.GetCustomAttribute<OptionAttribute>() })
                .Where(o => o.Option != null).ToList();
            foreach (var o in options.Where(o => o.Option.DefaultValue != null))
            {
                o.Property.SetValue(target, o.Option.DefaultValue);
            }
            var given = new HashSet<OptionAttribute>();
            for (int i = 0; i < args.Count; i++)
            {
                // Only whole tokens match here, as in -x value or --name value. The library also
                // accepts --name=value and a short name with its value joined on, which this stub
                // reports as unknown options instead.
                var o = options.FirstOrDefault(x => args[i] == "-" + x.Option.ShortName || args[i] == "--" + x.Option.LongName);
                if (o == null)
                {
                    state.Errors.Add(new ParsingError(args[i], "unknown option."));
                    continue;
                }
                given.Add(o.Option);
                Type type = o.Property.PropertyType;
                if (type == typeof(bool))
                {
                    o.Property.SetValue(target, true);
                    continue;
                }
                if (i + 1 >= args.Count)
                {
                    state.Errors.Add(new ParsingError(o.Option.Name, "value is missing."));
                    continue;
                }
                string value = args[++i];
                try
                {
                    o.Property.SetValue(target, type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type));
                }
                catch (Exception)
                {
                    state.Errors.Add(new ParsingError(o.Option.Name, "value '" + value + "' is not valid."));
                }
            }
            foreach (var o in options.Where(o => o.Option.Required && !given.Contains(o.Option)))
            {
                state.Errors.Add(new ParsingError(o.Option.Name, "required option is missing."));
            }
            return state;
        }
    }
}

namespace CommandLine.Text
{
    public class HelpText
    {
        private readonly List<string> preOptionsLines = new List<string>();
        private readonly List<string> optionsLines = new List<string>();

        public void AddPreOptionsLine(string line)
        {
            preOptionsLines.Add(line);
        }

        /// <summary>
        /// A line per verb for an object with verbs, else a line per option.
        /// </summary>
        public static HelpText AutoBuild(object options, Action<HelpText> onError = null)
        {
            var help = new HelpText();
            foreach (PropertyInfo property in options.GetType().GetProperties())
            {
                var verb = property.GetCustomAttribute<VerbOptionAttribute>();
                var option = property.GetCustomAttribute<OptionAttribute>();
                if (verb != null)
                {
                    help.optionsLines.Add(string.Format("  {0,-20} {1}", verb.LongName, verb.HelpText));
                }
                else if (option != null)
                {
                    string text = (option.Required ? "Required. " : "") + option.HelpText;
                    if (option.DefaultValue != null)
                    {
                        text += " (Default: " + option.DefaultValue + ")";
                    }
                    help.optionsLines.Add(string.Format("  {0,-20} {1}", option.Name, text));
                }
            }
            return help;
        }

        public string RenderParsingErrorsText(object options, int indent)
        {
            PropertyInfo stateProperty = Parser.FindProperty<ParserStateAttribute>(options);
            var state = stateProperty == null ? null : (IParserState)stateProperty.GetValue(options);
            if (state == null)
            {
                return "";
            }
            return string.Join(Environment.NewLine,
                state.Errors.Select(e => new string(' ', indent) + e.Option + ": " + e.Message));
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (string line in preOptionsLines.Concat(optionsLines))
            {
                text.AppendLine(line);
            }
            return text.ToString();
        }
    }
}
