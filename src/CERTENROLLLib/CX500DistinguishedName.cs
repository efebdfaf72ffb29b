/*
 * Declares the COM interop view of CertEnroll's X.500 distinguished name, exposing only the name
 * as a string.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	[TypeIdentifier, ComImport, Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
	public interface CX500DistinguishedName
	{
		[DispId(1610743810)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743810)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
}
