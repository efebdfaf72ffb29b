/*
 * Serves as the command-line entry point: it lets the user pick a client certificate, wipes a
 * card, or enrolls one. For wiping and enrolling, it lists PC/SC readers and connects exclusively
 * to the first reader where a connection succeeds. It then reaches the PKI through CRMPRequest and
 * fetches an admin secret, which PinAndAdminSecretManager uses to probe and set the card's admin
 * key. Enrollment then sets the user's PIN, fetches a certificate with its key for the given
 * common name and e-mail, and imports it through ManageKeyCert. Each stage prints its outcome, and
 * any failure ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace EnrollmentClient
{
    class Program
    {

		/// <summary>
		/// Converts a byte[] of null-separated ASCII string data, ended by an
		/// empty string, to a string array.
		/// </summary>
		/// <param name="multistring">The byte[] of ASCII string data.</param>
		/// <returns>The string[].  This is empty if the string list is empty.
		/// </returns>
		private static string[] MultiStringToArray(byte[] multistring)
		{
			List<string> strings = new List<string>();
			// Each byte maps to one char here, so byte indexes below also index chars.
			char[] chars = Encoding.ASCII.GetString(multistring, 0, multistring.Length).ToCharArray();
			int i = 0;
			// Parsing stops at a null that begins an entry, which is the empty terminating string.
			// For example, "A\0BC\0\0" yields "A" and "BC".
			while (i < multistring.Length && multistring[i] != 0)
			{
				int j = i;
				while (j < multistring.Length && multistring[j] != 0)
				{
					j++;
				}
				// A final entry with no terminating null is dropped.
				if (j == multistring.Length)
				{
					break;
				}
				strings.Add(new string(chars, i, j - i));
				i = j + 1;
			}
			return strings.ToArray();
		}

		static void Main(string[] args)
        {
			if (args.Length < 1)
			{
				Console.Write("Usage: EnrollmentClient.exe selectCert | format | PIN CommonName E-Mail\n");
				return;
			}
			String pin = args[0];
            String CN = "";
            String mail = "";

            // The pattern requires one or more digits; the two command words are exempt.
            Regex regex = new Regex("^[0-9]+$");
            if (!pin.Equals("selectCert") && !pin.Equals("format"))
                if (!regex.IsMatch(pin))
                { 
					Console.Out.Write("PIN must contain only numbers\n");
					return;
                }

			// Only enrollment needs a common name and e-mail, taken positionally as the second and
			// third arguments.
			if (!pin.Equals("selectCert") && !pin.Equals("format"))
			{
				if (args.Length < 3)
				{
					Console.Out.Write("Usage: EnrollmentClient.exe format | PIN CommonName E-Mail\n");
					return;
				}
				CN = args[1];
				mail = args[2];
			}

			// Get reader and connect so the card can be formatted and enrolled.
			CRMPRequest pki = new CRMPRequest();

			if (pin.Equals("selectCert"))
			{
				try
				{
					X509Certificate2 cert = pki.selectClientCert();
					if (cert != null)
						Console.Out.Write(cert.SubjectName.Name);
				}
				catch (Exception e)
				{
					Console.Out.Write("Error selecting cert " + e);
				}
				return;
			}

			int lRetCode;
			int hContext = 0;
			int pcchReaders = 0;
			lRetCode = ModWinsCard.SCardEstablishContext(ModWinsCard.SCARD_SCOPE_USER, 0, 0, ref hContext);
			// This first call passes no buffer, so it only reports the required length; the next
			// call fills a buffer of that size.
			lRetCode = ModWinsCard.SCardListReaders(hContext, null, null, ref pcchReaders);
			byte[] mszReaders = new byte[pcchReaders];

			lRetCode = ModWinsCard.SCardListReaders(hContext, null, mszReaders, ref pcchReaders);
			string[] readers = MultiStringToArray(mszReaders);
			if (readers.Length == 0)
			{
				// unchecked lets the constant, which exceeds int.MaxValue, be cast to int.
				Console.Out.Write(ModWinsCard.GetScardErrMsg(unchecked((int)0x8010002E)));
				return;
			}

			foreach (string reader in readers)
			{
				Console.Out.Write("Reader: " + reader + "\n");
				int dwAP = 0;
				int cardHandle = 0;
				// An exclusive connection keeps other applications off the card during setup, and
				// either T0 or T1 is accepted.
				lRetCode = ModWinsCard.SCardConnect(hContext, reader, ModWinsCard.SCARD_SHARE_EXCLUSIVE, ModWinsCard.SCARD_PROTOCOL_T0 | ModWinsCard.SCARD_PROTOCOL_T1, ref cardHandle, ref dwAP);
				if (lRetCode != ModWinsCard.SCARD_S_SUCCESS)
				{
					Console.Out.Write("Could not connect to smart card");
					// The next reader is tried.
					continue;
				}
				else
				{
					lRetCode = ModWinsCard.SCardReleaseContext(hContext);

					string server = null;
					try
					{
						server = pki.Initialize();
					}
					catch (Exception e)
					{
						Console.Out.Write("Could not connect to PKI:\n" + e.ToString());
						break;
					}
					Console.Out.Write("Connecting to PKI: " + server + "\n");

					// Get and set initial administration secret
					string secret = null;
					try
					{
						secret = pki.getAdminSecret();
					}
					catch (Exception e)
					{
						Console.Out.Write("Could not get admin secret from PKI:\n" + e.ToString());
						break;
					}

					// If the constructor accepted the secret, the change below does nothing;
					// otherwise it replaces the probed key with the secret.
					PinAndAdminSecretManager adminSecretManager = new PinAndAdminSecretManager(secret);
					if (adminSecretManager.changeAdminSecret(secret))
					{
						Console.Out.Write("Successfully set administration secret\n");
					}
					else
					{
						Console.Out.Write("Failure setting administration secret\n");
						return;
					}

					if (pin.Equals("format"))
					{
						try
						{
							// When probing succeeds, the constructor has already set the PIN to
							// defaultPIN, which is why the wipe uses it.
							if (ManageKeyCert.WipeCard(PinAndAdminSecretManager.defaultPIN) == false)
								Console.Out.Write("Card was blank already");
							else
								Console.Out.Write("Card is now empty.");
						}
						catch (Exception e)
						{
							Console.Out.Write("Unable to format card" + e);
						}
						return;
					}

					// This replaces the PIN with the user's; the import below authenticates with
					// it.
					if (adminSecretManager.unblockAndSetPin(pin))
					{
						Console.Out.Write("Successfully set PIN\n");
					}
					else
					{
						Console.Out.Write("Failure setting PIN\n");
						return;
					}

					X509Certificate2 cert = null;
					try
					{
						cert = pki.enroll_p12(CN, mail);
					}
					catch (Exception e)
					{
						Console.Out.Write("Could not retrieve certificate from PKI:\n" + e.ToString());
						break;
					}
					Console.Out.Write("Successfully retrieved certificate from PKI\n");

					bool ret = ManageKeyCert.ImportX509CertificateWithKeyIntoSmartCard(cert, pin);
					if (ret)
					{
						Console.Out.Write("Successfully Enrolled " + CN);
					}
					else
					{
						Console.Out.Write("Failure importing Certificate on card");
					}

					// Only the first card connected is processed.
					return;
				}
			}


		}
	}
}
