/*
 * Stand-in for the certificate card and its CSPC.DLL, which can't be had here.
 * It exports the twelve functions that src/CSP.cs declares and does the card's
 * work for real with OpenSSL's libcrypto. The card's contents (CA root
 * certificate, signing and encryption keys and certificates) are PEM files in
 * CARD_DIR, made by CSPC.targets with the openssl command.
 * Strings are UTF-8. Every output string replaces the malloc'd one that .NET
 * handed in, which is freed; .NET frees the new one after the call.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/bio.h>
#include <openssl/cms.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

#ifndef CARD_DIR
#define CARD_DIR "card/"
#endif

#define FACTORY_PIN "12345678"

#define CSP_OK 0
#define CSP_ERR_NOT_OPEN 1001
#define CSP_ERR_CARD 1002
#define CSP_ERR_PIN 1003
#define CSP_ERR_SIGN 1004
#define CSP_ERR_VERIFY 1005
#define CSP_ERR_UNIT 1006
#define CSP_ERR_CERT 1007
#define CSP_ERR_ENVELOPE 1008

static X509 *ca_cert, *sign_cert, *enc_cert;
static EVP_PKEY *sign_key, *enc_key;
static char *pin;
static char last_error[256];

static void put(char **out, char *value)
{
    free(*out);
    *out = value;
}

static int fail(char **errStr, int code, const char *msg)
{
    snprintf(last_error, sizeof last_error, "%s", msg);
    put(errStr, strdup(msg));
    return code;
}

static int is_open(void)
{
    return sign_key != NULL;
}

static char *b64_encode(const unsigned char *data, int len)
{
    char *text = malloc(4 * ((len + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)text, data, len);
    return text;
}

/* Gives the decoded bytes, or NULL when text is not base64. */
static unsigned char *b64_decode(const char *text, int *len)
{
    int n = (int)strlen(text);
    unsigned char *data = malloc(3 * (n / 4) + 1);
    *len = EVP_DecodeBlock(data, (const unsigned char *)text, n);
    if (n == 0 || n % 4 != 0 || *len < 0)
    {
        free(data);
        return NULL;
    }
    *len -= (text[n - 1] == '=') + (text[n - 2] == '=');
    return data;
}

/* Reads a PEM certificate from f and closes it; NULL when f is NULL or holds none. */
static X509 *read_cert(FILE *f)
{
    X509 *cert = NULL;
    if (f)
    {
        cert = PEM_read_X509(f, NULL, NULL, NULL);
        fclose(f);
    }
    return cert;
}

/* Reads a PEM private key from f and closes it; NULL when f is NULL or holds none. */
static EVP_PKEY *read_key(FILE *f)
{
    EVP_PKEY *key = NULL;
    if (f)
    {
        key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
        fclose(f);
    }
    return key;
}

static FILE *card_file(const char *name)
{
    char path[1024];
    snprintf(path, sizeof path, "%s%s", CARD_DIR, name);
    return fopen(path, "r");
}

/* SHA-256 with RSA PKCS#1 v1.5 over the bytes of msg, in base64; NULL on failure. */
static char *sign_text(const char *msg, int *len)
{
    unsigned char sig[1024];
    size_t sig_len = sizeof sig;
    char *text = NULL;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    if (EVP_DigestSignInit(ctx, NULL, EVP_sha256(), NULL, sign_key) == 1
        && EVP_DigestSign(ctx, sig, &sig_len, (const unsigned char *)msg, strlen(msg)) == 1)
    {
        text = b64_encode(sig, (int)sig_len);
        *len = (int)strlen(text);
    }
    EVP_MD_CTX_free(ctx);
    return text;
}

/* 1 when sig_b64 is key's valid signature of the bytes of msg. */
static int verify_text(EVP_PKEY *key, const char *msg, const char *sig_b64)
{
    int sig_len, ok = 0;
    unsigned char *sig = b64_decode(sig_b64, &sig_len);
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    if (sig && EVP_DigestVerifyInit(ctx, NULL, EVP_sha256(), NULL, key) == 1)
    {
        ok = EVP_DigestVerify(ctx, sig, sig_len, (const unsigned char *)msg, strlen(msg)) == 1;
    }
    EVP_MD_CTX_free(ctx);
    free(sig);
    return ok;
}

int CSPCloseCardNet(const char *SeqNo, char **errStr)
{
    X509_free(ca_cert);
    X509_free(sign_cert);
    X509_free(enc_cert);
    EVP_PKEY_free(sign_key);
    EVP_PKEY_free(enc_key);
    ca_cert = sign_cert = enc_cert = NULL;
    sign_key = enc_key = NULL;
    return CSP_OK;
}

int CSPInitCardNet(const char *SeqNo, char **errStr)
{
    CSPCloseCardNet(SeqNo, errStr);
    ca_cert = read_cert(card_file("ca.crt"));
    sign_cert = read_cert(card_file("sign.crt"));
    enc_cert = read_cert(card_file("enc.crt"));
    sign_key = read_key(card_file("sign.key"));
    enc_key = read_key(card_file("enc.key"));
    if (!ca_cert || !sign_cert || !enc_cert || !sign_key || !enc_key)
    {
        CSPCloseCardNet(SeqNo, errStr);
        return fail(errStr, CSP_ERR_CARD, "无法读取卡片: " CARD_DIR);
    }
    return CSP_OK;
}

int CSPVerifyPasswordNet(const char *Pwd, const char *SeqNo, char **errStr)
{
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    if (strcmp(Pwd, pin ? pin : FACTORY_PIN) != 0)
        return fail(errStr, CSP_ERR_PIN, "PIN口令错误");
    return CSP_OK;
}

int CSPChangePwdNet(const char *SeqNo, const char *szOldPwd, const char *szNewPwd, char **errStr)
{
    int ret = CSPVerifyPasswordNet(szOldPwd, SeqNo, errStr);
    if (ret != CSP_OK)
        return ret;
    free(pin);
    pin = strdup(szNewPwd);
    return CSP_OK;
}

int CSPSignDataNet(const char *SeqNo, const char *MsgContent, char **MsgSignData, int *MsgSignDataLen, char **errStr)
{
    char *sig;
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    sig = sign_text(MsgContent, MsgSignDataLen);
    if (!sig)
        return fail(errStr, CSP_ERR_SIGN, "签名失败");
    put(MsgSignData, sig);
    return CSP_OK;
}

int CSPVerifySignDataNet(const char *SeqNo, const char *MsgContent, const char *MsgSignData, char **errStr)
{
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    if (!verify_text(X509_get0_pubkey(sign_cert), MsgContent, MsgSignData))
        return fail(errStr, CSP_ERR_VERIFY, "签名验证失败");
    return CSP_OK;
}

int CSPGetICCodeNet(const char *SeqNo, char **ICCode, char **errStr)
{
    BIGNUM *serial;
    char *hex;
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    serial = ASN1_INTEGER_to_BN(X509_get0_serialNumber(sign_cert), NULL);
    hex = BN_bn2hex(serial);
    put(ICCode, strdup(hex));
    OPENSSL_free(hex);
    BN_free(serial);
    return CSP_OK;
}

int CSPGetUnitInfoNet(const char *SeqNo, int UnitType, char **UnitInfo, char **errStr)
{
    X509 *cert;
    unsigned char *der = NULL;
    int len;
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    switch (UnitType)
    {
    case 1:
        put(UnitInfo, strdup(last_error));
        return CSP_OK;
    case 2: cert = ca_cert; break;
    case 3: cert = enc_cert; break;
    case 4: cert = sign_cert; break;
    default:
        return fail(errStr, CSP_ERR_UNIT, "单元类型有误");
    }
    len = i2d_X509(cert, &der);
    put(UnitInfo, b64_encode(der, len));
    OPENSSL_free(der);
    return CSP_OK;
}

int CSPCLientSignDataNet(const char *SeqNo, const char *ServerRandomNum, char **ServerRndNumSign, int *ServerRndNumSignLen, char **ClientRandomNum, char **errStr)
{
    unsigned char rnd[16];
    int ret = CSPSignDataNet(SeqNo, ServerRandomNum, ServerRndNumSign, ServerRndNumSignLen, errStr);
    if (ret != CSP_OK)
        return ret;
    if (RAND_bytes(rnd, sizeof rnd) != 1)
        return fail(errStr, CSP_ERR_SIGN, "无法生成随机数");
    put(ClientRandomNum, b64_encode(rnd, sizeof rnd));
    return CSP_OK;
}

int CSPClientVerifyNet(const char *SeqNo, const char *ClientRandomNum, const char *ClientRandomNumSign, const char *serverCertPathName, char **errStr)
{
    X509 *cert;
    int ok;
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    cert = read_cert(serverCertPathName ? fopen(serverCertPathName, "r") : NULL);
    if (!cert)
        return fail(errStr, CSP_ERR_CERT, "无法读取服务端证书");
    ok = verify_text(X509_get0_pubkey(cert), ClientRandomNum, ClientRandomNumSign);
    X509_free(cert);
    if (!ok)
        return fail(errStr, CSP_ERR_VERIFY, "服务端签名验证失败");
    return CSP_OK;
}

int CSPSealEnvelopeNet(const char *SeqNo, const char *szPlain, char **szCipher, int *nCipherLen, char **errStr)
{
    STACK_OF(X509) *certs;
    BIO *in;
    CMS_ContentInfo *cms;
    unsigned char *der = NULL;
    int len = -1;
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    certs = sk_X509_new_null();
    sk_X509_push(certs, enc_cert);
    in = BIO_new_mem_buf(szPlain, (int)strlen(szPlain));
    cms = CMS_encrypt(certs, in, EVP_aes_256_cbc(), CMS_BINARY);
    if (cms)
        len = i2d_CMS_ContentInfo(cms, &der);
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    sk_X509_free(certs);
    if (len < 0)
        return fail(errStr, CSP_ERR_ENVELOPE, "封装数字信封失败");
    put(szCipher, b64_encode(der, len));
    *nCipherLen = (int)strlen(*szCipher);
    OPENSSL_free(der);
    return CSP_OK;
}

int CSPOpenEnvelopeNet(const char *SeqNo, const char *szCipher, char **szPlain, int *nPlainLen, char **errStr)
{
    int len;
    unsigned char *der;
    const unsigned char *p;
    CMS_ContentInfo *cms = NULL;
    BIO *out;
    char *data, *plain = NULL;
    long n = 0;
    if (!is_open())
        return fail(errStr, CSP_ERR_NOT_OPEN, "卡片未打开");
    der = b64_decode(szCipher, &len);
    p = der;
    out = BIO_new(BIO_s_mem());
    if (der)
        cms = d2i_CMS_ContentInfo(NULL, &p, len);
    if (cms && CMS_decrypt(cms, enc_key, enc_cert, NULL, out, CMS_BINARY) == 1)
    {
        n = BIO_get_mem_data(out, &data);
        plain = malloc(n + 1);
        memcpy(plain, data, n);
        plain[n] = '\0';
    }
    CMS_ContentInfo_free(cms);
    BIO_free(out);
    free(der);
    if (!plain)
        return fail(errStr, CSP_ERR_ENVELOPE, "不是本卡的数字信封");
    put(szPlain, plain);
    *nPlainLen = (int)n;
    return CSP_OK;
}
