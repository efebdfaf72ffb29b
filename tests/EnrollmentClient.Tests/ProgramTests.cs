/*
 * Runs EnrollmentClient.exe under mono as a child process and checks its standard output, the card
 * folder it writes and, for certificate selection, what it lists on standard error. PkiFixture
 * starts the PKI server once for the "PKI" collection and kills it afterwards if it started it.
 * CardTests joins the same collection, so every test in both classes shares that server and they
 * run one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace EnrollmentClient.Tests
{
	public class PkiFixture : IDisposable
	{
		/// <summary>
		/// Helpers.StartPki returns null when something already answers on the port, so Dispose
		/// kills only a process this fixture started that is still running.
		/// </summary>
		readonly Process pki = Helpers.StartPki();

		public void Dispose()
		{
			if (pki != null && !pki.HasExited)
				pki.Kill();
		}
	}

	[CollectionDefinition("PKI")]
	public class PkiCollection : ICollectionFixture<PkiFixture>
	{
	}

	/// <summary>Runs the built program as an operator does, each test with its own card folder and Mono store.</summary>
	[Collection("PKI")]
	public class ProgramTests
	{
		/// <summary>
		/// makecert arguments for the operator certificate; Helpers.MakeStore appends the output
		/// path.
		/// </summary>
		public const string Operator = "-n \"CN=Enrollment Operator\"";

		static string Program(string arguments, string card = null, string store = null, string input = "", StringWriter stderr = null)
		{
			// A null card makes Helpers.Run remove SMARTCARD_DIR from the child's environment
			// rather than set it; a missing store becomes a new empty folder with no operator
			// certificate.
			var environment = new Dictionary<string, string> { { "SMARTCARD_DIR", card }, { "XDG_CONFIG_HOME", store ?? Helpers.NewFolder() } };
			return Helpers.Run("mono", "\"" + Path.Combine(Helpers.ProgramDir, "EnrollmentClient.exe") + "\" " + arguments, environment, input, stderr);
		}

		[Theory]
		[InlineData("", "Usage: EnrollmentClient.exe selectCert | format | PIN CommonName E-Mail\n")]
		[InlineData("12a4 Alice alice@example.org", "PIN must contain only numbers\n")]
		[InlineData("1234", "Usage: EnrollmentClient.exe format | PIN CommonName E-Mail\n")]
		public void ChecksItsArguments(string arguments, string expected)
		{
			Assert.Equal(expected, Program(arguments));
		}

		[Fact]
		public void NeedsAReaderAndACard()
		{
			// With no SMARTCARD_DIR the output is exactly the sentence GetScardErrMsg holds for a
			// missing reader; a folder that does not exist gives a connection error instead.
			Assert.Equal("Cannot find a smart card reader.", Program("format"));
			Assert.Contains("Could not connect to smart card", Program("format", Path.Combine(Helpers.NewFolder(), "none")));
		}

		[Fact]
		public void EnrollsThenFormatsACard()
		{
			string card = Helpers.NewFolder(), store = Helpers.MakeStore(Operator);

			// Enrolling leaves one container whose cert file carries the common name as its simple
			// name.
			Assert.EndsWith("Successfully Enrolled Alice", Program("1234 Alice alice@example.org", card, store));
			string container = Assert.Single(Directory.GetDirectories(card));
			Assert.Equal("Alice", new X509Certificate2(Path.Combine(container, "cert")).GetNameInfo(X509NameType.SimpleName, false));

			// Formatting empties the card, and a second format reports it blank.
			Assert.EndsWith("Card is now empty.", Program("format", card, store));
			Assert.Empty(Directory.GetDirectories(card));
			Assert.EndsWith("Card was blank already", Program("format", card, store));
		}

		[Fact]
		public void StopsWithoutTheOperatorCertificate()
		{
			Assert.Contains("Could not connect to PKI", Program("format", Helpers.NewFolder()));
		}

		[Fact]
		public void ReportsAnEnrollmentThePkiRefuses()
		{
			string card = Helpers.NewFolder();
			// An empty common name is refused by the PKI, and the card must stay untouched.
			Assert.Contains("Could not retrieve certificate from PKI", Program("1234 \"\" alice@example.org", card, Helpers.MakeStore(Operator)));
			Assert.Empty(Directory.GetDirectories(card));
		}

		[Fact]
		public void SelectsAValidOperatorCertificate()
		{
			// The second certificate's validity ended in the past, so it must not be offered.
			string store = Helpers.MakeStore(Operator, "-n \"CN=Expired Operator\" -b 01/01/2020 -e 01/01/2021");
			var offered = new StringWriter();

			// Answering 1 prints the chosen subject; an empty answer selects nothing and prints
			// nothing.
			Assert.Equal("CN=Enrollment Operator", Program("selectCert", null, store, "1\n", offered));
			Assert.Contains("1: CN=Enrollment Operator", offered.ToString());
			Assert.DoesNotContain("Expired", offered.ToString());
			Assert.Equal("", Program("selectCert", null, store, "\n"));
		}
	}
}
