/*
 * Declares the COM interop view of CertEnroll's base PKCS#10 request interface, which
 * IX509CertificateRequestPkcs10V2 extends; none of its own members are called.
 */
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	[TypeIdentifier, ComImport, Guid("728AB342-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509CertificateRequestPkcs10
	{
	}
}
