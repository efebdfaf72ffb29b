/*
 * Stand-in, compiled in off Windows only, for Windows' certificate selection dialog
 * (X509Certificate2UI of System.Security), which Mono does not implement. It lists the
 * certificates numbered on standard error and returns the one whose number it reads from
 * standard input, or none on an empty or wrong answer.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EnrollmentClient
{
	static class X509Certificate2UI
	{
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
		{
			Console.Error.Write(title + "\n" + message + "\n");
			for (int i = 0; i < certificates.Count; i++)
			{
				Console.Error.Write((i + 1) + ": " + certificates[i].Subject + ", issued by " + certificates[i].Issuer + ", expires " + certificates[i].NotAfter + "\n");
			}
			Console.Error.Write("Number: ");
			X509Certificate2Collection selected = new X509Certificate2Collection();
			int number;
			if (int.TryParse(Console.In.ReadLine(), out number) && number >= 1 && number <= certificates.Count)
			{
				selected.Add(certificates[number - 1]);
			}
			return selected;
		}
	}
}
