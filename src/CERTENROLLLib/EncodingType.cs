/*
 * Declares CertEnroll's encodings of request and certificate data, with the values that
 * CRMPRequest and IX509CertificateRequestPkcs10V2 use.
 */
namespace CERTENROLLLib
{
	public enum EncodingType
	{
		XCN_CRYPT_STRING_BASE64 = 1,
		XCN_CRYPT_STRING_BASE64REQUESTHEADER = 3
	}
}
