// Stand-in for the command-line parser library, whose package is not served here: the argument attributes,
// the certifications and the exception, with only the members RepoWatchdog uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;

namespace CommandLineParser.Exceptions
{
	public class CommandLineException : Exception
	{
		public CommandLineException(string message) : base(message) { }
	}
}

namespace CommandLineParser.Arguments
{
	/// <summary>
	/// An argument given as -x (short name) or --name (long name) that sets the property it is put on.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public abstract class ArgumentAttribute : Attribute
	{
		protected ArgumentAttribute(char shortName, string longName)
		{
			ShortName = shortName;
			LongName = longName;
		}

		public char ShortName { get; private set; }

		public string LongName { get; private set; }

		public string Description { get; set; }

		public string Example { get; set; }

		public object DefaultValue { get; set; }

		internal string Names
		{
			get { return ShortName == '\0' ? "--" + LongName : "-" + ShortName + ", --" + LongName; }
		}

		/// <summary>
		/// A name is a short or a long name without its dashes.
		/// </summary>
		internal bool HasName(string name)
		{
			return name == LongName || (ShortName != '\0' && name == ShortName.ToString());
		}

		/// <summary>
		/// Null for a switch, which takes no value.
		/// </summary>
		internal abstract Type ValueType { get; }

		internal virtual object Parse(string value)
		{
			try
			{
				return Convert.ChangeType(value, ValueType, CultureInfo.InvariantCulture);
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				throw new CommandLineException("Argument " + Names + ": \"" + value + "\" is not a valid " + ValueType.Name + ".");
			}
		}
	}

	public class ValueArgumentAttribute : ArgumentAttribute
	{
		private readonly Type type;

		public ValueArgumentAttribute(Type type, char shortName, string longName) : base(shortName, longName)
		{
			this.type = type;
		}

		public ValueArgumentAttribute(Type type, string longName) : this(type, '\0', longName) { }

		internal override Type ValueType
		{
			get { return type; }
		}
	}

	/// <summary>
	/// A value that must lie within MinValue..MaxValue.
	/// </summary>
	public class BoundedValueArgumentAttribute : ValueArgumentAttribute
	{
		public BoundedValueArgumentAttribute(Type type, char shortName, string longName) : base(type, shortName, longName) { }

		public object MinValue { get; set; }

		public object MaxValue { get; set; }

		internal override object Parse(string value)
		{
			IComparable result = (IComparable)base.Parse(value);
			if ((MinValue != null && result.CompareTo(Convert.ChangeType(MinValue, ValueType)) < 0) ||
				(MaxValue != null && result.CompareTo(Convert.ChangeType(MaxValue, ValueType)) > 0))
			{
				throw new CommandLineException("Argument " + Names + ": " + value + " is out of the range " + MinValue + ".." + MaxValue + ".");
			}
			return result;
		}
	}

	/// <summary>
	/// A value that must be one of AllowedValues, separated by ';'.
	/// </summary>
	public class EnumeratedValueArgumentAttribute : ValueArgumentAttribute
	{
		public EnumeratedValueArgumentAttribute(Type type, char shortName, string longName) : base(type, shortName, longName) { }

		public string AllowedValues { get; set; }

		internal override object Parse(string value)
		{
			if (!AllowedValues.Split(';').Contains(value))
				throw new CommandLineException("Argument " + Names + ": \"" + value + "\" is not one of " + AllowedValues + ".");
			return base.Parse(value);
		}
	}

	/// <summary>
	/// A string value in which the pattern must be found.
	/// </summary>
	public class RegexValueArgumentAttribute : ValueArgumentAttribute
	{
		private readonly string pattern;

		public RegexValueArgumentAttribute(char shortName, string longName, string pattern) : base(typeof(string), shortName, longName)
		{
			this.pattern = pattern;
		}

		public RegexValueArgumentAttribute(string longName, string pattern) : this('\0', longName, pattern) { }

		internal override object Parse(string value)
		{
			if (!Regex.IsMatch(value, pattern))
				throw new CommandLineException("Argument " + Names + ": \"" + value + "\" does not match " + pattern + ".");
			return value;
		}
	}

	/// <summary>
	/// Takes no value: the property becomes true when the argument is given.
	/// </summary>
	public class SwitchArgumentAttribute : ArgumentAttribute
	{
		public SwitchArgumentAttribute(string longName, bool defaultValue) : base('\0', longName)
		{
			DefaultValue = defaultValue;
		}

		internal override Type ValueType
		{
			get { return null; }
		}
	}
}

namespace CommandLineParser.Validation
{
	public enum EArgumentGroupCondition
	{
		OneOreNoneUsed,
		AllOrNoneUsed
	}

	/// <summary>
	/// A rule over the arguments given on one command line, put on the options class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public abstract class ArgumentCertificationAttribute : Attribute
	{
		internal abstract void Certify(List<ArgumentAttribute> used);

		/// <summary>
		/// How many of the comma-separated names were used.
		/// </summary>
		protected static int CountUsed(string names, List<ArgumentAttribute> used)
		{
			return names.Split(',').Count(name => used.Any(argument => argument.HasName(name.Trim())));
		}
	}

	public class ArgumentGroupCertificationAttribute : ArgumentCertificationAttribute
	{
		private readonly string arguments;
		private readonly EArgumentGroupCondition condition;

		public ArgumentGroupCertificationAttribute(string arguments, EArgumentGroupCondition condition)
		{
			this.arguments = arguments;
			this.condition = condition;
		}

		internal override void Certify(List<ArgumentAttribute> used)
		{
			int count = CountUsed(arguments, used);
			if (condition == EArgumentGroupCondition.OneOreNoneUsed && count > 1)
				throw new CommandLineException("Only one of these arguments may be used: " + arguments + ".");
			if (condition == EArgumentGroupCondition.AllOrNoneUsed && count > 0 && count < arguments.Split(',').Length)
				throw new CommandLineException("These arguments must be used together: " + arguments + ".");
		}
	}

	/// <summary>
	/// Arguments of the first group and of the second may not be used together.
	/// </summary>
	public class DistinctGroupsCertificationAttribute : ArgumentCertificationAttribute
	{
		private readonly string first;
		private readonly string second;

		public DistinctGroupsCertificationAttribute(string first, string second)
		{
			this.first = first;
			this.second = second;
		}

		internal override void Certify(List<ArgumentAttribute> used)
		{
			if (CountUsed(first, used) > 0 && CountUsed(second, used) > 0)
				throw new CommandLineException("Arguments " + first + " and " + second + " may not be used together.");
		}
	}
}
