/*
 * Declares the PC/SC calls of winscard.dll that Program uses to find a reader and connect to its
 * card, with winscard.h's constants, and turns their error codes into readable messages.
 */
using System;
using System.Runtime.InteropServices;

namespace EnrollmentClient
{
	/// <summary>
	/// Each call after SCardEstablishContext takes the context it wrote into phContext, and
	/// SCardReleaseContext ends that context.
	/// </summary>
	class ModWinsCard
	{
		/// <summary>
		/// Every call returns SCARD_S_SUCCESS on success; any other value is an error code that
		/// GetScardErrMsg can turn into text.
		/// </summary>
		public const int SCARD_S_SUCCESS = 0;
		public const int SCARD_SCOPE_USER = 0;
		public const int SCARD_SHARE_EXCLUSIVE = 1;
		/// <summary>
		/// The protocol values are bit flags, so T0 | T1 (3) lets SCardConnect accept either, and
		/// the one chosen comes back in ActiveProtocol.
		/// </summary>
		public const int SCARD_PROTOCOL_T0 = 1;
		public const int SCARD_PROTOCOL_T1 = 2;

		[DllImport("winscard.dll")]
		public static extern int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref int phContext);

		/// <summary>
		/// With a null mszReaders, only the required length is returned in pcchReaders.
		/// </summary>
		[DllImport("winscard.dll")]
		public static extern int SCardListReaders(int hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);

		[DllImport("winscard.dll")]
		public static extern int SCardConnect(int hContext, string szReaderName, int dwShareMode, int dwPrefProtocol, ref int phCard, ref int ActiveProtocol);

		[DllImport("winscard.dll")]
		public static extern int SCardReleaseContext(int hContext);

		/// <summary>
		/// Maps a return code to a sentence; an unlisted code such as -2146435070 falls to the
		/// default, and X8 prints the int's two's-complement bits, giving "Smart card error
		/// 0x80100002.".
		/// </summary>
		public static string GetScardErrMsg(int ReturnCode)
		{
			// These codes have the top bit set, so they arrive as negative ints; reinterpreting
			// them as uint without an overflow check lets the cases be written as hex constants.
			switch (unchecked((uint)ReturnCode))
			{
				case 0x80100001: return "An internal consistency check failed.";
				case 0x80100003: return "The supplied handle was invalid.";
				case 0x80100004: return "One or more of the supplied parameters could not be properly interpreted.";
				case 0x80100008: return "The data buffer to receive returned data is too small for the returned data.";
				case 0x80100009: return "The specified reader name is not recognized.";
				case 0x8010000B: return "The smart card cannot be accessed because of other connections outstanding.";
				case 0x8010000C: return "The operation requires a smart card, but no smart card is currently in the device.";
				case 0x8010000F: return "The requested protocols are incompatible with the protocol currently in use with the smart card.";
				case 0x80100017: return "The specified reader is not currently available for use.";
				case 0x8010001D: return "The smart card resource manager is not running.";
				case 0x8010002E: return "Cannot find a smart card reader.";
				case 0x80100066: return "The smart card is not responding to a reset.";
				case 0x80100069: return "The smart card has been removed, so further communication is not possible.";
				default: return "Smart card error 0x" + ReturnCode.ToString("X8") + ".";
			}
		}
	}
}
