// Stand-in for the command-line parser library, whose package is not served here: the parser, with only the
// members RepoWatchdog uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;
using CommandLineParser.Validation;

namespace CommandLineParser
{
	/// <summary>
	/// Reads a command line into the properties of an options object that carry argument attributes.
	/// </summary>
	public class CommandLineParser
	{
		private readonly List<KeyValuePair<ArgumentAttribute, PropertyInfo>> arguments = new List<KeyValuePair<ArgumentAttribute, PropertyInfo>>();
		private readonly List<ArgumentCertificationAttribute> certifications = new List<ArgumentCertificationAttribute>();
		private object target;

		public string ShowUsageHeader { get; set; }

		public string ShowUsageFooter { get; set; }

		/// <summary>
		/// Arguments that show the usage instead of being parsed.
		/// </summary>
		public List<string> ShowUsageCommands { get; private set; } = new List<string> { "-h", "--help" };

		public void ExtractArgumentAttributes(object options)
		{
			target = options;
			foreach (PropertyInfo property in options.GetType().GetProperties())
			{
				ArgumentAttribute argument = property.GetCustomAttribute<ArgumentAttribute>();
				if (argument != null)
					arguments.Add(new KeyValuePair<ArgumentAttribute, PropertyInfo>(argument, property));
			}
			certifications.AddRange(options.GetType().GetCustomAttributes<ArgumentCertificationAttribute>());
		}

		public void ParseCommandLine(string[] args)
		{
			foreach (KeyValuePair<ArgumentAttribute, PropertyInfo> argument in arguments.Where(a => a.Key.DefaultValue != null))
				argument.Value.SetValue(target, Convert.ChangeType(argument.Key.DefaultValue, argument.Value.PropertyType));

			List<ArgumentAttribute> used = new List<ArgumentAttribute>();
			for (int i = 0; i < args.Length; i++)
			{
				if (ShowUsageCommands.Contains(args[i]))
				{
					ShowUsage();
					return;
				}

				string name = args[i].StartsWith("--") ? args[i].Substring(2) : args[i].Length == 2 && args[i][0] == '-' ? args[i].Substring(1) : null;
				KeyValuePair<ArgumentAttribute, PropertyInfo> pair = arguments.FirstOrDefault(a => name != null && a.Key.HasName(name));
				ArgumentAttribute argument = pair.Key;
				if (argument == null)
					throw new CommandLineException("Unknown argument: " + args[i]);

				object value = true;
				if (argument.ValueType != null)
				{
					if (i + 1 == args.Length)
						throw new CommandLineException("Argument " + argument.Names + " needs a value.");
					value = argument.Parse(args[++i]);
				}
				pair.Value.SetValue(target, value);
				used.Add(argument);
			}

			foreach (ArgumentCertificationAttribute certification in certifications)
				certification.Certify(used);
		}

		public void ShowUsage()
		{
			Console.WriteLine(ShowUsageHeader);
			Console.WriteLine();
			Console.WriteLine("Arguments:");
			foreach (ArgumentAttribute argument in arguments.Select(a => a.Key))
			{
				Console.WriteLine("\t" + argument.Names + (argument.ValueType != null ? " value" : "") + ": " + argument.Description);
				if (argument.Example != null)
					Console.WriteLine("\t\tExample: " + argument.Example);
			}
			Console.WriteLine();
			Console.WriteLine(ShowUsageFooter);
		}
	}
}
