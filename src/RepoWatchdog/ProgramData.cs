using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.IO;
using System.Reflection;
using log4net;
using LicenseKeyManagement;
using CommandLineParser.Exceptions;
using CommandLineParser.Arguments;
using RepositoryAccess;
using CommandLineParser;
using CommandLineParser.Validation;

namespace RepoWatchdog
{
    public class ProgramData
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Each of these properties reads its attribute on every call. An assembly without the
        /// attribute yields "Unknown", which then also appears in the folder paths.
        /// </summary>
        public static string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "Unknown";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "Unknown";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        public static string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "Unknown";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public static string ProgramFilesX86Folder
        {
            get
            {
                // <Program Files (x86)>\<company>\<product>, the base of the default template
                // path.
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + Path.DirectorySeparatorChar + AssemblyCompany + Path.DirectorySeparatorChar + AssemblyProduct;
            }
        }
        public static string CommonApplicationDataFolder
        {
            get
            {
                // <common application data>\<company>\<product>, where the license key and
                // customer ID files are kept.
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + AssemblyCompany + Path.DirectorySeparatorChar + AssemblyProduct;
            }
        }
    }

    /// <summary>
    /// The constants feed both the DefaultValue settings of the argument attributes and the usage
    /// footer built by Get, so a changed constant shows up in both places.
    /// </summary>
    internal class DefaultProgramOptions
    {
        internal const string SmtpServer = "127.0.0.1";
        internal const int SmtpPort = 25;
        internal const string MessageFrom = "repowatchdog@localhost";
        internal const string MessageTo = "repowatchdog@localhost";
        /// <summary>
        /// In seconds; equal to the smallest value the periodic argument accepts.
        /// </summary>
        internal const int Period = 10;

        /// <summary>
        /// Static readonly instead of const, because it is built at run time from the special
        /// folder and the assembly attributes. The TemplatePath getter on ProgramOptions falls back
        /// to it.
        /// </summary>
        internal static readonly string TemplatePath = ProgramData.ProgramFilesX86Folder + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + "Mail.liquid";

        /// <summary>
        /// Builds the "Default values" text that Main shows as the usage footer.
        /// </summary>
        internal static string Get()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Default values:");
            sb.AppendLine("\tSmtpServer: " + SmtpServer);
            sb.AppendLine("\tSmtpPort: " + SmtpPort);
            sb.AppendLine("\tMessageFrom: " + MessageFrom);
            sb.AppendLine("\tMessageTo: " + MessageTo);
            sb.AppendLine("\tPeriod: " + Period);
            sb.AppendLine("\tTemplatePath: " + TemplatePath);
            return sb.ToString();
        }
    }

    /// <summary>
    /// ProgramOptions.Mode derives the value: batch when --batch was given, periodic otherwise.
    /// </summary>
    public enum WatchMode
    {
        periodic,
        batch
    }

    /// <summary>
    /// A run may use at most one of the connection string and the license or ID commands. The SMTP
    /// username and password must be given together. The periodic and batch arguments are placed in
    /// distinct groups.
    /// </summary>
    [ArgumentGroupCertification("c,showlicensekey,downloadlicensekey,showcustomerid,setcustomerid,showcomputerid", EArgumentGroupCondition.OneOreNoneUsed)]
    [ArgumentGroupCertification("username,password", EArgumentGroupCondition.AllOrNoneUsed)]
    [DistinctGroupsCertification("p", "b")]
    public class ProgramOptions
    {
        #region Repository
        [ValueArgument(typeof(string), 'c', "connectionstring", Description = "Connection string for the repository.", Example = "DSN=postgresql-eatest")]
        public string ConnectionString { get; set; }

        /// <summary>
        /// Reads the DSN out of the connection string. Any parse failure gives "", so the log file
        /// name still has a value.
        /// </summary>
        public string Dsn
        {
            get
            {
                try
                {
                    var builder = new System.Data.Odbc.OdbcConnectionStringBuilder(ConnectionString);
                    return builder.Dsn;
                }
                catch
                {
                    return "";
                }
            }
        }

        // Dsn must be compliant to be used as log file name.
        public string CompliantDsn
        {
            // Each character that Path.GetInvalidFileNameChars lists is replaced by "_", so
            // "eatest/prod" becomes "eatest_prod".
            get
            {
                string result = "";
                foreach (char c in Dsn)
                {
                    if (Path.GetInvalidFileNameChars().Contains(c))
                    {
                        result += "_";
                    }
                    else
                    {
                        result += c;
                    }
                }
                return result;
            }
        }

        #endregion

        #region Email message
        #region Sending
        [ValueArgument(typeof(string), 's', "server", Description = "SMTP server (hostname or ip address) necessary for sending the announcements.", DefaultValue = DefaultProgramOptions.SmtpServer)]
        public string SmtpServer { get; set; }
        /// <summary>
        /// True whenever SmtpServer is non-null.
        /// </summary>
        public bool DeliverByMail
        {
            get
            {
                if (SmtpServer != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Accepted ports run from 25 to 65535.
        /// </summary>
        [BoundedValueArgument(typeof(int), 'r', "port", Description = "SMTP server port.", MinValue = 25, MaxValue = ushort.MaxValue, DefaultValue = DefaultProgramOptions.SmtpPort)]
        public int SmtpPort { get; set; }

        [SwitchArgument("disablessl", false, Description = "Don't use STARTTLS when communicating with the smtp server.")]
        public bool SmtpDisableSSL { get; set; }

        [ValueArgument(typeof(string), "from", Description = "Mail address that will be used as sender.", DefaultValue = DefaultProgramOptions.MessageFrom)]
        public string MessageFrom { get; set; }

        [ValueArgument(typeof(string), "to", Description = "Recipient's mail address for receiving the announcements.", DefaultValue = DefaultProgramOptions.MessageTo)]
        public string MessageTo { get; set; }
        #endregion
        #region Authentication
        [ValueArgument(typeof(string), "username", Description="Smtp user for sending mail.")]
        public string SmtpUsername { get; set; }

        [ValueArgument(typeof(string), "password", Description="Smtp user password.")]
        public string SmtpPassword { get; set; }
        #endregion
        #endregion

        #region Delivery
        /// <summary>
        /// The getter returns the default template path whenever no path was set, so readers never
        /// see null.
        /// </summary>
        [ValueArgument(typeof(string), 't', "templatepath", Description = "Path to the template that is used to generate an announcement about one or more changes in the repository.")]
        public string TemplatePath
        {
            get
            {
                if (_TemplatePath == null)
                {
                    return DefaultProgramOptions.TemplatePath;
                }
                return _TemplatePath;
            }

            set
            {
                _TemplatePath = value;
            }
        }
        private string _TemplatePath;
        #endregion

        #region Log level
        [EnumeratedValueArgument(typeof(string), 'l', "loglevel", Description = "Log level. Allowed values are: error, warn, info, debug.", AllowedValues = "error;warn;info;debug")]
        public string LogLevel { get; set; }
        #endregion

        #region License key
        [SwitchArgument("showlicensekey", false, Description = "Show the license key data (if present).")]
        public bool ShowLicenseKey { get; set; }

        [SwitchArgument("downloadlicensekey", false, Description = "Download the license key from the license server.")]
        public bool DownloadLicenseKey { get; set; }

        [SwitchArgument("showcustomerid", false, Description = "Show the customer id set for the license.")]
        public bool ShowCustomerID { get; set; }

        /// <summary>
        /// Only lower-case letters, digits and underscores are accepted, and the value is written
        /// unchanged to the customer ID file.
        /// </summary>
        [RegexValueArgument("setcustomerid", "^[a-z0-9_]+$", Description = "Set the customer id for the license.")]
        public string SetCustomerID { get; set; }

        [SwitchArgument("showcomputerid", false, Description = "Show the computer id.")]
        public bool ShowComputerID { get; set; }

        #endregion


        #region Run mode
        #region Period
        /// <summary>
        /// Accepts 10 to 86400 seconds (one day). The value is used as the sleep between polls and,
        /// plus 60, as the look-back window.
        /// </summary>
        [BoundedValueArgument(typeof(int), 'p', "periodic", Description = "Check the repository changes on a periodic basis. This is the default behaviour. The period is given period in seconds.", MinValue = 10, MaxValue = 24*60*60, DefaultValue = DefaultProgramOptions.Period)]
        public int Period { get; set; }
        #endregion

        #region Batch
        /// <summary>
        /// The pattern requires the whole argument to be two yyyymmdd dates but does not
        /// check calendar validity. Impossible dates are reported by StartDate and EndDate.
        /// </summary>
        [RegexValueArgument('b', "batch", "^20[0-9]{6}-20[0-9]{6}$", Description = "Get the repository changes between the given dates.", Example = "20170516-20170517")]
        public string Dates { get; set; }

        /// <summary>
        /// Takes the part of Dates before the "-" and reads it as yyyymmdd, so "20170516-20170517"
        /// gives 16 May 2017 at midnight. An impossible month or day makes the DateTime constructor
        /// throw ArgumentOutOfRangeException, which becomes a CommandLineException that Main
        /// answers with exit code 10. With Dates null the getter throws NullReferenceException, so
        /// it is only read in batch mode.
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                string start_date;
                try
                {
                    start_date = Dates.Split('-')[0];

                    return new DateTime(int.Parse(start_date.Substring(0, 4)), int.Parse(start_date.Substring(4, 2)), int.Parse(start_date.Substring(6, 2)));
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    throw new CommandLineParser.Exceptions.CommandLineException("StartDate contains an invalid date");
                }
                
            }
        }
        /// <summary>
        /// Same parsing as StartDate, applied to the part after the "-".
        /// </summary>
        public DateTime EndDate
        {
            get
            {
                string end_date;
                try
                {
                    end_date = Dates.Split('-')[1];

                    return new DateTime(int.Parse(end_date.Substring(0, 4)), int.Parse(end_date.Substring(4, 2)), int.Parse(end_date.Substring(6, 2)));
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    throw new CommandLineParser.Exceptions.CommandLineException("EndDate contains an invalid date");
                }

            }
        }
        #endregion

        public WatchMode Mode
        {
            get
            {
                if (this.Dates == null)
                {
                    return WatchMode.periodic;
                }
                else
                {
                    return WatchMode.batch;
                }
            }
        }

        #endregion

        /// <summary>
        /// Called by Main right after parsing. Equal start and end dates pass the order check, so
        /// 20170516-20170516 is accepted.
        /// </summary>
        internal void Validate()
        {
            if (ConnectionString != null)
            {
                try
                {
                    // The builder is discarded: constructing it is the syntax check, and its error
                    // message is carried into the CommandLineException.
                    var builder = new System.Data.Odbc.OdbcConnectionStringBuilder(ConnectionString);
                }
                catch (Exception ex)
                {
                    throw new CommandLineException("Connection string is invalid. " + ex.Message);
                }
            }

            // The dates are read only in batch mode, because the getters fail when Dates is null.
            if (Mode == WatchMode.batch)
            {
                if (this.StartDate > this.EndDate)
                {
                    throw new CommandLineException("StartDate must not be greater than EndDate.");
                }
            }
        }
    }
}
