/*
 * Runs the program against the repository reached through Run.Dsn. Batch runs use -b with a day
 * range and a template that writes one line per change, so the announced changes can be compared
 * line by line. One test sends the announcement to a local SMTP server. Another starts periodic
 * watching and inserts t_snapshot rows while it runs. Run.cs disables parallel tests, so these
 * runs share the database, the log and the data folder one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using RepositoryAccess;
using Xunit;

namespace RepoWatchdog.Tests
{
	/// <summary>
	/// Runs against the stand-in repository (stubs/Repository/setup.sh) with its records of 2026-11-30 to 2026-12-03.
	/// </summary>
	public class RepositoryTests
	{
		/// <summary>
		/// A string.Format pattern in which "{{" and "}}" give literal braces. For item "Fresh" it
		/// yields ItemName Fresh, ItemGUID {Fresh} and a Name column going from empty to Fresh.
		/// </summary>
		private const string Rows = "<Rows><Row Number=\"1\" ItemType=\"Class\" ItemName=\"{0}\" ItemGUID=\"{{{0}}}\"><Column Name=\"Name\" OldValue=\"\" NewValue=\"{0}\"/></Row></Rows>";

		/// <summary>
		/// Position is taken from the current time so the watch cycle finds the record as recent.
		/// Notes carries the user, which GetAuditLogRecords reads as User, so every inserted change
		/// shows user dave.
		/// </summary>
		private static void Insert(string table, string style, string item)
		{
			Run.Sql("INSERT INTO t_snapshot (Position, SnapshotName, Notes, Style, StrContent) VALUES (?, ?, 'dave', ?, ?)",
				EAAuditLogRecord.DatetimeToPosition(DateTime.Now), table, style, string.Format(Rows, item));
		}

		[Fact]
		public void BatchAnnouncesEveryChangeBetweenTheDaysGrouped()
		{
			string list = Path.Combine(Run.WorkFolder, "batch.txt");
			// The log is named after the DSN and is deleted first, so the stop message found at
			// the end must come from this run.
			File.Delete(Path.Combine(Run.ProgramFolder, Run.Dsn + ".log"));

			// The expected lines come from records of 2026-12-01 and 2026-12-02 only. Their order
			// is the order the changes are announced.
			Tuple<int, string> run = Run.Program("-c DSN=" + Run.Dsn + " -b 20261201-20261202 -t \"" + Run.ListTemplate(list) + "\"");

			Assert.Equal(0, run.Item1);
			Assert.Equal(new[] {
				"UPDT|Class|Customer|{00000000-0000-0000-0000-00000000000A}|alice|Name:Client>CustomerAccount;Stereotype:>entity;",
				"INST|Association|places|{00000000-0000-0000-0000-00000000000B}|bob|Direction:>Source -> Destination;",
				"INST|Association|owns|{00000000-0000-0000-0000-00000000000C}|bob|Direction:>Unspecified;",
				"UPDT|Class|Customer|{00000000-0000-0000-0000-00000000000A}|bob|Note:>A buyer;",
				"DELT|Diagram|Overview|{00000000-0000-0000-0000-00000000000D}|alice|Name:Overview>;",
				"BLKU|Package|Model|{00000000-0000-0000-0000-00000000000E}|carol|Locked:0>1;",
				"UPDT|Attribute|id|{00000000-0000-0000-0000-00000000000F}|carol|Type:int>long;" },
				File.ReadAllLines(list));
			Assert.Contains("Watchdog for \"" + Run.Dsn + "\" stops.", File.ReadAllText(Path.Combine(Run.ProgramFolder, Run.Dsn + ".log")));
		}

		[Fact]
		public void BatchLogsChangeGroupsAtDebugLevel()
		{
			Tuple<int, string> run = Run.Program("-c DSN=" + Run.Dsn + " -b 20261201-20261201 -l debug -t \"" + Run.ListTemplate(Path.Combine(Run.WorkFolder, "debug.txt")) + "\"");

			// At debug level the two UPDT records of item A on 2026-12-01 are expected to be
			// logged as one group, listed as 2.1 and 3.1.
			Assert.Contains("Group UPDT {00000000-0000-0000-0000-00000000000A}: 2.1, 3.1", run.Item2);
		}

		[Fact]
		public void MailReachesTheSmtpServerWithCredentialsAndFailuresAreLogged()
		{
			// The SMTP server writes each mail it receives into this folder as 1.eml, 2.eml and so
			// on.
			string mailbox = Directory.CreateDirectory(Path.Combine(Run.WorkFolder, "mailbox")).FullName;
			string arguments = "-c DSN=" + Run.Dsn + " -b 20261202-20261202 -s 127.0.0.1 -r 2525 -t \"" + Path.Combine(Run.ProgramFolder, "Templates", "Mail.liquid") + "\"";
			using (Process smtp = Run.Start("/usr/bin/python3", "\"" + Path.Combine(Run.Root, "tests", "RepoWatchdog.Tests", "smtp_server.py") + "\" 2525 \"" + mailbox + "\""))
			{
				try
				{
					// The server prints "ready" once it listens. The program must not run before
					// that.
					Assert.Equal("ready", smtp.StandardOutput.ReadLine());

					// Three runs: without login, with username and password (which must be given
					// together), and without --disablessl.
					Tuple<int, string> plain = Run.Program(arguments + " --disablessl --to team@localhost");
					Tuple<int, string> login = Run.Program(arguments + " --disablessl --username watch --password secret");
					Tuple<int, string> refused = Run.Program(arguments);

					Assert.Contains("Email sent.", plain.Item2);
					string mail = File.ReadAllText(Path.Combine(mailbox, "1.eml"));
					// The server records the login it received on the first line. The first mail
					// had none, and the second had watch:secret.
					Assert.Contains("Login: \n", mail);
					Assert.Contains("To: team@localhost", mail);
					Assert.Contains("Subject: Changes in the repository " + Run.Dsn, mail);
					Assert.Contains("Content-Type: text/html", mail);
					Assert.Contains("<td>Locked</td><td>0</td><td>1</td>", mail);
					Assert.StartsWith("Login: watch:secret\n", File.ReadAllText(Path.Combine(mailbox, "2.eml")));
					// A failed send is logged but does not change the exit code, and it leaves no
					// third mail.
					Assert.Equal(0, refused.Item1);
					Assert.Contains("Could not send announcement by email: ", refused.Item2);
					Assert.Equal(2, Directory.GetFiles(mailbox).Length);
				}
				finally
				{
					// Runs even when an assertion fails, so the server does not outlive the test.
					smtp.Kill();
				}
			}
		}

		[Fact]
		public void WatchAnnouncesFreshRecordsSkipsOthersReconnectsAndStopsOnEscape()
		{
			string list = Path.Combine(Run.WorkFolder, "watch.txt");
			// Inserted before the program starts. The test expects the list file to hold only
			// "Fresh", so a record older than the first cycle is not announced.
			Insert("t_object", "UPDT", "Before");
			string command = "mono \"" + Path.Combine(Run.ProgramFolder, "RepoWatchdog.exe") + "\" -c DSN=" + Run.Dsn + " -p 10 -t \"" + Run.ListTemplate(list) + "\"";
			// script gives the program a terminal, so that it can read Escape.
			using (Process watch = Run.Start("script", "-qfec '" + command + "' /dev/null"))
			{
				// Output is read asynchronously so the test can poll it while the process keeps
				// running.
				StringBuilder output = Run.Collect(watch);
				try
				{
					// Waiting for the first cycle makes the following inserts fall after the
					// program started.
					Run.WaitFor(() => Run.Contains(output, "Looking for recent audit log records."), "the first cycle");
					// Of these four records, only the first is expected in the list file. The BLKU
					// style, the t_package table and the t_xref record are each expected to be
					// left out.
					Insert("t_object", "UPDT", "Fresh");
					Insert("t_object", "BLKU", "Blocked");
					Insert("t_package", "UPDT", "Package");
					Insert("t_xref", "UPDT", "Licensed");
					Run.WaitFor(() => File.Exists(list), "the first announcement");

					Assert.Equal("UPDT|Class|Fresh|{Fresh}|dave|Name:>Fresh;", File.ReadAllText(list).Trim());
					Assert.Contains("Style \"BLKU\" is not supported.", output.ToString());
					Assert.Contains("Record for table \"t_package\" will be ignored. Table is not supported.", output.ToString());

					// Ends every other connection to the eatest database, including the program's.
					// The pid filter keeps the connection running this statement alive.
					Run.Sql("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'eatest' AND pid <> pg_backend_pid()");
					Run.WaitFor(() => Run.Contains(output, "Will try to (re)connect ..."), "the lost connection");
					Insert("t_diagram", "INST", "Later");
					// A record inserted after the reconnect is expected to still reach the file.
					Run.WaitFor(() => File.ReadAllText(list).Contains("Later"), "the announcement after reconnecting");

					// The Escape character goes through script's terminal. The program should then
					// stop within 30 s with exit code 0 and log its stop message.
					watch.StandardInput.Write('\u001b');
					watch.StandardInput.Flush();
					Assert.True(watch.WaitForExit(30000));
					Assert.Equal(0, watch.ExitCode);
					Assert.Contains("Watchdog for \"" + Run.Dsn + "\" stops.", output.ToString());
				}
				finally
				{
					// Kills the watcher only if an assertion failed before it exited.
					if (!watch.HasExited)
						watch.Kill();
				}
			}
		}
	}
}
