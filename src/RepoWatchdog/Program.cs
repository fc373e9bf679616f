/*
 * Runs a command-line watcher over a repository reached through an ODBC connection string. It
 * reads audit log records, keeps the rows of supported changes, groups consecutive related rows
 * into changes and hands them to Announcement.Deliver together with the parsed options. Main
 * parses and validates the options and configures log4net with a log file named after the data
 * source. It then either performs one license or ID command and exits, or loads the license key
 * and runs one of two modes: periodic polling until ESC, reconnecting after connection errors, or
 * a single batch over a date range. The repository reference is passed by ref so that Main's
 * finally block can close whatever either mode opened.
 */
using CommandLineParser;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;
using log4net;
using log4net.Config;
using RepositoryAccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LicenseKeyManagement;
using CommandLineParser.Validation;
using DotLiquid;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography.X509Certificates;

namespace RepoWatchdog
{
    class Program
    {
        /// <summary>
        /// Logger for this class; its output follows the log4net configuration and root level that
        /// Main sets up before either mode runs.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both paths sit in the common application data folder and put the product name in front
        /// of the file name, giving &lt;folder&gt;\&lt;product&gt;LicenseKey.txt and
        /// &lt;folder&gt;\&lt;product&gt;CustomerID.txt. The first is written by
        /// --downloadlicensekey and the second by --setcustomerid.
        /// </summary>
        static readonly string LicenseKeyPath = ProgramData.CommonApplicationDataFolder + Path.DirectorySeparatorChar + ProgramData.AssemblyProduct + "LicenseKey.txt";
        static readonly string CustomerIDPath = ProgramData.CommonApplicationDataFolder + Path.DirectorySeparatorChar + ProgramData.AssemblyProduct + "CustomerID.txt";
        /// <summary>
        /// Stays null unless LoadLicenseKey stores a valid key; CheckRecordTable treats null as "no
        /// license" and drops the three license-only tables.
        /// </summary>
        static string LicenseKey = null;
        private static string CustomerID
        {
            get
            {
                // The file is re-read on every access, so a value written by --setcustomerid in an
                // earlier run is picked up. Any read failure, such as a missing file, yields
                // "none", and that value is still passed to the license engine.
                string result = null;
                try
                {
                    result = File.ReadAllText(CustomerIDPath);
                }
                catch
                {
                    result = "none";
                }
                return result;
            }
        }

        /// <summary>
        /// Main hands this same instance to DeliveryFilters and to the parser, so parsed values are
        /// visible everywhere that holds it.
        /// </summary>
        private static ProgramOptions Options;

        /// <summary>
        /// Snapshot IDs are compared numerically after every "L" is removed, so "L1042" gives 1042.
        /// Null gives -1, which is below any parsed ID, so with no baseline every record counts as
        /// newer. Text that is still not an integer makes Int32.Parse throw FormatException.
        /// </summary>
        private static int GetSnapshotID(string snapshotid)
        {
            if (snapshotid == null)
            {
                return -1;
            }
            else
            {
                return Int32.Parse(snapshotid.Replace("L", ""));
            }
        }

        private static int GetSnapshotID(EAAuditLogRecord record)
        {
            return GetSnapshotID(record.SnapshotID);
        }

        /// <summary>
        /// Follows the row to its parent record. If Parent is not an EAAuditLogRecord, the cast
        /// gives null and the record overload throws NullReferenceException.
        /// </summary>
        private static int GetSnapshotID(EAAuditLogRecordAffectedRow row)
        {
            return GetSnapshotID(row.Parent as EAAuditLogRecord);
        }

        /// <summary>
        /// Debug-only dump of the groups. Each group is printed on one line as "Group &lt;style&gt;
        /// &lt;guid&gt;: &lt;snapshot&gt;.&lt;row&gt;, ...", with the style and GUID taken from the
        /// group's first row.
        /// </summary>
        private static void ListChangeGroups(List<List<EAAuditLogRecordAffectedRow>> changeGroups)
        {
            // The current time as a position is only shown in the header, for comparison with the
            // listed snapshot IDs.
            int now_position = EAAuditLogRecord.DatetimeToPosition(DateTime.Now);
            log.Debug("List of change groups (actual position is " + now_position + "):");
            StringBuilder sb = new StringBuilder();

            foreach (List<EAAuditLogRecordAffectedRow> rows in changeGroups)
            {
                sb.Clear();
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i == 0)
                    {
                        sb.Append("Group " + (rows[i].Parent as EAAuditLogRecord).Style + " " + rows.First().ItemGUID +": ");
                    }

                    sb.Append((rows[i].Parent as EAAuditLogRecord).SnapshotID + "." + rows[i].Number);

                    if (i < rows.Count - 1)
                    {
                        sb.Append(", ");
                    }
                }
                log.Debug(sb);
            }
        }

        /// <summary>
        /// The key joins item name, item GUID, record style and record user with commas, so rows
        /// share a group only when all four match. Because the key always contains commas, it can
        /// never equal the empty string that CreateChangeGroups uses as the first row's
        /// predecessor.
        /// </summary>
        private static string GetGroupID(EAAuditLogRecordAffectedRow row)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            return row.ItemName + "," + row.ItemGUID +","+ (row.Parent as EAAuditLogRecord).Style +","+ (row.Parent as EAAuditLogRecord).User;
        }

        /// <summary>
        /// Groups only adjacent rows: a new group starts whenever a row's key differs from the
        /// previous row's. Keys A, A, B, A therefore give three groups, [A, A], [B] and [A]. Input
        /// order is kept, and each row lands in exactly one group.
        /// </summary>
        static List<List<EAAuditLogRecordAffectedRow>> CreateChangeGroups(List<EAAuditLogRecordAffectedRow> rows)
        {
            if (rows == null)
                throw new ArgumentNullException(nameof(rows));

            log.Info("Taking " + rows.Count + " row(s) and creating change groups.");
            List<List<EAAuditLogRecordAffectedRow>> result = new List<List<EAAuditLogRecordAffectedRow>>();

            // Returning here keeps the final result.Add(group) from adding a null group when there
            // are no rows.
            if (rows.Count == 0)
            {
                return result;
            }

            // Null until the first row. The first row always takes the else branch, because its
            // key never equals "", so group.Add is never reached while group is null.
            List<EAAuditLogRecordAffectedRow> group = null;

            string prev_groupid;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i == 0)
                {
                    prev_groupid = "";
                }
                else
                {
                    prev_groupid = GetGroupID(rows[i-1]);
                }

                if (GetGroupID(rows[i]).Equals(prev_groupid))
                {
                    group.Add(rows[i]);
                }
                else
                {
                    if (group != null)
                    {
                        result.Add(group);
                    }
                    group = new List<EAAuditLogRecordAffectedRow>();
                    group.Add(rows[i]);
                }
            }
            // Inside the loop a group is only added when the next one starts, so the last open
            // group is added here.
            result.Add(group);

            log.Info("Identified " + result.Count + " change group(s).");
            if (log.IsDebugEnabled)
                ListChangeGroups(result);

            return result;
        }

        /// <summary>
        /// Accepts only the UPDT, INST and DELT styles, comparing the record's style text with
        /// those enum names; any other style is logged and dropped.
        /// </summary>
        private static bool CheckRecordStyle(EAAuditLogRecord record)
        {
            if (record == null)
                throw new ArgumentNullException(nameof(record));

            if (record.Style == EAAuditLogRecord.StyleValue.UPDT.ToString() ||
                record.Style == EAAuditLogRecord.StyleValue.INST.ToString() ||
                record.Style == EAAuditLogRecord.StyleValue.DELT.ToString())
            {
                return true;
            }
            else
            {
                log.Warn("Record for table \"" + record.SnapshotName + "\" will be ignored. Style \"" + record.Style + "\" is not supported.");
                return false;
            }
        }

        /// <summary>
        /// The record's SnapshotName must parse as a DBTableName. t_object, t_diagram and
        /// t_connector always pass. t_object_properties, t_diagram_objects and t_xref pass only
        /// when a license key is loaded, and are otherwise dropped without a warning. Every other
        /// name is logged and dropped.
        /// </summary>
        private static bool CheckRecordTable(EAAuditLogRecord record)
        {
            if (record == null)
                throw new ArgumentNullException(nameof(record));

            DBTableName tableEnumValue;
            if (Enum.TryParse(record.SnapshotName, out tableEnumValue) == false)
            {
                log.Warn("Record for table \"" + record.SnapshotName + "\" will be ignored. Table is not supported.");
                return false;
            }
            switch (tableEnumValue)
            {
                case DBTableName.t_object:
                case DBTableName.t_diagram:
                case DBTableName.t_connector:
                    return true;
                case DBTableName.t_object_properties:
                case DBTableName.t_diagram_objects:
                case DBTableName.t_xref:
                    if (LicenseKey == null)
                    {
                        return false;
                    }else
                        return true;
                default:
                    log.Warn("Record for table \"" + record.SnapshotName + "\" will be ignored. Table is not supported.");
                    return false;
            }
        }

        /// <summary>
        /// Replaces the caller's reference. On a failed open it leaves the reference null and
        /// throws an Exception whose message contains "connection", which WatchRepository's handler
        /// treats as a reason to retry.
        /// </summary>
        private static void OpenRepository(ref EAOdbcRepository repository)
        {
            repository = null;

            repository = new EAOdbcRepository();
            if (repository.OpenFile(Options.ConnectionString) == false)
            {
                repository = null;
                throw new Exception("Could not establish connection to the repository.");
            }
        }

        /// <summary>
        /// Errors from CloseFile or Exit are swallowed so cleanup does not replace an exception
        /// already being handled. The reference is always set to null, so the next cycle's check
        /// reopens the repository.
        /// </summary>
        private static void CloseRepository(ref EAOdbcRepository repository)
        {
            if (repository != null)
            {
                try
                {
                    repository.CloseFile();
                    repository.Exit();
                }
                catch
                {

                }
                repository = null;
            }
        }

        /// <summary>
        /// Polling loop. Each cycle fetches the records from the last Period + 60 seconds, keeps
        /// those whose snapshot ID is above the last ID seen, and delivers their rows as changes.
        /// The window overlaps earlier cycles: Period 10 gives a 70-second window polled every 10
        /// seconds. The snapshot ID comparison is what keeps a record from being delivered twice.
        /// </summary>
        private static void WatchRepository(ref EAOdbcRepository repository)
        {
            // The method opens its own repository, so the caller must pass a null reference.
            if (repository != null) throw new ArgumentException("Argument repository must be null.");

            List<EAAuditLogRecordAffectedRow> rows = new List<EAAuditLogRecordAffectedRow>();
            int seconds = Options.Period + 60;
            String mostRecentSnapshotID = null;
            IReadOnlyList<EAAuditLogRecord> records = null;
            while (true) // eternal loop
            {
                try
                {
                    // Check if ESC key has been pressed.
                    if (Console.KeyAvailable)
                    {
                        if (Console.ReadKey(true).Key == ConsoleKey.Escape)
                        {
                            break; // Exit the eternal loop.
                        }
                    }

                    if (repository == null)
                        OpenRepository(ref repository);

                    // Runs only on the first cycle. It records the newest existing ID as the
                    // baseline, so records already present at startup are not announced; if there
                    // are none, the baseline stays null and everything found later counts as
                    // fresh. records is never reset to null, so a reconnect keeps the current
                    // baseline.
                    if (records == null)
                    {
                        records = repository.GetAuditLogRecords(EAAuditLogRecord.DatetimeToPosition(DateTime.Now.AddSeconds(-1 * seconds)), int.MaxValue);

                        mostRecentSnapshotID = (records.Count > 0) ? records.Last().SnapshotID : null;

                        if (mostRecentSnapshotID != null)
                        {
                            log.Info("Most recent audit log record is "+ mostRecentSnapshotID +".");
                        }
                        else
                        {
                            log.Info("There is no audit log record within the last " + seconds + " seconds.");
                        }
                    }

                    log.Info("Looking for recent audit log records.");
                    // On the first cycle this is a second query right after the baseline query, so
                    // it normally yields no fresh records.
                    records = repository.GetAuditLogRecords(EAAuditLogRecord.DatetimeToPosition(DateTime.Now.AddSeconds(-1 * seconds)), int.MaxValue);
                    if (records.Count > 0)
                    {
                        log.Info("Found " + records.Count + " recent record(s). Looking for fresh records and (fresh) rows.");
                        // Because && short-circuits, the style and table checks run only for
                        // records newer than the baseline. As the baseline then advances past
                        // them, their warnings are logged once rather than on every overlapping
                        // poll.
                        List<EAAuditLogRecord> freshRecords = records.Where(record =>
                            GetSnapshotID(record.SnapshotID) > GetSnapshotID(mostRecentSnapshotID) && 
                            CheckRecordStyle(record) && 
                            CheckRecordTable(record)).ToList();

                        // The baseline moves to the last returned record even when that record was
                        // filtered out, so dropped records are not examined again. A poll that
                        // returns nothing leaves the baseline unchanged.
                        mostRecentSnapshotID = records.Last().SnapshotID;

                        if (freshRecords.Count == 0)
                        {
                            log.Info("No fresh records found.");
                        }
                        else
                        {
                            foreach (EAAuditLogRecord freshRecord in freshRecords)
                            {
                                foreach (EAAuditLogRecordAffectedRow row in freshRecord.AffectedRows)
                                {
                                    log.Info("Found fresh row " + (row.Parent as EAAuditLogRecord).SnapshotID + "." + row.Number + ": " + (row.Parent as EAAuditLogRecord).Style +" " + row.ItemType + " \"" + row.ItemName + "\" (" + row.ItemGUID + ").");
                                    rows.Add(row);
                                }
                            }
                        }
                    }
                    else
                    {
                        log.Info("No recent records found.");
                    }

                    // rows is cleared only after Deliver returns. If grouping or delivery throws a
                    // connection-related exception, the collected rows are kept and delivered
                    // together with the next cycle's rows.
                    if (rows.Count > 0)
                    {
                        log.Info("Analyzing " + rows.Count + " row(s).");
                        List<List<EAAuditLogRecordAffectedRow>> changeGroups = CreateChangeGroups(rows);

                        List<Change> changes = new List<Change>();
                        foreach (List<EAAuditLogRecordAffectedRow> rowGroup in changeGroups)
                        {
                            changes.Add(new Change(rowGroup));
                        }

                        Announcement.Deliver(changes, Options);

                        rows.Clear();
                    }
                    else
                    {
                        log.Info("No rows to analyze in this cycle.");
                    }
                }
                catch (Exception ex)
                {
                    // Only the message text is tested. Any exception mentioning "connection",
                    // including the one OpenRepository throws, closes the repository so the next
                    // cycle reopens it. All other exceptions end the loop and reach Main's
                    // handlers.
                    if (ex.Message.ToLower().Contains("connection"))
                    {
                        log.Error(ex.Message + " Will try to (re)connect ...");
                        CloseRepository(ref repository);
                    }
                    else
                    {
                        throw;
                    }
                }

                // Sleep for the defined time interval.
                System.Threading.Thread.Sleep(Options.Period * 1000);
            }
        }

        /// <summary>
        /// Batch mode runs one query over the option date range and applies no snapshot-ID, style
        /// or table filtering; grouping and delivery then work as in periodic mode. The repository
        /// is left open for Main's finally block to close.
        /// </summary>
        private static void GetRepositoryChanges(ref EAOdbcRepository repository)
        {
            OpenRepository(ref repository);

            log.Info("Getting audit log records between " + Options.StartDate.ToShortDateString() + ". and " + Options.EndDate.ToShortDateString() + ".");
            // EndDate is midnight at the start of its day; the upper bound adds 999 to that
            // position.
            IReadOnlyList<EAAuditLogRecord> records = repository.GetAuditLogRecords(EAAuditLogRecord.DatetimeToPosition(Options.StartDate), EAAuditLogRecord.DatetimeToPosition(Options.EndDate) +999);

            if (records.Count > 0)
            {
                List<EAAuditLogRecordAffectedRow> rows = new List<EAAuditLogRecordAffectedRow>();
                foreach (EAAuditLogRecord freshRecord in records)
                {
                    foreach (EAAuditLogRecordAffectedRow row in freshRecord.AffectedRows)
                    {
                        rows.Add(row);
                    }
                }

                log.Info("Analyzing " + rows.Count + " row(s).");
                List<List<EAAuditLogRecordAffectedRow>> changeGroups = CreateChangeGroups(rows);

                List<Change> changes = new List<Change>();
                foreach (List<EAAuditLogRecordAffectedRow> rowGroup in changeGroups)
                {
                    changes.Add(new Change(rowGroup));
                }

                Announcement.Deliver(changes, Options);
            }
            else
            {
                log.Info("No audit log records found.");
            }
        }

        /// <summary>
        /// Leaves LicenseKey null when the file is missing or the engine throws
        /// LicenseKeyException. Any other exception propagates to Main's handlers.
        /// </summary>
        private static void LoadLicenseKey()
        {
            if (!File.Exists(LicenseKeyPath))
            {
                log.Warn("License key not found.");
                return;
            }

            try
            {
                // The lower-cased product name and the customer ID are passed along with the file
                // text; the returned expiry date is only logged.
                DateTime licen_valid_to = LicenseKeyEngine.StoreLicenseKey(ProgramData.AssemblyProduct.ToLower(), CustomerID, File.ReadAllText(LicenseKeyPath));
                // LicenseKey holds the key read back from the engine, not the file text.
                LicenseKey = LicenseKeyEngine.GetStoredLicenseKey();
                log.Warn("License key is valid until " + licen_valid_to.ToShortDateString() + ".");
            }
            catch (LicenseKeyException lex)
            {
                log.Warn("License key is not valid: " + lex.Message);
            }
        }

        /// <summary>
        /// Exit codes: 0 on success, after help or after a one-shot command; 10 for command-line
        /// errors; 20 for license key errors; 1 for anything else.
        /// </summary>
        static int Main(string[] args)
        {
            Liquid.UseRubyDateFormat = true;

            Options = new ProgramOptions();
            // The filters receive the options object before parsing; parsing fills this same
            // instance, so the filters later see the parsed values.
            DeliveryFilters.options = Options;
            Template.RegisterFilter(typeof(DeliveryFilters));

            try
            {
                // try to load the log4net config from default App.config
                XmlConfigurator.Configure();

                CommandLineParser.CommandLineParser parser = new CommandLineParser.CommandLineParser();
                parser.ShowUsageHeader = ProgramData.AssemblyProduct + ".exe" + Environment.NewLine + ProgramData.AssemblyCopyright + " " + ProgramData.AssemblyCompany;

                parser.ShowUsageFooter = DefaultProgramOptions.Get();
                parser.ShowUsageCommands.Clear();

                // Binds the argument attributes declared on ProgramOptions to Options, so
                // ParseCommandLine writes directly into it.
                parser.ExtractArgumentAttributes(Options);

                // Help is checked before parsing, so it works even when other arguments would fail
                // parsing or validation.
                foreach (string arg in args)
                {
                    if ((arg == "-h") || (arg == "--help"))
                    {
                        parser.ShowUsage();
                        return 0;
                    }
                }

                parser.ParseCommandLine(args);

                // check for wrong combination of command line arguments
                Options.Validate();

                // log file based on connectionstring
                log4net.GlobalContext.Properties["LogFileName"] = Options.CompliantDsn + ".log";
                // Configures log4net again now that LogFileName is set, so a configuration that
                // reads this property gets the DSN-based name. An empty DSN gives ".log".
                XmlConfigurator.Configure();

                // set loglevel
                if (Options.LogLevel != null)
                {
                    // Any value other than error, warn or debug falls back to Info; the parser
                    // only allows the four listed values. RaiseConfigurationChanged then tells
                    // log4net listeners that the root level changed.
                    if (Options.LogLevel == "error")
                    {
                        ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Error;
                    }
                    else if (Options.LogLevel == "warn")
                    {
                        ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Warn;
                    }
                    else if (Options.LogLevel == "debug")
                    {
                        ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Debug;
                    }
                    else
                    {
                        ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Info;
                    }
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
                }

                // Each of these one-shot commands returns before the repository is opened. The
                // argument group on ProgramOptions lets a run use at most one of them, or the
                // connection string.
                if (Options.ShowLicenseKey)
                {
                    log.Warn("License key information:");
                    LoadLicenseKey();
                    return 0;
                }

                if (Options.ShowComputerID)
                {
                    log.Warn("Computer ID: " + LicenseKeyEngine.ComputerID);
                    return 0;
                }

                if (Options.ShowCustomerID)
                {
                    log.Warn("Customer ID: "+ CustomerID);
                    return 0;
                }

                if (Options.SetCustomerID != null)
                {
                    log.Warn("Setting customer ID to: " + Options.SetCustomerID);
                    // The value is written as given; the parser has already checked it against the
                    // setcustomerid pattern.
                    File.WriteAllText(CustomerIDPath, Options.SetCustomerID);
                    return 0;
                }

                if (Options.DownloadLicenseKey)
                {
                    log.Warn("Downloading license key ...");
                    // The download uses the customer ID currently stored in the file. Since
                    // --setcustomerid cannot be combined with this switch, it has to be run in an
                    // earlier invocation.
                    string license_key = LicenseKeyEngine.DownloadLicenseKey(ProgramData.AssemblyProduct.ToLower(), CustomerID);
                    File.WriteAllText(LicenseKeyPath, license_key);
                    log.Warn("License key downloaded.");
                    return 0;
                }

                // Loaded before watching so that CheckRecordTable knows whether the license-only
                // tables are allowed.
                LoadLicenseKey();


                log.Warn("Watchdog for \"" + Options.Dsn + "\" starts.");

                // Declared outside the inner try so the finally block can close what either mode
                // opened, whether the mode ends by exception, ESC or normal return.
                EAOdbcRepository repository = null;
                try
                {
                    if (Options.Mode == WatchMode.periodic)
                    {
                        WatchRepository(ref repository);
                    }
                    else
                    {
                        GetRepositoryChanges(ref repository);
                    }
                }
                finally
                {
                    CloseRepository(ref repository);
                }

                log.Warn("Watchdog for \"" + Options.Dsn + "\" stops.");
            }

            #region Error handling
            catch (CommandLineException ex)
            {
                Console.WriteLine(ex.Message);
                return 10;
            }
            catch (LicenseKeyException ex)
            {
                // LogFileName is set only after parsing and validation succeed, so earlier
                // failures are printed to the console instead of the log.
                if (log4net.GlobalContext.Properties["LogFileName"] == null)
                {
                    Console.WriteLine(ex.Message);
                }
                else
                {
                    log.Error(ex.Message);
                }
                return 20;
            }
            catch (Exception ex)
            {
                if (log4net.GlobalContext.Properties["LogFileName"] == null)
                {
                    Console.WriteLine(ex.Message);
                }
                else
                {
                    log.Error(ex.Message);
                }
                return 1;
            }
            #endregion
            return 0;
        }
    }
}
