/*
 * Provides two output actions for a rendered announcement: emailing it over SMTP or writing it to
 * a file. Both read the shared static options, which must be assigned before either is called.
 * Every failure is caught and logged, and each returns an empty string whether it succeeded or
 * not.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;

namespace RepoWatchdog
{
	public static class DeliveryFilters
	{
		#region Variables

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Shared by both methods; while null, each call logs an InvalidOperationException and does
		/// nothing else.
		/// </summary>
		public static ProgramOptions options = null;

		#endregion

		#region Publicly exposed methods

		public static string send_email(string body, string subject)
		{
			// Validation errors throw inside this try, so they too end up only in the log.
			try {
				log.Info("Sending announcement by email \"" + subject + "\".");
				if (options == null) {
					throw new InvalidOperationException("Program options are not set.");
				}
				if (subject == null) {
					throw new ArgumentNullException("Mail subject is null.");
				}
				if (body == null) {
					throw new ArgumentNullException("Mail body is null.");
				}

				log.Debug(body);
				
				using (MailMessage message = new MailMessage(
					options.MessageFrom,
					options.MessageTo)) {
				
					message.Subject = subject;
					message.Body = body;
					// The body is always sent as HTML.
					message.IsBodyHtml = true;
				
					using (SmtpClient client = new SmtpClient(
						options.SmtpServer, 
						options.SmtpPort)) {

						client.UseDefaultCredentials = false;
						// Credentials are sent only when a username is configured; otherwise the
						// client connects without any.
						if (options.SmtpUsername != null) {
							client.Credentials = new NetworkCredential(options.SmtpUsername, options.SmtpPassword);
						}
						// SSL is enabled unless the options explicitly disable it.
						client.EnableSsl = !options.SmtpDisableSSL;
				
						client.Send(message);
					}
				}
				
				log.Info("Email sent.");
				return "";
			} catch (Exception e) {
				log.Error("Could not send announcement by email: " + e.Message);
				return "";
			}
		}
		
		public static string write_file(string content, string path)
		{
			// The empty return hides failures, so only the log shows whether the file was written.
			try {
				log.Info("Writing announcement to file \"" + path + "\".");
				log.Debug(content);
				
				if (options == null) {
					throw new InvalidOperationException("Program options are not set.");
				}
				if (path == null) {
					throw new ArgumentNullException("File path is null.");
				}
				if (content == null) {
					throw new ArgumentNullException("File content is null.");
				}
				
				// Creates the file or replaces any existing content at that path.
				File.WriteAllText (path, content);

				log.Info("File written.");
				return "";
			} catch (Exception e) {
				log.Error("Could not write announcement to file: " + e.Message);
				return "";
			}
		}
		
		#endregion
	}
}
