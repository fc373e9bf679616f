using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoWatchdog.Tests
{
	/// <summary>
	/// Starts the built program as a user does, in a folder of its own, and the stand-ins it talks to.
	/// </summary>
	internal static class Run
	{
		internal static readonly string ProgramFolder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "RepoWatchdog.Tests"), Path.Combine("src", "RepoWatchdog"));
		internal static readonly string Root = Path.GetFullPath(Path.Combine(ProgramFolder, "..", "..", "..", "..", ".."));
		internal const string DataFolder = "/usr/share/RepoWatchdog/RepoWatchdog";
		internal static readonly string WorkFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "repowatchdog-tests-" + Guid.NewGuid().ToString("N"))).FullName;
		internal const string Dsn = "postgresql-eatest";

		internal static Process Start(string fileName, string arguments, string licenseServerUrl = null)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = WorkFolder
			};
			if (licenseServerUrl != null)
				info.EnvironmentVariables["LICENSE_SERVER_URL"] = licenseServerUrl;
			return Process.Start(info);
		}

		/// <summary>
		/// Runs mono RepoWatchdog.exe ARGUMENTS to its end: the exit code and what it printed.
		/// </summary>
		internal static Tuple<int, string> Program(string arguments, string licenseServerUrl = null)
		{
			using (Process process = Start("mono", "\"" + Path.Combine(ProgramFolder, "RepoWatchdog.exe") + "\" " + arguments, licenseServerUrl))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return Tuple.Create(process.ExitCode, output);
			}
		}

		/// <summary>
		/// A template that writes one line a change, with its properties, to the file path.
		/// </summary>
		internal static string ListTemplate(string path)
		{
			string template = Path.Combine(WorkFolder, Path.GetFileName(path) + ".liquid");
			File.WriteAllText(template, "{% capture text %}{% for change in changes %}{{ change.type }}|{{ change.item_type }}|{{ change.item_name }}|{{ change.item_guid }}|{{ change.user_name }}|" +
				"{% for p in change.properties %}{{ p.name }}:{{ p.old_value }}>{{ p.new_value }};{% endfor %}\n{% endfor %}{% endcapture %}{{ text | write_file: \"" + path + "\" }}");
			return template;
		}

		/// <summary>
		/// Runs SQL with ? parameters against the stand-in repository.
		/// </summary>
		internal static void Sql(string sql, params object[] values)
		{
			using (OdbcConnection connection = new OdbcConnection("DSN=" + Dsn))
			using (OdbcCommand command = new OdbcCommand(sql, connection))
			{
				connection.Open();
				foreach (object value in values)
					command.Parameters.AddWithValue("p" + command.Parameters.Count, value);
				command.ExecuteNonQuery();
			}
		}

		internal static void WaitFor(Func<bool> condition, string what)
		{
			for (int i = 0; i < 600 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition(), "Timed out waiting for " + what);
		}

		/// <summary>
		/// Collects what a running process prints.
		/// </summary>
		internal static StringBuilder Collect(Process process)
		{
			StringBuilder output = new StringBuilder();
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return output;
		}

		internal static bool Contains(StringBuilder output, string text)
		{
			lock (output) return output.ToString().Contains(text);
		}
	}
}
