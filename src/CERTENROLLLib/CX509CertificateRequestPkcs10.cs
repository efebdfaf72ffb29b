/*
 * Declares CertEnroll's creatable PKCS#10 request class, so that `new` makes the COM object
 * behind IX509CertificateRequestPkcs10V2. It exists on Windows only.
 */
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	[ComImport, Guid("884E2042-217D-11DA-B2A4-000E7BBB2B09")]
	public class CX509CertificateRequestPkcs10
	{
	}
}
