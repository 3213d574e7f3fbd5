/* Stand-in for the four CRYPT32 functions that MsixInstaller imports, built only by the plain net10.0 target
 * into libcrypt32.so. A system store is the folder $STUB_ROOT/certificates/<name>, and a certificate in it is
 * the file <SHA-1 thumbprint, hex>.cer holding its DER bytes. OpenSSL's libcrypto decodes the certificate. */
#include <errno.h>
#include <openssl/evp.h>
#include <openssl/x509.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    unsigned int dwCertEncodingType;
    unsigned char *pbCertEncoded;
    unsigned int cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
} CERT_CONTEXT;

/* Returns a context holding a copy of the DER bytes, or NULL when they are no X.509 certificate. */
CERT_CONTEXT *CertCreateCertificateContext(unsigned int encoding, const unsigned char *encoded, unsigned int length)
{
    const unsigned char *next = encoded;
    X509 *certificate = d2i_X509(NULL, &next, length);
    if (certificate == NULL)
        return NULL;
    X509_free(certificate);

    CERT_CONTEXT *context = calloc(1, sizeof *context);
    context->dwCertEncodingType = encoding;
    context->pbCertEncoded = malloc(length);
    memcpy(context->pbCertEncoded, encoded, length);
    context->cbCertEncoded = length;
    return context;
}

/* Opens the system store named by name (UTF-8 here), creating its folder; the handle is the folder's path. */
void *CertOpenStore(int provider, unsigned int encoding, void *cryptProv, unsigned int flags, const char *name)
{
    const char *root = getenv("STUB_ROOT");
    if (root == NULL)
        return NULL;

    size_t size = strlen(root) + strlen(name) + sizeof "/certificates/";
    char *folder = malloc(size);
    snprintf(folder, size, "%s/certificates", root);
    mkdir(folder, 0755);
    snprintf(folder, size, "%s/certificates/%s", root, name);
    if (mkdir(folder, 0755) != 0 && errno != EEXIST) {
        free(folder);
        return NULL;
    }
    return folder;
}

/* Writes the certificate to the store. The program passes disposition 3 (replace existing): an earlier copy of
 * the same certificate has the same thumbprint, so its file is overwritten. */
int CertAddCertificateContextToStore(const char *store, const CERT_CONTEXT *context, unsigned int disposition,
    CERT_CONTEXT **storeContext)
{
    unsigned char thumbprint[EVP_MAX_MD_SIZE];
    unsigned int thumbprintLength;
    if (!EVP_Digest(context->pbCertEncoded, context->cbCertEncoded, thumbprint, &thumbprintLength, EVP_sha1(), NULL))
        return 0;

    size_t size = strlen(store) + 2 * thumbprintLength + sizeof "/.cer";
    char *path = malloc(size);
    int used = snprintf(path, size, "%s/", store);
    for (unsigned int i = 0; i < thumbprintLength; i++)
        used += snprintf(path + used, size - used, "%02X", thumbprint[i]);
    snprintf(path + used, size - used, ".cer");

    FILE *file = fopen(path, "wb");
    free(path);
    if (file == NULL)
        return 0;
    int written = fwrite(context->pbCertEncoded, 1, context->cbCertEncoded, file) == context->cbCertEncoded;
    return fclose(file) == 0 && written;
}

int CertCloseStore(void *store, unsigned int flags)
{
    free(store);
    return 1;
}
