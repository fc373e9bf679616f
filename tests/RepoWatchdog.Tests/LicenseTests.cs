/*
 * Tests the customer ID, the computer ID and the licence key, through the program and through
 * LicenseKeyEngine directly. xUnit builds a new instance for each test. Each test therefore starts
 * with no stored customer ID or key, and Dispose puts back the customer ID that existed before.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LicenseKeyManagement;
using Xunit;

namespace RepoWatchdog.Tests
{
	/// <summary>
	/// The customer and computer IDs and the licence key, through the program and the licence library.
	/// </summary>
	public class LicenseTests : IDisposable
	{
		private static readonly string CustomerIDPath = Path.Combine(Run.DataFolder, "RepoWatchdogCustomerID.txt");
		private static readonly string LicenseKeyPath = Path.Combine(Run.DataFolder, "RepoWatchdogLicenseKey.txt");
		/// <summary>
		/// A field initializer runs before the constructor body, so this captures the file before
		/// the constructor deletes it.
		/// </summary>
		private readonly string savedCustomerID = File.Exists(CustomerIDPath) ? File.ReadAllText(CustomerIDPath) : null;

		public LicenseTests()
		{
			File.Delete(CustomerIDPath);
			File.Delete(LicenseKeyPath);
		}

		/// <summary>
		/// The key is always removed. The customer ID is rewritten only if one was saved, otherwise
		/// it is removed too.
		/// </summary>
		public void Dispose()
		{
			File.Delete(LicenseKeyPath);
			if (savedCustomerID != null)
				File.WriteAllText(CustomerIDPath, savedCustomerID);
			else
				File.Delete(CustomerIDPath);
		}

		/// <summary>
		/// Port 0 makes the system choose an unused port. The listener is stopped again so the
		/// licence server can bind that port.
		/// </summary>
		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public void CustomerIDIsStoredAndShown()
		{
			// The constructor deleted the stored ID, so none is expected here.
			Assert.Contains("Customer ID: none", Run.Program("--showcustomerid").Item2);

			Assert.Equal(0, Run.Program("--setcustomerid acme").Item1);

			// The file holds exactly the ID, with no line break.
			Assert.Equal("acme", File.ReadAllText(CustomerIDPath));
			Assert.Contains("Customer ID: acme", Run.Program("--showcustomerid").Item2);
		}

		[Fact]
		public void ComputerIDIsTheSameHashOnEveryRun()
		{
			Tuple<int, string> first = Run.Program("--showcomputerid");

			Assert.Equal(0, first.Item1);
			// Trim removes the trailing newline. Comparing a second run checks that the hash does
			// not change between runs.
			Assert.Matches("^Computer ID: [0-9a-f]{64}$", first.Item2.Trim());
			Assert.Equal(first.Item2, Run.Program("--showcomputerid").Item2);
		}

		[Fact]
		public void DownloadShowsTheServersRefusalAndWritesNoKey()
		{
			int port = FreePort();
			// Stores a customer ID so the download request has one to send.
			Run.Program("--setcustomerid acme");
			using (var server = Run.Start("/usr/bin/python3", "\"" + Path.Combine(Run.Root, "stubs", "LicenseServer", "license_server.py") + "\" " + port))
			{
				string url = "http://127.0.0.1:" + port + "/prod/licensekeygenerator";
				// WaitFor retries a connection every 100 ms, up to 600 times (60 s), until the
				// server accepts.
				Run.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, "the licence server");

				// The second argument is not a command-line argument. Run.Program passes it as the
				// LICENSE_SERVER_URL environment variable.
				Tuple<int, string> run = Run.Program("--downloadlicensekey", url);
				// The server is killed before its standard error is read, because ReadToEnd only
				// returns once that stream is closed.
				server.Kill();

				Assert.Equal(20, run.Item1);
				Assert.Contains("No license key is issued for product repowatchdog and customer acme.", run.Item2);
				// The server's log shows that the request carried the same computer ID the library
				// computes.
				Assert.Contains("computerid=" + LicenseKeyEngine.ComputerID, server.StandardError.ReadToEnd());
				Assert.False(File.Exists(LicenseKeyPath));

				// With the server gone, the exit code is 1, which the test expects to differ from
				// the refusal's 20.
				Assert.Equal(1, Run.Program("--downloadlicensekey", url).Item1);
			}
		}

		[Fact]
		public void ShowLicenseKeyReportsAMissingOrInvalidKey()
		{
			Assert.Contains("License key not found.", Run.Program("--showlicensekey").Item2);

			// The key is comma-separated data, then "|" and a signature. The 512 '0' characters
			// are accepted as a signature but fail verification.
			File.WriteAllText(LicenseKeyPath, "repowatchdog,none,20991231,x," + LicenseKeyEngine.ComputerID + "|" + new string('0', 512));
			Tuple<int, string> run = Run.Program("--showlicensekey");

			Assert.Equal(0, run.Item1);
			Assert.Contains("License key is not valid: The signature in the license key is not valid.", run.Item2);
		}

		[Fact]
		public void StoreLicenseKeyRefusesWhatIsNotAValidSignedKey()
		{
			string data = "repowatchdog,acme,20991231,x," + LicenseKeyEngine.ComputerID;

			// These three calls reject the product or customer ID before the key is looked at, so
			// they throw argument exceptions rather than LicenseKeyException.
			Assert.Throws<ArgumentNullException>(() => LicenseKeyEngine.StoreLicenseKey(null, "acme", data + "|00"));
			Assert.Throws<ArgumentException>(() => LicenseKeyEngine.StoreLicenseKey("RepoWatchdog", "acme", data + "|00"));
			Assert.Throws<ArgumentException>(() => LicenseKeyEngine.StoreLicenseKey("repowatchdog", "a-b", data + "|00"));
			// The error depends on the key's shape. Without "|" the key cannot be decoded, "zz"
			// cannot be checked, and the zeros are checked and rejected.
			Assert.Equal("Could not decode the license key.", Assert.Throws<LicenseKeyException>(() => LicenseKeyEngine.StoreLicenseKey("repowatchdog", "acme", data)).Message);
			Assert.Equal("Could not verify if the signature in the license key is valid or not.", Assert.Throws<LicenseKeyException>(() => LicenseKeyEngine.StoreLicenseKey("repowatchdog", "acme", data + "|zz")).Message);
			Assert.Equal("The signature in the license key is not valid.", Assert.Throws<LicenseKeyException>(() => LicenseKeyEngine.StoreLicenseKey("repowatchdog", "acme", data + "|" + new string('0', 512))).Message);
			// None of the attempts above stored a key, so reading one fails.
			Assert.Throws<LicenseKeyException>(() => LicenseKeyEngine.GetStoredLicenseKey());
		}

		[Fact]
		public void LicenseKeyRequestHoldsTheComputerID()
		{
			string request = LicenseKeyEngine.GetLicenseKeyRequest("repowatchdog", "acme");

			// The request is three key=value lines in this order, joined by Environment.NewLine.
			Assert.Equal(new[] { "productid=repowatchdog", "customerid=acme", "computerid=" + LicenseKeyEngine.ComputerID }, request.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
			Assert.Matches(LicenseKeyEngine.ComputerIDRegex, LicenseKeyEngine.ComputerID);
		}
	}
}
