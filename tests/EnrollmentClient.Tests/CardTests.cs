/*
 * Tests PIN and admin secret handling and certificate import and wipe by calling
 * PinAndAdminSecretManager, CRMPRequest and ManageKeyCert directly, with SMARTCARD_DIR aimed at a
 * fresh temp folder for each test. Reads the adminkey and pin files in that folder to see what the
 * calls wrote, and counts its subfolders as key containers.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace EnrollmentClient.Tests
{
	/// <summary>
	/// Drives the card through PinAndAdminSecretManager and ManageKeyCert in this process, on the
	/// card stand-in; SMARTCARD_DIR and XDG_CONFIG_HOME are process-wide, so these tests run in turn.
	/// </summary>
	[Collection("PKI")]
	public class CardTests
	{
		const string Secret = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own empty folder.
		/// </summary>
		readonly string card = Helpers.NewFolder();

		public CardTests()
		{
			Environment.SetEnvironmentVariable("SMARTCARD_DIR", card);
		}

		/// <summary>
		/// Returns null for an absent file, so assertions can tell a file that was never written
		/// from empty text.
		/// </summary>
		string Read(string file)
		{
			string path = Path.Combine(card, file);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		/// <summary>
		/// Rows: card already holding Secret, card without an adminkey file, and card holding
		/// another key; the first two expect success with Secret and defaultPIN on disk, the third
		/// expects failure with the key unchanged and no pin file.
		/// </summary>
		[Theory]
		[InlineData(Secret, true, Secret)]
		[InlineData(null, true, Secret)]
		[InlineData("111111111111111111111111111111111111111111111111", false, "111111111111111111111111111111111111111111111111")]
		public void ProbesTheAdminKeyAndSetsTheSecret(string cardKey, bool changed, string keyAfter)
		{
			if (cardKey != null)
				File.WriteAllText(Path.Combine(card, "adminkey"), cardKey);

			var manager = new PinAndAdminSecretManager(Secret);

			Assert.Equal(changed, manager.changeAdminSecret(Secret));
			Assert.Equal(keyAfter, Read("adminkey") ?? "000000000000000000000000000000000000000000000000");
			Assert.Equal(changed ? PinAndAdminSecretManager.defaultPIN : null, Read("pin"));
		}

		[Fact]
		public void ImportsACertificateAndWipesTheCard()
		{
			// Enrollment needs the operator certificate, so XDG_CONFIG_HOME points at a store made
			// with ProgramTests.Operator.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Helpers.MakeStore(ProgramTests.Operator));
			var pki = new CRMPRequest();
			pki.Initialize();
			X509Certificate2 cert = pki.enroll_p12("Carol", "carol@example.org");
			// With 1234 stored as the PIN, the import with 1234 succeeds and the one with 4321
			// must fail.
			File.WriteAllText(Path.Combine(card, "pin"), "1234");

			Assert.True(ManageKeyCert.ImportX509CertificateWithKeyIntoSmartCard(cert, "1234"));
			string container = Assert.Single(Directory.GetDirectories(card));
			Assert.Equal(cert.RawData, File.ReadAllBytes(Path.Combine(container, "cert")));
			Assert.False(ManageKeyCert.ImportX509CertificateWithKeyIntoSmartCard(cert, "4321"));
			// The refused import leaves exactly one container.
			Assert.Single(Directory.GetDirectories(card));
			// A container whose name is shorter than the next one's, listed first.
			Directory.CreateDirectory(Path.Combine(card, "0"));

			// The wipe removes every container, the extra "0" included; a second wipe of the empty
			// card returns false.
			Assert.True(ManageKeyCert.WipeCard("1234"));
			Assert.Empty(Directory.GetDirectories(card));
			Assert.False(ManageKeyCert.WipeCard("1234"));
		}
	}
}
