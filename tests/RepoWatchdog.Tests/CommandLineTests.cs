/*
 * Runs the built program with sample command lines and checks its exit code and printed output: 0
 * for help and for accepted arguments, 10 for any rejected command line.
 */
using System;
using Xunit;

namespace RepoWatchdog.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void HelpShowsHeaderEveryArgumentAndDefaults()
		{
			Tuple<int, string> run = Run.Program("--help");

			Assert.Equal(0, run.Item1);
			Assert.StartsWith("RepoWatchdog.exe", run.Item2);
			Assert.Contains("Copyright", run.Item2);
			// Arguments with a short name are listed as "-x, --long" and those without one as
			// "--long" alone, so this list checks both forms.
			foreach (string argument in new[] { "-c, --connectionstring", "--disablessl", "-l, --loglevel", "--setcustomerid", "-p, --periodic", "-b, --batch" })
				Assert.Contains(argument, run.Item2);
			Assert.Contains("Default values:", run.Item2);
			Assert.Contains("TemplatePath: ", run.Item2);
		}

		/// <summary>
		/// Taken together with the accepted values below, these cases fix the bounds. "-p 86401"
		/// fails while "-p 86400" passes, and "-r 24" fails while 25 and 65535 pass.
		/// </summary>
		[Theory]
		[InlineData("-x", "Unknown argument: -x")]
		[InlineData("-c", "needs a value")]
		[InlineData("-p ten", "is not a valid Int32")]
		[InlineData("-p 86401", "out of the range")]
		[InlineData("-r 24", "out of the range")]
		[InlineData("-l verbose", "is not one of")]
		[InlineData("--setcustomerid Acme", "does not match")]
		[InlineData("-b 2026-2027", "does not match")]
		[InlineData("-b 20261301-20261302", "StartDate contains an invalid date")]
		[InlineData("-b 20261201-20261232", "EndDate contains an invalid date")]
		[InlineData("-b 20261203-20261202", "StartDate must not be greater than EndDate.")]
		[InlineData("-p 10 -b 20261201-20261202", "may not be used together")]
		[InlineData("--password secret", "must be used together")]
		[InlineData("-c DSN=x --showcomputerid", "Only one of these arguments")]
		[InlineData("-c DSN", "Connection string is invalid.")]
		public void WrongCommandLineGivesOneMessageAndExit10(string arguments, string message)
		{
			Tuple<int, string> run = Run.Program(arguments);

			Assert.Equal(10, run.Item1);
			Assert.Contains(message, run.Item2);
			// Trim drops the trailing newline, so a single remaining line means the error is
			// printed once and nothing else is printed.
			Assert.Single(run.Item2.Trim().Split('\n'));
		}

		[Fact]
		public void BoundsAreInclusiveAndLogLevelApplies()
		{
			Tuple<int, string> shown = Run.Program("-p 86400 -r 25 --showcustomerid");
			// With "-l error" the customer ID line is expected to vanish entirely, so it is
			// printed at a level below error.
			Tuple<int, string> hidden = Run.Program("-p 10 -r 65535 -l error --showcustomerid");

			Assert.Equal(0, shown.Item1);
			Assert.Contains("Customer ID: ", shown.Item2);
			Assert.Equal(0, hidden.Item1);
			Assert.Equal("", hidden.Item2);
		}
	}
}
