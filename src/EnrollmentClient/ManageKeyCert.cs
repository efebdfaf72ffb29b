/*
 * Calls CryptoAPI through the Windows smart card provider to put an RSA key with its certificate
 * onto a card, and to wipe a card by deleting every key container on it. Each operation first
 * opens a context without a container only to present the PIN as a NUL-terminated ASCII string,
 * then works through a second context. The import reports failure by returning false. WipeCard
 * lists containers with GetKeyContainers, deletes each through deleteCertificate, and reports
 * failure by throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using static EnrollmentClient.ManageKeyCert;

namespace EnrollmentClient
{
    /// <summary>
    /// Holds only static members; the enums and constants mirror CryptoAPI values so they can be
    /// passed straight to the advapi32 imports below.
    /// </summary>
    class ManageKeyCert
    {
        /// <summary>
        /// Provider type numbers for CryptAcquireContext; every call in this class asks for
        /// PROV_RSA_FULL.
        /// </summary>
        public enum ProviderType : uint
        {
            PROV_RSA_FULL = 1,
            PROV_RSA_SIG = 2,
            PROV_DSS = 3,
            PROV_FORTEZZA = 4,
            PROV_MS_EXCHANGE = 5,
            PROV_SSL = 6,
            PROV_RSA_SCHANNEL = 12,
            PROV_DSS_DH = 13,
            PROV_EC_ECDSA_SIG = 14,
            PROV_EC_ECNRA_SIG = 15,
            PROV_EC_ECDSA_FULL = 16,
            PROV_EC_ECNRA_FULL = 17,
            PROV_DH_SCHANNEL = 18,
            PROV_SPYRUS_LYNKS = 20,
            PROV_RNG = 21,
            PROV_INTEL_SEC = 22,
            PROV_REPLACE_OWF = 23,
            PROV_RSA_AES = 24
        }
        /// <summary>
        /// Parameter ids for CryptGetProvParam. PP_CLIENT_HWND and PP_ENUMALGS share the value 1,
        /// which C# allows; only PP_ENUMCONTAINERS is used here.
        /// </summary>
        public enum ProviderParamType : uint
        {
            PP_CLIENT_HWND = 1,
            PP_ENUMALGS = 1,
            PP_ENUMCONTAINERS = 2,
            PP_IMPTYPE = 3,
            PP_NAME = 4,
            PP_VERSION = 5,
            PP_CONTAINER = 6,
            PP_CHANGE_PASSWORD = 7,
            PP_KEYSET_SEC_DESCR = 8,
            PP_CERTCHAIN = 9,
            PP_KEY_TYPE_SUBTYPE = 10,
            PP_CONTEXT_INFO = 11,
            PP_KEYEXCHANGE_KEYSIZE = 12,
            PP_SIGNATURE_KEYSIZE = 13,
            PP_KEYEXCHANGE_ALG = 14,
            PP_SIGNATURE_ALG = 15,
            PP_PROVTYPE = 16,
            PP_KEYSTORAGE = 17,
            PP_APPLI_CERT = 18,
            PP_SYM_KEYSIZE = 19,
            PP_SESSION_KEYSIZE = 20,
            PP_UI_PROMPT = 21,
            PP_ENUMALGS_EX = 22,
            PP_DELETEKEY = 24,
            PP_ENUMMANDROOTS = 25,
            PP_ENUMELECTROOTS = 26,
            PP_KEYSET_TYPE = 27,
            PP_ADMIN_PIN = 31,
            PP_KEYEXCHANGE_PIN = 32,
            PP_SIGNATURE_PIN = 33,
            PP_SIG_KEYSIZE_INC = 34,
            PP_KEYX_KEYSIZE_INC = 35,
            PP_UNIQUE_CONTAINER = 36,
            PP_SGC_INFO = 37,
            PP_USE_HARDWARE_RNG = 38,
            PP_KEYSPEC = 39,
            PP_ENUMEX_SIGNING_PROT = 40,
            PP_CRYPT_COUNT_KEY_USE = 41
        }
        /// <summary>
        /// Same value as ProviderParamType.PP_KEYEXCHANGE_PIN, kept as a plain uint because
        /// CryptSetProvParam declares dwParam as uint rather than as the enum.
        /// </summary>
        private const uint PP_KEYEXCHANGE_PIN = 32;

        /// <summary>
        /// Combinable bit flags. CRYPT_DEFAULT_CONTAINER_OPTIONAL lets a context open with a null
        /// container, which the PIN contexts rely on, and CRYPT_VERIFYCONTEXT gives a
        /// container-less context used for enumeration.
        /// </summary>
        [Flags]
        public enum ContextFlags : uint
        {
            //
            //  dwFlags definitions for CryptAcquireContext
            // https://docs.microsoft.com/de-de/windows/win32/seccrypto/cryptacquirecontext
            CRYPT_VERIFYCONTEXT = 0xF0000000,
            CRYPT_NEWKEYSET = 0x00000008,
            CRYPT_DELETEKEYSET = 0x00000010,
            CRYPT_MACHINE_KEYSET = 0x00000020,
            CRYPT_SILENT = 0x00000040,
            CRYPT_DEFAULT_CONTAINER_OPTIONAL = 0x00000080
        }

        /// <summary>
        /// https://docs.microsoft.com/de-de/windows/win32/api/wincrypt/nf-wincrypt-cryptimportkey
        /// </summary>
        public enum KeyParameter : uint
        {
            KP_IV = 1, // Initialization vector
            KP_SALT = 2, // Salt value 
            KP_PADDING = 3, // Padding values 
            KP_MODE = 4, // Mode of the cipher 
            KP_MODE_BITS = 5, // Number of bits to feedback 
            KP_PERMISSIONS = 6, // Key permissions DWORD 
            KP_ALGID = 7, // Key algorithm 
            KP_BLOCKLEN = 8, // Block size of the cipher 
            KP_KEYLEN = 9, // Length of key in bits 
            KP_SALT_EX = 10, // Length of salt in bytes 
            KP_P = 11, // DSS/Diffie-Hellman P value
            KP_G = 12, // DSS/Diffie-Hellman G value
            KP_Q = 13, // DSS Q value
            KP_X = 14, // Diffie-Hellman X value
            KP_Y = 15, // Y value
            KP_RA = 16, // Fortezza RA value
            KP_RB = 17, // Fortezza RB value
            KP_INFO = 18, // for putting information into an RSA envelope
            KP_EFFECTIVE_KEYLEN = 19, // setting and getting RC2 effective key length
            KP_SCHANNEL_ALG = 20, // for setting the Secure Channel algorithms
            KP_CLIENT_RANDOM = 21, // for setting the Secure Channel client random data
            KP_SERVER_RANDOM = 22, // for setting the Secure Channel server random data
            KP_RP = 23,
            KP_PRECOMP_MD5 = 24,
            KP_PRECOMP_SHA = 25,
            KP_CERTIFICATE = 26, // for setting Secure Channel certificate data (PCT1)
            KP_CLEAR_KEY = 27, // for setting Secure Channel clear key data (PCT1)
            KP_PUB_EX_LEN = 28,
            KP_PUB_EX_VAL = 29,
            KP_KEYVAL = 30,
            KP_ADMIN_PIN = 31,
            KP_KEYEXCHANGE_PIN = 32,
            KP_SIGNATURE_PIN = 33,
            KP_PREHASH = 34,
            KP_ROUNDS = 35,
            KP_OAEP_PARAMS = 36, // for setting OAEP params on RSA keys
            KP_CMS_KEY_INFO = 37,
            KP_CMS_DH_KEY_INFO = 38,
            KP_PUB_PARAMS = 39, // for setting public parameters
            KP_VERIFY_PARAMS = 40, // for verifying DSA and DH parameters
            KP_HIGHEST_VERSION = 41, // for TLS random generation
            KP_GET_USE_COUNT = 42, // for PCP
        }
        /// <summary>
        /// Enumeration flags for PP_ENUMCONTAINERS: CRYPT_FIRST restarts at the first container,
        /// CRYPT_NEXT continues after the last one returned.
        /// </summary>
        public const uint CRYPT_FIRST = 1;
        public const uint CRYPT_NEXT = 2;
        /// <summary>
        /// Last-error code with which enumeration reports that no container is left;
        /// GetKeyContainers treats it as the normal end.
        /// </summary>
        public const uint ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// SetLastError = true lets callers read the failure code through
        /// Marshal.GetLastWin32Error, as the throw sites below do.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireContext(
          out IntPtr hProv,
          string pszContainer,
          string pszProvider,
          ProviderType dwProvType,
          ContextFlags dwFlags
        );
        
        /// <summary>
        /// CharSet.Ansi makes the StringBuilder receive a single-byte string, matching the ANSI
        /// container names that PP_ENUMCONTAINERS returns; passing null instead queries only the
        /// length.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CryptGetProvParam(
            IntPtr hProv,
            ProviderParamType dwParam,
            StringBuilder pbData,
            ref uint pdwDataLen,
            uint dwFlags
        );

        /// <summary>
        /// hKey is passed by ref and receives the handle of the imported key, which the caller must
        /// free with CryptDestroyKey.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptImportKey(
            IntPtr hProv,
            Byte[] pbKeyData,
            uint dwDataLen,
            IntPtr hPubKey,
            uint dwFlags,
            ref IntPtr hKey
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSetKeyParam(
            IntPtr hKey,
            KeyParameter dwParam,
            Byte[] pbData,
            uint dwFlags
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyKey(
            IntPtr phKey
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptReleaseContext(
            IntPtr hProv,
            uint dwFlags
        );

        /// <summary>
        /// pbData is copied in only; the PIN goes through this call with dwParam set to
        /// PP_KEYEXCHANGE_PIN.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSetProvParam(
            IntPtr hProv,
            uint dwParam,
            [In] byte[] pbData,
            uint dwFlags
        );

        [DllImport("kernel32.dll")]
        static extern uint GetLastError();

        /// <summary>
        /// Provider name given to every CryptAcquireContext call, so all operations go to the smart
        /// card provider rather than a software store.
        /// </summary>
        public const string szMSBaseCsp = "Microsoft Base Smart Card Crypto Provider";

        /// <summary>
        /// Copies cert's RSA private key and raw certificate into a newly created container on the
        /// card after presenting pin. Returns true only when the import and the certificate
        /// attachment both succeed; a rejected PIN or any CryptoAPI failure returns false, but a
        /// certificate without a private key throws.
        /// </summary>
        public static bool ImportX509CertificateWithKeyIntoSmartCard(X509Certificate2 cert, string pin) {
            if (!cert.HasPrivateKey) {
                throw new Exception("No private key to import");
            }
            // The cast requires the key to be held by a CryptoAPI provider; a key of another type
            // throws InvalidCastException here.
            RSACryptoServiceProvider prov = (RSACryptoServiceProvider)cert.PrivateKey;
            // Exports a CryptoAPI private key blob, which succeeds only for an exportable key such
            // as the one enroll_p12 loads.
            byte[] privateKey = prov.ExportCspBlob(includePrivateParameters: true);
            byte[] rawCertificate = cert.RawData;
            IntPtr hPinProv = IntPtr.Zero;
            IntPtr hCryptProv = IntPtr.Zero;
            // A null container with CRYPT_DEFAULT_CONTAINER_OPTIONAL opens the card without
            // selecting a key set, only so that the PIN can be set on this handle.
            CryptAcquireContext(
                    out hPinProv,
                    null,
                    szMSBaseCsp,
                    ProviderType.PROV_RSA_FULL,
                    ContextFlags.CRYPT_DEFAULT_CONTAINER_OPTIONAL
            );
            // The PIN is sent as ASCII with an explicit terminating NUL; if it is rejected, only
            // the PIN context exists yet and is released.
            if (!CryptSetProvParam(hPinProv, PP_KEYEXCHANGE_PIN, Encoding.ASCII.GetBytes(pin + "\0"), 0)) {
                CryptReleaseContext(hPinProv, 0);
                return false;
            }

            // CRYPT_NEWKEYSET creates a new container for the key; the PIN context stays open
            // until all card work is done.
            if (CryptAcquireContext(
                    out hCryptProv,
                    "",
                    szMSBaseCsp,
                    ProviderType.PROV_RSA_FULL,
                    ManageKeyCert.ContextFlags.CRYPT_NEWKEYSET
                ))
            {
                IntPtr hKey = System.IntPtr.Zero;
                // hPubKey zero means the blob is plain, not encrypted with an exchange key, and
                // dwFlags 0 leaves the imported key non-exportable on the card.
                if (CryptImportKey(
                    hCryptProv,
                    privateKey,
                    (uint)(privateKey.Length),
                    System.IntPtr.Zero,
                    0,
                    ref hKey
                    ))
                {
                    // Stores the DER certificate with the key just imported, so the container
                    // holds both.
                    if (!CryptSetKeyParam(
                        hKey,
                        KeyParameter.KP_CERTIFICATE,
                        rawCertificate,
                        0))
                    {
                        // Error code in GetLastError();
                        CryptDestroyKey(hKey);
                        CryptReleaseContext(hCryptProv, 0);
                        CryptReleaseContext(hPinProv, 0);
                        return false;
                    }
                    // Handles are freed innermost first: key, then the new container's context,
                    // then the PIN context.
                    CryptDestroyKey(hKey);
                    CryptReleaseContext(hCryptProv, 0);
                    CryptReleaseContext(hPinProv, 0);
                    return true;
                }
                // Import failed: the container context is released here, the PIN context below.
                CryptReleaseContext(hCryptProv, 0);
            }
            CryptReleaseContext(hPinProv, 0);
            return false;
        }
        
        /// <summary>
        /// Deletes every key container on the card after presenting pin. Returns false, deleting
        /// nothing, when no container is listed, and true after all are deleted; any failure is
        /// rethrown wrapped as "Error wiping card".
        /// </summary>
        public static bool WipeCard(string pin)
        {
            try
            {
                X509Store x5store = new X509Store(StoreName.My);
                x5store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                List<string> keyContainers = GetKeyContainers(pin);
                if (keyContainers.Count == 0)
                {
                    return false;
                }
                else
                {
                    // Remove all certificate containers
                    foreach (string container in keyContainers)
                    {
                        // Containers are deleted one by one, so a failure stops the loop with
                        // earlier containers already gone.
                        deleteCertificate(container, pin);
                    }
                }
            } catch (Exception e)
            {
                throw new Exception("Error wiping card", e);
            }
            return true;
        }
        /// <summary>
        /// Deletes one named container: presents the PIN on a container-less context, then acquires
        /// with CRYPT_DELETEKEYSET, which removes the container instead of opening it. Errors
        /// become a Win32Exception from the last error, wrapped as "Error deleting containers"
        /// after the PIN context is released.
        /// </summary>
        private static void deleteCertificate(string containerName, string pin)
        {
            IntPtr hProv = IntPtr.Zero;
            try
            {
                ManageKeyCert.CryptAcquireContext(
                    out hProv,
                    null,
                    ManageKeyCert.szMSBaseCsp,
                    ManageKeyCert.ProviderType.PROV_RSA_FULL,
                    ManageKeyCert.ContextFlags.CRYPT_DEFAULT_CONTAINER_OPTIONAL
                );

                if (!CryptSetProvParam(
                        hProv,
                        ManageKeyCert.PP_KEYEXCHANGE_PIN,
                        Encoding.ASCII.GetBytes(pin + "\0"),
                        0
                ))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // With CRYPT_DELETEKEYSET the returned handle is undefined and is not released.
                if (!ManageKeyCert.CryptAcquireContext(
                    out _,
                    containerName,
                    ManageKeyCert.szMSBaseCsp,
                    ManageKeyCert.ProviderType.PROV_RSA_FULL,
                    ManageKeyCert.ContextFlags.CRYPT_DELETEKEYSET
                ))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Zeroing the handle after release keeps the catch block from releasing it a
                // second time.
                if (hProv != IntPtr.Zero)
                {
                    if (!ManageKeyCert.CryptReleaseContext(hProv, 0))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    hProv = IntPtr.Zero;
                }
            } catch(Exception e)
            {
                // If this release fails, its Win32Exception replaces the original error.
                if (hProv != IntPtr.Zero)
                {
                    if (!ManageKeyCert.CryptReleaseContext(hProv, 0))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    hProv = IntPtr.Zero;
                }
                throw new Exception("Error deleting containers", e);
            }
        }

        /// <summary>
        /// Returns the names of all containers on the card. The PIN is set on one context while a
        /// verify context with no container performs the enumeration; any failure, including an
        /// enumeration ending with an error other than ERROR_NO_MORE_ITEMS, is wrapped as "Error
        /// listing containers".
        /// </summary>
        private static List<string> GetKeyContainers(string pin)
        {
            List<string> containers = new List<string>();
            IntPtr hProv = IntPtr.Zero;
            IntPtr hPinProv = IntPtr.Zero;
            try
            {
                ManageKeyCert.CryptAcquireContext(
                    out hPinProv,
                    null,
                    ManageKeyCert.szMSBaseCsp,
                    ManageKeyCert.ProviderType.PROV_RSA_FULL,
                    ManageKeyCert.ContextFlags.CRYPT_DEFAULT_CONTAINER_OPTIONAL
                );

                if (!CryptSetProvParam(
                        hPinProv,
                        ManageKeyCert.PP_KEYEXCHANGE_PIN,
                        Encoding.ASCII.GetBytes(pin + "\0"),
                        0
                ))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // CRYPT_VERIFYCONTEXT needs no container, which is enough to enumerate the card's
                // containers.
                if (!ManageKeyCert.CryptAcquireContext(
                    out hProv,
                    null,
                    ManageKeyCert.szMSBaseCsp,
                    ManageKeyCert.ProviderType.PROV_RSA_FULL,
                    ManageKeyCert.ContextFlags.CRYPT_VERIFYCONTEXT
                ))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                
                // Type and buffer of container name
                uint pdwDataLen = 0;
                uint dwFlags = ManageKeyCert.CRYPT_FIRST;

                // Reads first containerID
                if (!ManageKeyCert.CryptGetProvParam(
                    hProv,
                    ManageKeyCert.ProviderParamType.PP_ENUMCONTAINERS,
                    null,
                    ref pdwDataLen, //   Length of the array that pbData parameter points to
                    dwFlags         // for the first key container 
                                    // CryptGetProvParam sets this to the container name buffer size
                ))
                {
                    // After this first call with a null buffer, pdwDataLen holds the buffer size
                    // needed for a container name.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Buffer to hold container name
                StringBuilder sb;
                // Each successful call overwrites pdwDataLen with the length just returned, so the
                // original size is saved to reset it before every call.
                uint dwBufferLen = pdwDataLen;
                // The loop repeats the CRYPT_FIRST read with a real buffer, then switches to
                // CRYPT_NEXT. With two containers, FIRST adds the first name, NEXT adds the
                // second, and the third call returns false to end the loop. The capacity has one
                // spare character beyond the reported size.
                for (sb = new StringBuilder((int)pdwDataLen + 1), dwFlags = CRYPT_FIRST;
                    CryptGetProvParam(
                        hProv,
                        ManageKeyCert.ProviderParamType.PP_ENUMCONTAINERS,
                        sb,
                        ref pdwDataLen, //   Length of the array that pbData parameter points to
                        dwFlags         // for the first key container 
                                        // CryptGetProvParam sets this to the container name buffer size
                    );
                    dwFlags = CRYPT_NEXT, pdwDataLen = dwBufferLen)
                {
                    containers.Add(sb.ToString());
                }

                // The loop ends only when CryptGetProvParam returns false, so the last error tells
                // a finished enumeration from a real failure.
                int result = Marshal.GetLastWin32Error();
                if (result != ERROR_NO_MORE_ITEMS)
                {
                    throw new Win32Exception(result);
                }

                if (hProv != IntPtr.Zero)
                {
                    if (!ManageKeyCert.CryptReleaseContext(hProv, 0))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    hProv = IntPtr.Zero;
                }
                // The PIN context is released after the enumeration context, the reverse of the
                // order they were acquired.
                ManageKeyCert.CryptReleaseContext(hPinProv, 0);
            }  catch (Exception e)
            {
                // On failure both contexts are released before the wrapped exception is thrown.
                ManageKeyCert.CryptReleaseContext(hPinProv, 0);
                if (hProv != IntPtr.Zero)
                {
                    if (!ManageKeyCert.CryptReleaseContext(hProv, 0))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    hProv = IntPtr.Zero;
                }
                throw new Exception("Error listing containers", e);
            }
            return containers;
        }
    }
}
