/*
 * Drives the card's PIN and administration key through an external command-line utility, and
 * counts a call as successful only when its output is exactly "Success!". The constructor probes
 * which admin key the card accepts: it tries a PIN unblock with the supplied secret, then with a
 * fixed default, and otherwise adopts a fallback key without testing it. It keeps the result in
 * adminSecret. Later calls to unblockAndSetPin and changeAdminSecret authenticate with that stored
 * secret, so they depend on the constructor running first, and a successful key change updates it
 * for every call after.
 */
using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace EnrollmentClient
{
	internal class PinAndAdminSecretManager
	{
		/// <summary>
		/// The PIN written while probing; Program passes it to the card wipe for that reason.
		/// </summary>
		public const string defaultPIN = "9753287187";
		private string adminSecret = "";

		public PinAndAdminSecretManager(string SCAdministrationSecret = null)
		{
			// A null argument means no secret was given, so probing starts straight at the default
			// key.
			adminSecret = SCAdministrationSecret;

			/* Determine the card type from the first attempt to unblock the PIN.
			 * Try the provided admin secret first; if it succeeds, stop.
			 * Otherwise try the all-zero default; if it succeeds, it is a standard minidriver card.
			 * Otherwise assume a Safenet eToken.
			 */
			if (adminSecret == null)
			{
				// use default
				adminSecret = "000000000000000000000000000000000000000000000000";
			}
			else
			{
				// attempt to unblock using provided admin secret
				if (unblockAndSetPin(defaultPIN))
				{
					return;
				}
				else
				{
					// if cannot use same in provided SCAdministrationSecret, then set to 0s
					adminSecret = "000000000000000000000000000000000000000000000000";
				}
			}

			// This is reached with the default key, either because none was given or because the
			// given one was rejected.
			if (unblockAndSetPin(defaultPIN))
			{
				// card is gemalto
				Console.Write("Detected Standard Minidriver Card (Gemalto or Oberthur)\n");
				return;
			}

			// else is some other card; assume safenet eToken
			adminSecret = "<ETOKEN_ADMIN_KEY>";
			// This key is assumed, not confirmed by any unblock attempt.
			Console.Write("Detected Gemalto-Safenet Minidriver Card (eToken)\n");
		}

		private string executeSCUtil(string command, string[] args /* admin secret, then pin or newAdminSecret */)
		{
			using Process process = new Process();
			// Configure the process using the StartInfo properties.
			String PathToScUtil = ConfigurationManager.AppSettings["InstallationPath"];
			process.StartInfo.FileName = System.IO.Path.Combine(PathToScUtil, "scUtil.exe");
			// Both values pass through quoteArgument, so secrets or PINs containing spaces or
			// quotes reach the utility as single arguments.
			process.StartInfo.Arguments = command + " " + quoteArgument(args[0]) + " " + quoteArgument(args[1]);
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.Start();
			// Reading all output before WaitForExit keeps the utility from blocking on a full
			// redirected pipe.
			String output = process.StandardOutput.ReadToEnd(); //Read the output (or the error)
			process.WaitForExit();
			return output;
		}

		// Quotes a value so that it is passed to the utility as exactly one argument.
		private static string quoteArgument(string value)
		{
			// Follows Windows argument parsing, where backslashes are literal except before a
			// quote. For example, a\"b becomes "a\\\"b" and x\ becomes "x\\".
			StringBuilder quoted = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char ch in value ?? "")
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}
				// Backslashes right before a quote are doubled, plus one more to escape the quote
				// itself.
				quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				quoted.Append(ch);
			}
			// Trailing backslashes are doubled so the closing quote is not escaped.
			quoted.Append('\\', backslashes * 2);
			quoted.Append('"');
			return quoted.ToString();
		}

		public bool unblockAndSetPin(string pin)
		{
			string output = executeSCUtil("unblockpin", new string[] { adminSecret, pin });
			// The output must match exactly; any extra whitespace or text counts as failure.
			if (output.Equals("Success!"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		// This method is used to change the admin key used in subsequent operations.
		// @newAdminSecret is the new value of the admin secret that will be used for card administration.
		// Returns true if the operation is successful and false if not.

		public bool changeAdminSecret(string newAdminSecret)
		{
			// Equal secrets skip the utility, which lets Program pass the same secret the
			// constructor already accepted.
			if (adminSecret.Equals(newAdminSecret))
			{
				return true; // No need to change anything
			}
			string output = executeSCUtil("changeadminkey", new string[] { adminSecret, newAdminSecret });
			if (output.Equals("Success!"))
			{
				// The key is stored only on success, so later calls keep using the key the card
				// actually holds.
				adminSecret = newAdminSecret;
				return true;
			}
			else
			{
				return false;
			}
		}
	}

}
