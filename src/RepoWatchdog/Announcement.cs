/*
 * Gathers the program options and the detected changes into one data tree and renders the
 * configured DotLiquid template against it. The tree is built from a plain dictionary, so a
 * template refers to values by these keys, and each element of "changes" is a Change drop. A
 * template that cannot be read, parsed or rendered is only logged.
 */
using log4net;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System;
using RepositoryAccess;
using DotLiquid;

namespace RepoWatchdog
{
	internal class Announcement
	{
		#region Fields

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		#endregion
		
		#region Publicly exposed static methods

		internal static void Deliver(List<Change> changes, ProgramOptions options)
		{
			if (changes == null) {
				throw new ArgumentNullException("changes");
			}
			 
			if (options == null) {
				throw new ArgumentNullException("options");
			}
			
			// Keys are the names templates use; adding a key that already exists would throw.
			var root = new Dictionary<string, object>();
			root.Add("dsn", options.Dsn);
			root.Add("mode", options.Mode.ToString());
			// Only batch mode supplies a date range, so templates for other modes find no
			// start_date or end_date.
			if (options.Mode == WatchMode.batch) {
				root.Add("start_date", options.StartDate.ToShortDateString());
				root.Add("end_date", options.EndDate.ToShortDateString());
			}
			root.Add("changes", changes);
			
			// Deliver keeps no rendered text, so whatever the template produces has effect only
			// during rendering.
			try {
				string template = File.ReadAllText(options.TemplatePath); 
				Template.Parse(template).Render(Hash.FromDictionary(root));
			} catch (Exception e) {
				// Logged and swallowed, so a bad template never stops the caller.
				log.Error("Could not process announcement template: " + e.Message);
			}
		}

		#endregion
	}
}
