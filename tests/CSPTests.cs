/*
 * Exercises every CSP wrapper function against card "1" with xUnit. The constructor opens the card
 * before each test. Tests must not run in parallel because they share one card's state in the
 * process. UnitCert reads a certificate through CspGetUnitInfo as base64 and loads it, so tests
 * can check issuers and verify card signatures with .NET's RSA. Tests cover success paths and
 * failures: a wrong PIN, altered data, a bad unit type, a wrong random, a missing certificate
 * file, and empty arguments returning 54000.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

// 替身库一个进程只有一张卡片, 测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSPNET.Tests
{
    /// <summary>
    /// 通过 CSP 封装函数和 CSPC.DLL 替身测试每项功能
    /// </summary>
    public class CSPTests
    {
        private const string SeqNo = "1";
        /// <summary>
        /// ChangePwd ends by restoring this PIN, so VerifyPassword can still rely on it.
        /// </summary>
        private const string FactoryPin = "12345678";

        /// <summary>
        /// xUnit builds a new instance for each test, so the card is opened again before every
        /// test, including after CloseCardRefusesLaterCalls has closed it.
        /// </summary>
        public CSPTests()
        {
            Assert.Equal(0, CSP.CspInitCard(SeqNo, out _));
        }

        /// <summary>
        /// GetUnitInfo shows that type 2 yields the CA certificate, 3 the encryption certificate
        /// and 4 the signing certificate; unitInfo holds base64 certificate bytes.
        /// </summary>
        private static X509Certificate2 UnitCert(int unitType)
        {
            Assert.Equal(0, CSP.CspGetUnitInfo(SeqNo, unitType, out string unitInfo, out _));
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(unitInfo));
        }

        [Fact]
        public void CloseCardRefusesLaterCalls()
        {
            Assert.Equal(0, CSP.CspCloseCard(SeqNo, out _));
            // After close, later calls fail and still fill errStr.
            Assert.NotEqual(0, CSP.CspGetICCode(SeqNo, out _, out string errStr));
            Assert.NotEmpty(errStr);
        }

        [Fact]
        public void VerifyPassword()
        {
            Assert.Equal(0, CSP.CspVerifyPassword(FactoryPin, SeqNo, out _));
            Assert.NotEqual(0, CSP.CspVerifyPassword("00000000", SeqNo, out string errStr));
            Assert.NotEmpty(errStr);
        }

        [Fact]
        public void ChangePwd()
        {
            // A wrong old PIN is refused before any change is made.
            Assert.NotEqual(0, CSP.CspChangePwd(SeqNo, "00000000", "87654321", out _));
            Assert.Equal(0, CSP.CspChangePwd(SeqNo, FactoryPin, "87654321", out _));
            Assert.NotEqual(0, CSP.CspVerifyPassword(FactoryPin, SeqNo, out _));
            Assert.Equal(0, CSP.CspVerifyPassword("87654321", SeqNo, out _));
            // Restores the factory PIN for the other tests.
            Assert.Equal(0, CSP.CspChangePwd(SeqNo, "87654321", FactoryPin, out _));
        }

        [Fact]
        public void SignAndVerifyData()
        {
            Assert.Equal(0, CSP.CspSignData(SeqNo, "待签名的数据", out string sign, out int signLen, out _));
            // signLen equals the character count of the base64 string, not the decoded byte count.
            Assert.Equal(sign.Length, signLen);
            Assert.Equal(0, CSP.CspVerifySignData(SeqNo, "待签名的数据", sign, out _));
            Assert.NotEqual(0, CSP.CspVerifySignData(SeqNo, "被改动的数据", sign, out string errStr));
            Assert.NotEmpty(errStr);
        }

        [Fact]
        public void GetICCodeIsSigningCertSerial()
        {
            Assert.Equal(0, CSP.CspGetICCode(SeqNo, out string icCode, out _));
            // The medium ID equals the serial number of the signing certificate.
            Assert.Equal(UnitCert(4).SerialNumber, icCode);
        }

        [Fact]
        public void GetUnitInfo()
        {
            X509Certificate2 ca = UnitCert(2);
            X509Certificate2 encCert = UnitCert(3);
            Assert.Equal(ca.Subject, encCert.Issuer);
            X509Certificate2 signCert = UnitCert(4);
            Assert.Equal(ca.Subject, signCert.Issuer);
            // Both certificates come from the same CA but are distinct.
            Assert.NotEqual(encCert.Thumbprint, signCert.Thumbprint);

            Assert.Equal(0, CSP.CspSignData(SeqNo, "abc", out string sign, out _, out _));
            // The card signs the UTF-8 bytes of the text with RSA PKCS#1 v1.5 over SHA-256, and
            // the signature is returned in base64.
            Assert.True(signCert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes("abc"), Convert.FromBase64String(sign),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            Assert.NotEqual(0, CSP.CspGetUnitInfo(SeqNo, 5, out _, out string errStr));
            // Type 1 returns the previous error text in unitInfo, so it matches the errStr left by
            // the failed type 5 call.
            Assert.Equal(0, CSP.CspGetUnitInfo(SeqNo, 1, out string lastError, out _));
            Assert.NotEmpty(errStr);
            Assert.Equal(errStr, lastError);
        }

        [Fact]
        public void MutualAuthentication()
        {
            // The card signs the server's random with its signing key and returns a fresh 16-byte
            // random, base64-encoded, for the server to sign.
            Assert.Equal(0, CSP.CspCLientSignData(SeqNo, "server-random", out string serverSign, out int serverSignLen, out string clientRandom, out _));
            Assert.Equal(serverSign.Length, serverSignLen);
            Assert.Equal(16, Convert.FromBase64String(clientRandom).Length);
            Assert.True(UnitCert(4).GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes("server-random"), Convert.FromBase64String(serverSign),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            using (RSA serverKey = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=server", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                string certPath = Path.GetTempFileName();
                File.WriteAllText(certPath, request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem());
                // The server signs the UTF-8 bytes of the base64 clientRandom string itself, not
                // its decoded bytes.
                string clientSign = Convert.ToBase64String(serverKey.SignData(Encoding.UTF8.GetBytes(clientRandom), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                // Verification reads the server certificate from a PEM file path.
                Assert.Equal(0, CSP.CspClientVerify(SeqNo, clientRandom, clientSign, certPath, out _));
                // A random other than the one signed fails.
                Assert.NotEqual(0, CSP.CspClientVerify(SeqNo, "AAAAAAAAAAAAAAAAAAAAAA==", clientSign, certPath, out _));
                // A certificate path that does not exist fails.
                Assert.NotEqual(0, CSP.CspClientVerify(SeqNo, clientRandom, clientSign, certPath + ".missing", out _));
                File.Delete(certPath);
            }
        }

        [Fact]
        public void SealAndOpenEnvelope()
        {
            string plain = "数字信封 envelope 测试";
            Assert.Equal(0, CSP.CspSealEnvelope(SeqNo, plain, out string cipher, out int cipherLen, out _));
            Assert.Equal(cipher.Length, cipherLen);
            Assert.Equal(0, CSP.CspOpenEnvelope(SeqNo, cipher, out string opened, out int openedLen, out _));
            Assert.Equal(plain, opened);
            // openedLen counts UTF-8 bytes: the four Chinese characters before the first space
            // give 12 bytes, the word "envelope" with its two spaces gives 10, and the last two
            // characters give 6. That makes 28 bytes against 16 characters.
            Assert.Equal(Encoding.UTF8.GetByteCount(plain), openedLen);
            // Base64 of the plain text is not an envelope, so opening it fails.
            Assert.NotEqual(0, CSP.CspOpenEnvelope(SeqNo, Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)), out _, out _, out _));
        }

        [Fact]
        public void EmptyArgumentsGive54000()
        {
            string s;
            int n;
            const string Bad = "输入参数有误";
            Assert.Equal(54000, CSP.CspInitCard("", out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspCloseCard(null, out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspSignData(SeqNo, "", out _, out n, out s)); Assert.Equal(Bad, s); Assert.Equal(300, n);
            Assert.Equal(54000, CSP.CspVerifySignData(SeqNo, "abc", "", out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspGetICCode("", out _, out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspCLientSignData(SeqNo, "", out _, out n, out _, out s)); Assert.Equal(Bad, s); Assert.Equal(300, n);
            Assert.Equal(54000, CSP.CspClientVerify(SeqNo, "abc", "", "server.pem", out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspVerifyPassword("", SeqNo, out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspGetUnitInfo("", 2, out _, out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspChangePwd(SeqNo, FactoryPin, "", out s)); Assert.Equal(Bad, s);
            Assert.Equal(54000, CSP.CspSealEnvelope(SeqNo, "", out _, out n, out s)); Assert.Equal(Bad, s); Assert.Equal(0, n);
            Assert.Equal(54000, CSP.CspOpenEnvelope(SeqNo, "", out _, out n, out s)); Assert.Equal(Bad, s); Assert.Equal(0, n);
        }
    }
}
