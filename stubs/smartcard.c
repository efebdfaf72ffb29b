/*
 * Stand-in for the smart card, its reader, the PC/SC service (winscard.dll) and the card's
 * CryptoAPI provider (advapi32.dll): the build makes libwinscard.so and libadvapi32.so from it.
 * The card is the folder that SMARTCARD_DIR names: its user PIN is the file "pin", and each key
 * container is a sub-folder named by a GUID string, holding the imported key blob ("key") and
 * the certificate ("cert", DER). Only the calls that ModWinsCard and ManageKeyCert declare exist.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_SECURITY_VIOLATION 0x8010006A
#define SCARD_W_WRONG_CHV 0x8010006B
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_KEYSET 0x80090016
#define NTE_BAD_TYPE 0x8009000A
#define CRYPT_FIRST 1
#define CRYPT_NEWKEYSET 0x08
#define CRYPT_DELETEKEYSET 0x10
#define PP_ENUMCONTAINERS 2
#define PP_KEYEXCHANGE_PIN 32
#define KP_CERTIFICATE 26
#define GUID_LENGTH 36

/* A provider or key handle: the card's or a container's folder, and the enumeration's place. */
typedef struct { char path[4096]; int next; } handle;

/* Whether the right PIN was given; like the card's own, it lasts across the process's contexts. */
static int pin_verified;

static const char *card(void)
{
	const char *dir = getenv("SMARTCARD_DIR");
	struct stat st;
	return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static int fail(int code)
{
	errno = code;
	return 0;
}

static handle *open_handle(const char *dir, const char *name)
{
	handle *h = calloc(1, sizeof *h);
	snprintf(h->path, sizeof h->path, name ? "%s/%s" : "%s", dir, name);
	return h;
}

static int put(const char *dir, const char *name, const void *data, size_t length)
{
	char path[4200];
	snprintf(path, sizeof path, "%s/%s", dir, name);
	FILE *f = fopen(path, "wb");
	if (!f)
		return fail(errno);
	size_t written = fwrite(data, 1, length, f);
	return fclose(f) == 0 && written == length ? 1 : fail(EIO);
}

int32_t SCardEstablishContext(int32_t scope, int32_t reserved1, int32_t reserved2, int32_t *context)
{
	*context = 1;
	return 0;
}

int32_t SCardListReaders(int32_t context, const char *groups, char *readers, int32_t *length)
{
	static const char names[] = "Stand-in Smart Card Reader 0\0";
	if (!getenv("SMARTCARD_DIR"))
		return SCARD_E_NO_READERS_AVAILABLE;
	if (readers && *length < (int32_t)sizeof names)
		return SCARD_E_INSUFFICIENT_BUFFER;
	if (readers)
		memcpy(readers, names, sizeof names);
	*length = sizeof names;
	return 0;
}

int32_t SCardConnect(int32_t context, const char *reader, int32_t share, int32_t protocols, int32_t *cardHandle, int32_t *activeProtocol)
{
	if (!card())
		return SCARD_E_NO_SMARTCARD;
	*cardHandle = 1;
	*activeProtocol = protocols & 2 ? 2 : 1;
	return 0;
}

int32_t SCardReleaseContext(int32_t context)
{
	return 0;
}

int CryptAcquireContext(handle **provider, const char *container, const char *providerName, uint32_t type, uint32_t flags)
{
	const char *dir = card();
	*provider = NULL;
	if (!dir)
		return fail(SCARD_E_NO_SMARTCARD);
	if (!(flags & (CRYPT_NEWKEYSET | CRYPT_DELETEKEYSET)))
	{
		*provider = open_handle(dir, container && *container ? container : NULL);
		return 1;
	}
	if (!pin_verified)
		return fail(SCARD_W_SECURITY_VIOLATION);
	if (flags & CRYPT_DELETEKEYSET)
	{
		handle *h = open_handle(dir, container);
		char path[4200];
		snprintf(path, sizeof path, "%s/key", h->path);
		unlink(path);
		snprintf(path, sizeof path, "%s/cert", h->path);
		unlink(path);
		int removed = rmdir(h->path) == 0;
		free(h);
		return removed ? 1 : fail(NTE_BAD_KEYSET);
	}
	unsigned char id[16];
	char name[GUID_LENGTH + 1];
	FILE *random = fopen("/dev/urandom", "rb");
	if (!random || fread(id, 1, sizeof id, random) != sizeof id)
		return fail(EIO);
	fclose(random);
	snprintf(name, sizeof name, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
		id[0], id[1], id[2], id[3], id[4], id[5], id[6], id[7], id[8], id[9], id[10], id[11], id[12], id[13], id[14], id[15]);
	*provider = open_handle(dir, name);
	return mkdir((*provider)->path, 0700) == 0 ? 1 : fail(errno);
}

int CryptSetProvParam(handle *provider, uint32_t param, const char *data, uint32_t flags)
{
	char pin[256] = "";
	char path[4200];
	if (param != PP_KEYEXCHANGE_PIN || !card())
		return fail(param != PP_KEYEXCHANGE_PIN ? NTE_BAD_TYPE : SCARD_E_NO_SMARTCARD);
	snprintf(path, sizeof path, "%s/pin", card());
	FILE *f = fopen(path, "rb");
	if (f)
	{
		pin[fread(pin, 1, sizeof pin - 1, f)] = 0;
		fclose(f);
	}
	pin_verified = f && strcmp(pin, data) == 0;
	return pin_verified ? 1 : fail(SCARD_W_WRONG_CHV);
}

static int is_container(const struct dirent *entry)
{
	return entry->d_type == DT_DIR && entry->d_name[0] != '.';
}

int CryptGetProvParam(handle *provider, uint32_t param, char *data, uint32_t *length, uint32_t flags)
{
	if (param != PP_ENUMCONTAINERS)
		return fail(NTE_BAD_TYPE);
	if (!pin_verified)
		return fail(SCARD_W_SECURITY_VIOLATION);
	if (!data)
	{
		*length = GUID_LENGTH + 1;
		return 1;
	}
	if (flags & CRYPT_FIRST)
		provider->next = 0;
	/* Like a card's own directory, the containers come in one fixed order: by name. */
	struct dirent **entries;
	int count = scandir(provider->path, &entries, is_container, alphasort);
	int found = provider->next < count;
	uint32_t needed = found ? strlen(entries[provider->next]->d_name) + 1 : 0;
	int fits = needed <= *length;
	if (found && fits)
		memcpy(data, entries[provider->next++]->d_name, needed);
	for (int i = 0; i < count; i++)
		free(entries[i]);
	if (count >= 0)
		free(entries);
	if (!found)
		return fail(ERROR_NO_MORE_ITEMS);
	*length = needed;
	return fits ? 1 : fail(ERROR_MORE_DATA);
}

int CryptImportKey(handle *provider, const unsigned char *data, uint32_t length, void *publicKey, uint32_t flags, handle **key)
{
	if (!pin_verified)
		return fail(SCARD_W_SECURITY_VIOLATION);
	if (!put(provider->path, "key", data, length))
		return 0;
	*key = open_handle(provider->path, NULL);
	return 1;
}

int CryptSetKeyParam(handle *key, uint32_t param, const unsigned char *data, uint32_t flags)
{
	if (param != KP_CERTIFICATE)
		return fail(NTE_BAD_TYPE);
	if (!pin_verified)
		return fail(SCARD_W_SECURITY_VIOLATION);
	/* The certificate is a DER SEQUENCE: its tag, then its length in short or long form. */
	size_t length = data[1], header = 2;
	if (length & 0x80)
	{
		header += length & 0x7F;
		length = 0;
		for (size_t i = 2; i < header; i++)
			length = length << 8 | data[i];
	}
	return put(key->path, "cert", data, header + length);
}

int CryptDestroyKey(handle *key)
{
	free(key);
	return 1;
}

int CryptReleaseContext(handle *provider, uint32_t flags)
{
	free(provider);
	return 1;
}
