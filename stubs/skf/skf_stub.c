/*
 * Stand-in for the USB key's SKF driver (libShuttleCsp11_3000GM.so): a plain stand-in for a
 * device, with only the calls that the library makes. It keeps its keys in the folder named
 * by the environment variable SKF_STUB_DIR:
 *   <device>/<application>/pin                       the user PIN
 *   <device>/<application>/<container>/cert.der      the signing certificate
 *   <device>/<application>/<container>/key.pem       its SM2 key
 * A device is present while its folder exists. The key is read when the container is opened.
 * ULONG is unsigned long and BOOL is int, as the library declares them.
 */
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

typedef unsigned long ULONG;
typedef int BOOL;
typedef unsigned char BYTE;

#define SAR_OK 0x00000000
#define SAR_FAIL 0x0A000001
#define SAR_INVALIDHANDLEERR 0x0A000005
#define SAR_INVALIDPARAMERR 0x0A000006
#define SAR_READFILEERR 0x0A000007
#define SAR_KEYNOTFOUNTERR 0x0A00001B
#define SAR_CERTNOTFOUNTERR 0x0A00001C
#define SAR_BUFFER_TOO_SMALL 0x0A000020
#define SAR_DEVICE_REMOVED 0x0A000023
#define SAR_PIN_INCORRECT 0x0A000024
#define SAR_APPLICATION_NOT_EXISTS 0x0A00002E
#define SAR_FILE_NOT_EXIST 0x0A000031

#define DEVICE_REMOVED_EVENT 2

typedef struct { BYTE r[64]; BYTE s[64]; } ECCSIGNATUREBLOB;
typedef struct { ULONG BitLen; BYTE XCoordinate[64]; BYTE YCoordinate[64]; } __attribute__((packed)) ECCPUBLICKEYBLOB;

enum kind { DEVICE = 1, APPLICATION, CONTAINER };

/* Every open handle is a number that is never reused, so a stale handle is refused. */
typedef struct object {
	unsigned long id;
	enum kind kind;
	char path[PATH_MAX];
	char name[256];
	int removal_reported;
	EVP_PKEY *key;
	struct object *next;
} object;

static object *objects;
static unsigned long next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int exists(const char *path)
{
	struct stat st;
	return stat(path, &st) == 0;
}

static object *find(void *handle, enum kind kind)
{
	for (object *o = objects; o; o = o->next)
		if ((void *)o->id == handle && o->kind == kind)
			return o;
	return NULL;
}

static ULONG create_object(object *parent, const char *name, enum kind kind, ULONG missing, void **handle)
{
	const char *root = getenv("SKF_STUB_DIR");
	char path[PATH_MAX];
	if (!name || !handle || (!parent && !root))
		return SAR_INVALIDPARAMERR;
	snprintf(path, sizeof path, "%s/%s", parent ? parent->path : root, name);
	if (!*name || strchr(name, '/') || !exists(path))
		return missing;
	object *o = calloc(1, sizeof *o);
	o->kind = kind;
	strcpy(o->path, path);
	snprintf(o->name, sizeof o->name, "%s", name);
	if (kind == CONTAINER) {
		char keyfile[PATH_MAX];
		snprintf(keyfile, sizeof keyfile, "%s/key.pem", path);
		FILE *f = fopen(keyfile, "r");
		if (f) {
			o->key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
			fclose(f);
		}
	}
	o->id = next_id++;
	o->next = objects;
	objects = o;
	*handle = (void *)o->id;
	return SAR_OK;
}

/* Opens a device, or an application or container under its open parent (the kind before it). */
static ULONG open_object(void *hParent, const char *name, enum kind kind, ULONG missing, void **handle)
{
	pthread_mutex_lock(&lock);
	object *parent = kind == DEVICE ? NULL : find(hParent, kind - 1);
	ULONG ret = kind != DEVICE && !parent ? SAR_INVALIDHANDLEERR : create_object(parent, name, kind, missing, handle);
	pthread_mutex_unlock(&lock);
	return ret;
}

static ULONG close_object(void *handle, enum kind kind)
{
	pthread_mutex_lock(&lock);
	for (object **p = &objects; *p; p = &(*p)->next) {
		if ((void *)(*p)->id == handle && (*p)->kind == kind) {
			object *o = *p;
			*p = o->next;
			EVP_PKEY_free(o->key);
			free(o);
			pthread_mutex_unlock(&lock);
			return SAR_OK;
		}
	}
	pthread_mutex_unlock(&lock);
	return SAR_INVALIDHANDLEERR;
}

/* Blocks until the folder of a connected device is gone, then reports that device once. */
ULONG SKF_WaitForDevEvent(char *szDevName, ULONG *pulDevNameLen, ULONG *pulEvent)
{
	if (!szDevName || !pulDevNameLen || !pulEvent || *pulDevNameLen == 0)
		return SAR_INVALIDPARAMERR;
	for (;;) {
		pthread_mutex_lock(&lock);
		for (object *o = objects; o; o = o->next) {
			if (o->kind == DEVICE && !o->removal_reported && !exists(o->path)) {
				o->removal_reported = 1;
				snprintf(szDevName, *pulDevNameLen, "%s", o->name);
				*pulDevNameLen = strlen(szDevName);
				*pulEvent = DEVICE_REMOVED_EVENT;
				pthread_mutex_unlock(&lock);
				return SAR_OK;
			}
		}
		pthread_mutex_unlock(&lock);
		usleep(100000);
	}
}

ULONG SKF_ConnectDev(char *szName, void **phDev)
{
	return open_object(NULL, szName, DEVICE, SAR_DEVICE_REMOVED, phDev);
}

ULONG SKF_DisConnectDev(void *hDev)
{
	return close_object(hDev, DEVICE);
}

ULONG SKF_OpenApplication(void *hDev, char *szAppName, void **phApplication)
{
	return open_object(hDev, szAppName, APPLICATION, SAR_APPLICATION_NOT_EXISTS, phApplication);
}

ULONG SKF_CloseApplication(void *hApplication)
{
	return close_object(hApplication, APPLICATION);
}

ULONG SKF_VerifyPIN(void *hApplication, ULONG ulPINType, char *szPIN, ULONG *pulRetryCount)
{
	char path[PATH_MAX], pin[256] = "";
	pthread_mutex_lock(&lock);
	object *app = find(hApplication, APPLICATION);
	if (app)
		snprintf(path, sizeof path, "%s/pin", app->path);
	pthread_mutex_unlock(&lock);
	if (!app)
		return SAR_INVALIDHANDLEERR;
	if (!szPIN)
		return SAR_INVALIDPARAMERR;
	FILE *f = fopen(path, "r");
	if (!f)
		return SAR_READFILEERR;
	if (!fgets(pin, sizeof pin, f))
		pin[0] = 0;
	fclose(f);
	pin[strcspn(pin, "\r\n")] = 0;
	return strcmp(pin, szPIN) == 0 ? SAR_OK : SAR_PIN_INCORRECT;
}

ULONG SKF_OpenContainer(void *hApplication, char *szContainerName, void **phContainer)
{
	return open_object(hApplication, szContainerName, CONTAINER, SAR_FILE_NOT_EXIST, phContainer);
}

ULONG SKF_CloseContainer(void *hContainer)
{
	return close_object(hContainer, CONTAINER);
}

/* Looks up an open container; on success the lock stays held for the caller to release. */
static object *lock_container(void *hContainer)
{
	pthread_mutex_lock(&lock);
	object *c = find(hContainer, CONTAINER);
	if (!c)
		pthread_mutex_unlock(&lock);
	return c;
}

/* 1 for an RSA key, 2 for an SM2 key, 0 when the container holds no key. */
ULONG SKF_GetContainerType(void *hContainer, ULONG *pulContainerType)
{
	if (!pulContainerType)
		return SAR_INVALIDPARAMERR;
	object *c = lock_container(hContainer);
	if (!c)
		return SAR_INVALIDHANDLEERR;
	*pulContainerType = !c->key ? 0 : EVP_PKEY_is_a(c->key, "SM2") ? 2 : EVP_PKEY_is_a(c->key, "RSA") ? 1 : 0;
	pthread_mutex_unlock(&lock);
	return SAR_OK;
}

ULONG SKF_ExportCertificate(void *hContainer, BOOL bSignFlag, BYTE *pbCert, ULONG *pulCertLen)
{
	char path[PATH_MAX];
	if (!pulCertLen)
		return SAR_INVALIDPARAMERR;
	object *c = lock_container(hContainer);
	if (!c)
		return SAR_INVALIDHANDLEERR;
	snprintf(path, sizeof path, "%s/cert.der", c->path);
	pthread_mutex_unlock(&lock);
	FILE *f = bSignFlag ? fopen(path, "rb") : NULL;
	if (!f)
		return SAR_CERTNOTFOUNTERR;
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	rewind(f);
	ULONG ret = SAR_OK;
	if (!pbCert || *pulCertLen < (ULONG)size)
		ret = pbCert ? SAR_BUFFER_TOO_SMALL : SAR_OK;
	else if (fread(pbCert, 1, size, f) != (size_t)size)
		ret = SAR_READFILEERR;
	*pulCertLen = size;
	fclose(f);
	return ret;
}

ULONG SKF_ExportPublicKey(void *hContainer, BOOL bSignFlag, BYTE *pbBlob, ULONG *pulBlobLen)
{
	if (!pulBlobLen)
		return SAR_INVALIDPARAMERR;
	if (!pbBlob || *pulBlobLen < sizeof(ECCPUBLICKEYBLOB)) {
		*pulBlobLen = sizeof(ECCPUBLICKEYBLOB);
		return pbBlob ? SAR_BUFFER_TOO_SMALL : SAR_OK;
	}
	object *c = lock_container(hContainer);
	if (!c)
		return SAR_INVALIDHANDLEERR;
	ULONG ret = SAR_KEYNOTFOUNTERR;
	BIGNUM *x = NULL, *y = NULL;
	if (bSignFlag && c->key && EVP_PKEY_is_a(c->key, "SM2")
	    && EVP_PKEY_get_bn_param(c->key, OSSL_PKEY_PARAM_EC_PUB_X, &x)
	    && EVP_PKEY_get_bn_param(c->key, OSSL_PKEY_PARAM_EC_PUB_Y, &y)) {
		ECCPUBLICKEYBLOB blob = { .BitLen = 256 };
		BN_bn2binpad(x, blob.XCoordinate + 32, 32);
		BN_bn2binpad(y, blob.YCoordinate + 32, 32);
		memcpy(pbBlob, &blob, sizeof blob);
		*pulBlobLen = sizeof blob;
		ret = SAR_OK;
	}
	BN_free(x);
	BN_free(y);
	pthread_mutex_unlock(&lock);
	return ret;
}

/* Signs the digest e as it is: the caller has already hashed Z and the message. */
ULONG SKF_ECCSignData(void *hContainer, BYTE *pbDigest, ULONG ulDigestLen, ECCSIGNATUREBLOB *pSignature)
{
	if (!pbDigest || ulDigestLen != 32 || !pSignature)
		return SAR_INVALIDPARAMERR;
	object *c = lock_container(hContainer);
	if (!c)
		return SAR_INVALIDHANDLEERR;
	if (!c->key || !EVP_PKEY_is_a(c->key, "SM2")) {
		pthread_mutex_unlock(&lock);
		return SAR_KEYNOTFOUNTERR;
	}
	ULONG ret = SAR_FAIL;
	unsigned char der[128];
	size_t derlen = sizeof der;
	EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_from_pkey(NULL, c->key, NULL);
	if (ctx && EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_sign(ctx, der, &derlen, pbDigest, ulDigestLen) > 0) {
		const unsigned char *p = der;
		ECDSA_SIG *sig = d2i_ECDSA_SIG(NULL, &p, derlen);
		if (sig) {
			memset(pSignature, 0, sizeof *pSignature);
			BN_bn2binpad(ECDSA_SIG_get0_r(sig), pSignature->r + 32, 32);
			BN_bn2binpad(ECDSA_SIG_get0_s(sig), pSignature->s + 32, 32);
			ECDSA_SIG_free(sig);
			ret = SAR_OK;
		}
	}
	EVP_PKEY_CTX_free(ctx);
	pthread_mutex_unlock(&lock);
	return ret;
}
