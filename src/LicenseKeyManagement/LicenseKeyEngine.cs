using System;
using System.Management;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LicenseKeyManagement
{
	/// <summary>
	/// Exception thrown by several methdos of <see cref="LicenseKeyEngine"/> class.
	/// </summary>
	public class LicenseKeyException : Exception
	{
		private LicenseKeyException() { }
		
		/// <summary>
		/// Constructor with an exception message parameter.
		/// </summary>
		public LicenseKeyException(string message) : base(message) { }
	}

	/// <summary>
	/// Provides methods to manage evaluation and non-evaluation license keys.
	/// </summary>
	public static class LicenseKeyEngine
	{
		#region Constants

		/// <summary>
		/// Regular expression that ProductID and CustomerID are required to match.
		/// </summary>
		public const string ProductIDRegex    = @"^[a-z0-9_]+$";
		
		/// <summary>
		/// Default value for CustomerID value used for evaluation key requests.
		/// </summary>
		public const string DefaultCustomerID = "none";
		
		/// <summary>
		/// CustomerID must match this regular expression.
		/// </summary>
		public const string CustomerIDRegex   = @"^[a-z0-9_]+$";

		/// <summary>
		/// Feature names must match this regular expression /^[a-z0-9_]+$/.
		/// </summary>
		public const string FeatureStringRegex   = @"^[a-z0-9_]+$";
		
		/// <summary>
		/// Computer/hardware identifier must match this regular expression /^[a-f0-9]{64}$/.
		/// </summary>
		public const string ComputerIDRegex = @"^[a-f0-9]{64}$";
		
		/// <summary>
		/// Dates are in the following format "yyyyMMdd" and must match this regular expression /^20[0-9]{2}(?:0[1-9]|1[0-2])(?:0[1-9]|1[0-9]|2[0-9]|3[0-1])$/.
		/// </summary>
		public const string ExpirationDateRegex = @"^20[0-9]{2}(?:0[1-9]|1[0-2])(?:0[1-9]|1[0-9]|2[0-9]|3[0-1])$";
		
		/// <summary>
		/// RSA public key in custom format that is required by .NET framework.
		/// </summary>
		public const string RSAPublicKey = "<RSAKeyValue><Modulus>3TACFRXP7terzp6X++CcaJgM/6PCV+S82b2K93BZ6msiDWRGIBIAXEwliTb8vQ6eHFfxh+/M4glrH3dYSlySMABwerk6lTFeNbiQvbQeCAlLeg86Jna3pjmp7qC6WQHvEYaj7tuaNdWKiAZqb9IgSGNTTSOXa7OHqdVwfUPbk26qQMZjQY/wReGQtOfcVOfBCGaAwgPU2ZpMaUBXoa98PI8BnWybDdjLeh6z4Xa1x8bIGnDO4yNjYzqkErF2vYELV43rZ22EcBTvOOq46B1zJUjApClnRAQzO7lrWFUTJnu/InbtJN19dbW6dBRDARyt2fgm2xW890bZf52sEaQaew==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		#endregion

		#region Variables
		
		/// <summary>
		/// Shared by all callers and reloaded with the public key in StoreLicenseKey before each
		/// use.
		/// </summary>
		static RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider();
		
		/// <summary>
		/// Set only after a key passes every check in StoreLicenseKey. Null means no valid key is
		/// held.
		/// </summary>
		static string LicenseKey = null;
	
		/// <summary>
		/// Cache for ComputerInfo, so WMI is queried at most once per process after a successful
		/// read.
		/// </summary>
		static string _ComputerInfo = null;
	
		#endregion

		#region Public methods

		/// <summary>
		/// Verifies the license key and keeps it in memory.
		/// The key can be later retrieved with <see cref="LicenseKeyEngine.GetStoredLicenseKey"/> method.
		/// </summary>
		/// <param name="productID">Product identifier.</param>
		/// <param name="customerID">Customer identifier.</param>
		/// <param name="licenseKey">License key.</param>
		/// <exception cref="LicenseKeyException">If the license key could not be decoded or verified.</exception>
		/// <exception cref="System.ArgumentNullException">productID, customerID, or licenseKey is null</exception>
		/// <exception cref="System.ArgumentException">productID or customerID doesn't match <see cref="ProductIDRegex"/> or <see cref="CustomerIDRegex"/> respectively.</exception>
		public static DateTime StoreLicenseKey(string productID, string customerID, string licenseKey)
		{
			// Cleared first, so a failed verification never leaves an earlier key retrievable
			// through GetStoredLicenseKey.
			LicenseKey = null;

			if (productID == null)  throw new ArgumentNullException("productID");
			if (customerID == null) throw new ArgumentNullException("customerID");
			if (licenseKey == null) throw new ArgumentNullException("licenseKey");
			
			if (!(new Regex(ProductIDRegex).Match(productID).Success))   throw new ArgumentException("Invalid format of argument.", "productID");
			if (!(new Regex(CustomerIDRegex).Match(customerID).Success)) throw new ArgumentException("Invalid format of argument.", "customerID");

			string licenseKeyData;
			string licenseKeySigned;
			string licenseKeyProductID;
			string licenseKeyCustomerID;
			string licenseKeyComputerID;
			string expirationDateString;

			DateTime expirationDate;
			bool signatureValid;
			
			try 
			{
				// Expected layout is "data|signature". A missing '|' makes tokens[1] throw, which
				// surfaces as the decode error below.
				string[] tokens = licenseKey.Split(new char[] { '|' });
				licenseKeyData   = tokens[0];
				licenseKeySigned = tokens[1];

				// Data fields are comma-separated: product ID, customer ID, expiry date, then the
				// computer ID at index 4. The field at index 3 is not read here.
				tokens = licenseKeyData.Split(new char[] { ',' });
				licenseKeyProductID  = tokens[0];
				licenseKeyCustomerID = tokens[1];
				expirationDateString = tokens[2];

				// The date is fixed-width yyyyMMdd. For example, "20251231" gives 2025-12-31. An
				// impossible date such as month 13 throws and is reported as a decode failure.
				expirationDate = new DateTime(int.Parse(expirationDateString.Substring(0,4)), int.Parse(expirationDateString.Substring(4,2)), int.Parse(expirationDateString.Substring(6,2)));

				licenseKeyComputerID = tokens[4];
			}
			catch { throw new LicenseKeyException("Could not decode the license key."); }
			
			try 
			{
				// Loads the public key on the shared provider for every call. Only verification is
				// done with it, so no private key is needed.
				rsaCSP.FromXmlString(RSAPublicKey);

				// The signature is hex text, two characters per byte. A 512-character string gives
				// 256 bytes. An odd trailing character is dropped by the integer division.
				byte[] signature = new byte[licenseKeySigned.Length / 2];
				for (int i = 0; i < signature.Length; i++)
					signature[i] = Convert.ToByte(licenseKeySigned.Substring(i * 2, 2), 16);

				// The signature covers exactly the ASCII bytes of the text before '|'. Any change
				// to that text, including case or spacing, fails verification.
				byte[] data = Encoding.ASCII.GetBytes(licenseKeyData);

				// VerifyData hashes the data with SHA-256 and checks it against the PKCS#1
				// signature.
				signatureValid = rsaCSP.VerifyData(data, new SHA256CryptoServiceProvider(), signature);
			}
			catch { throw new LicenseKeyException("Could not verify if the signature in the license key is valid or not."); }

			if (!signatureValid) throw new LicenseKeyException("The signature in the license key is not valid.");

			// These checks run only after the signature is valid, so the compared fields are known
			// to be signed.
			if (productID != licenseKeyProductID)  throw new LicenseKeyException("Product IDs do not match.");
			if (customerID != licenseKeyCustomerID) throw new LicenseKeyException("Customer IDs do not match.");
			if (ComputerID != licenseKeyComputerID) throw new LicenseKeyException("Computer IDs do not match.");
			
			// Time of day is stripped, so the key stays valid through the whole expiry day and
			// fails from the next day on.
			DateTime today = DateTime.Now;
			DateTime todayNoTimeOfDay = new DateTime(today.Year, today.Month, today.Day);
			if (todayNoTimeOfDay > expirationDate) throw new LicenseKeyException("The license key expired on " + expirationDate.ToShortDateString() + ".");
			
			LicenseKey = licenseKey;

			return expirationDate;
		}

		/// <summary>
		/// Retrieve the license key previously stored by <see cref="LicenseKeyEngine.StoreLicenseKey"/> method.
		/// </summary>
		/// <exception cref="LicenseKeyException">If there is no license key stored.</exception>
		/// <returns>License key string.</returns>
		public static string GetStoredLicenseKey()
		{
			// Null covers both "never stored" and "last store attempt failed".
			if (LicenseKey == null)
				throw new LicenseKeyException("There is no valid license key present.");
			
			return LicenseKey;
		}

		/// <summary>
		/// Connects to the license server and obtains an evaluation key using the provided parameters.
		/// This is a sychroneus method and it may time out of the remote server is unavailable or the connection is bad.
		/// </summary>
		/// <param name="productID">Product identifier, must match <see cref="ProductIDRegex"/>.</param>
		/// <param name="customerID">Customer identifier, must match <see cref="CustomerIDRegex"/>.</param>
		/// <exception cref="LicenseKeyException">If the remote server returns back an error or the response was badly formatted.</exception>
		/// <exception cref="System.ArgumentNullException">productID or customerID is null</exception>
		/// <returns>License key string.</returns>
		public static string DownloadLicenseKey(string productID, string customerID)
		{
			if (productID == null)  throw new ArgumentNullException("productID");
			if (customerID == null) throw new ArgumentNullException("customerID");

			string response;
			
			// Every value is URL-escaped. Reading ComputerInfo and ComputerID here can throw if
			// the BIOS data is missing.
			string request = "productid=" + Uri.EscapeDataString(productID) +
				"&customerid=" + Uri.EscapeDataString(customerID) +
				"&computerinfo=" + Uri.EscapeDataString(ComputerInfo) +
				"&computerid=" + Uri.EscapeDataString(ComputerID);

			// LICENSE_SERVER_URL, when set, points the request at another licence server.
			string server = Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") ?? "https://licensing.example/prod/licensekeygenerator";
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(server + "?" + request);
			webRequest.UserAgent = "LicenseKeyEngine_v1";
			webRequest.Headers = new WebHeaderCollection();
			webRequest.Headers.Add("X-Api-Key", "YOUR_API_KEY");
			using (Stream stream = webRequest.GetResponse().GetResponseStream()) {
				using (StreamReader reader = new StreamReader(stream)) {
					response = reader.ReadToEnd();
				}
			}
			
			// Expects a flat JSON-like object with exactly three quoted string fields in the order
			// shortstatus, longstatus, licensekey. Escaped quotes, nesting or extra fields make
			// the match fail.
			var responseRegex = new Regex(@"^{(?:\s*\""(shortstatus|longstatus|licensekey)\""\s*:\s*\""(.*?)\""\s*,?){3}\s*}$");

			Match responseMatch = responseRegex.Match(response);
			
			if (!responseMatch.Success)
				throw new LicenseKeyException("Could not parse response from the remote server.");
				
			// Group 2 captures once per repetition of the three-field block, so captures 0, 1 and
			// 2 follow the field order in the response.
			string responseShortStatus = responseMatch.Groups[2].Captures[0].Value;
			string responseLongStatus = responseMatch.Groups[2].Captures[1].Value;
			string responseLicenseKey = responseMatch.Groups[2].Captures[2].Value;
				
			// Any status other than exactly "OK" is an error, and the server's long status becomes
			// the exception message.
			if (responseShortStatus != "OK")
				throw new LicenseKeyException(responseLongStatus);
			else
				return responseLicenseKey;
		}

		/// <summary>
		/// Generates text required for a manual e-mail license key retrieval with specified product ID and customer ID.
		/// </summary>
		/// <param name="productID">Product identifier.</param>
		/// <param name="customerID">Customer identifier</param>
		/// <exception cref="System.ArgumentNullException">productID or customerID is null</exception>
		/// <returns>License key request in the format in which it needs to be submitted in the request e-mail.</returns>
		public static string GetLicenseKeyRequest(string productID, string customerID)
		{
			if (productID == null)  throw new ArgumentNullException("productID");
			if (customerID == null) throw new ArgumentNullException("customerID");

			// Plain text lines with no escaping, meant to be pasted into the request e-mail.
			return "productid="   + productID + Environment.NewLine +
					"customerid=" + customerID + Environment.NewLine +
					"computerid=" + ComputerID;
		}

		#endregion

		#region Private properties

		private static string ComputerInfo {
			get {
				if (_ComputerInfo != null) return _ComputerInfo;
				
				string manufacturer = "";
				string serial = "";
				// Reads only the first Win32_BIOS instance, hence the break.
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
				foreach (ManagementObject info in searcher.Get()) {
					manufacturer = Convert.ToString(info["Manufacturer"]);
					serial = Convert.ToString(info["SerialNumber"]);
					break;
				}
				
				// Both manufacturer and serial must be non-empty, otherwise the machine cannot be
				// identified. Nothing is cached on failure.
				if ((manufacturer == null) || (manufacturer == "")) throw new Exception("Could not obtain computer id, manufacturer information does not exist.");
				if ((serial == null) || (serial == "")) throw new Exception("Could not obtain computer id, manufacturer information does not exist.");
				
				// For example, "Acme,12345". This exact string is hashed into ComputerID, so
				// changing the format would invalidate every issued key.
				_ComputerInfo = manufacturer + "," + serial;
				return _ComputerInfo;
			}
		}
		
		#endregion

		#region Public properties

		/// <summary>
		/// Lowercase hex of SHA-256 over the ASCII bytes of ComputerInfo, always 64 characters,
		/// matching ComputerIDRegex. It is recomputed on each read.
		/// </summary>
		public static string ComputerID {
			get {
				SHA256CryptoServiceProvider x = new SHA256CryptoServiceProvider();
				byte[] h = x.ComputeHash(Encoding.ASCII.GetBytes(ComputerInfo));
				StringBuilder hex = new StringBuilder();
				for (int j = 0; j < h.Length; j++)
					hex.Append(h[j].ToString("x2"));
				return hex.ToString();
			}
		}
		
		#endregion
	}
}
