using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace EnrollmentClient.Tests
{
	static class Helpers
	{
		/// <summary>The built program's folder, which the test build writes into InstallationPath.</summary>
		public static readonly string ProgramDir = ConfigurationManager.AppSettings["InstallationPath"];

		public static string NewFolder()
		{
			string path = Path.Combine(Path.GetTempPath(), "enrollment-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>Runs a program and returns its standard output; its standard error goes to stderr.</summary>
		public static string Run(string file, string arguments, IDictionary<string, string> environment = null, string input = "", StringWriter stderr = null)
		{
			var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var variable in environment ?? new Dictionary<string, string>())
			{
				start.EnvironmentVariables.Remove(variable.Key);
				if (variable.Value != null)
					start.EnvironmentVariables[variable.Key] = variable.Value;
			}
			using (var process = Process.Start(start))
			{
				var error = process.StandardError.ReadToEndAsync();
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				stderr?.Write(error.Result);
				return output;
			}
		}

		/// <summary>Makes a Mono certificate store (an XDG_CONFIG_HOME folder) with a certificate made by makecert for each set of its arguments.</summary>
		public static string MakeStore(params string[] makecertArguments)
		{
			string home = NewFolder();
			Directory.CreateDirectory(Path.Combine(home, ".mono", "certs", "My"));
			foreach (string arguments in makecertArguments)
			{
				string cer = Path.Combine(home, Guid.NewGuid().ToString("N") + ".cer");
				Run("makecert", arguments + " " + cer);
				Run("certmgr", "-add -c My " + cer, new Dictionary<string, string> { { "XDG_CONFIG_HOME", home } });
			}
			return home;
		}

		/// <summary>Starts the PKI stand-in on PkiUrl's port unless one answers there already; returns the process it started.</summary>
		public static Process StartPki()
		{
			int port = new Uri(ConfigurationManager.AppSettings["PkiUrl"]).Port;
			if (Answers(port))
				return null;
			var pki = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(ProgramDir, "../../../../../stubs/pki.py") + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
			pki.BeginErrorReadLine();
			for (int i = 0; i < 100 && !Answers(port); i++)
				Thread.Sleep(100);
			return pki;
		}

		static bool Answers(int port)
		{
			try
			{
				using (new TcpClient("127.0.0.1", port))
					return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
