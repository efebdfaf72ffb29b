/*
 * Declares a COM interop view of a CertEnroll PKCS#10 request interface. It exposes only decoding
 * of an encoded request and the request's subject name, and the DispIds fix which COM member each
 * call reaches.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	/// <summary>
	/// TypeIdentifier and this Guid let the interface match CertEnroll's by identity, so neither
	/// may change.
	/// </summary>
	[TypeIdentifier, ComImport, Guid("728AB35B-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509CertificateRequestPkcs10V2 : IX509CertificateRequestPkcs10
	{
		/// <summary>
		/// Encoding defaults to base64 when callers omit it.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1610809348)]
		void InitializeDecode([In, MarshalAs(UnmanagedType.BStr)] string strEncodedData, [In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);

		[DispId(1610809357)]
		CX500DistinguishedName Subject
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[param: In, MarshalAs(UnmanagedType.Interface)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			set;
		}
	}
}
