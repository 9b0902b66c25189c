/*
 * Runs a command-line walkthrough against card "1". It opens the card, checks the PIN, reads the
 * medium ID, signs the text and verifies the signature, then seals the text into a digital
 * envelope and opens it again. Every CSP call returns 0 on success and a nonzero code with an
 * error string otherwise. Report prints that result and turns it into a bool, so Run stops at the
 * first failed step. Main closes the card whenever opening it succeeded, whatever Run returned.
 */
using System;

namespace CSPNET.Example
{
    /// <summary>
    /// 示例: 打开卡片, 校验PIN, 签名并验证, 封装并打开数字信封, 读取介质ID, 释放卡片
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Card sequence number passed unchanged to every CSP call, so every step in this program
        /// works on the same card.
        /// </summary>
        private const string SeqNo = "1";

        /// <summary>
        /// 打印一步的结果, 失败时打印错误信息
        /// </summary>
        private static bool Report(string step, int ret, string errStr)
        {
            Console.WriteLine(ret == 0 ? step + ": 成功" : step + ": 失败 " + ret + " " + errStr);
            return ret == 0;
        }

        /// <summary>
        /// Exit codes are 2 for wrong arguments, 1 when opening fails or any step in Run fails, and
        /// 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("用法: dotnet run --project example -- PIN TEXT");
                return 2;
            }
            string errStr;
            // A failed open returns before Run and before CspCloseCard.
            if (!Report("打开卡片", CSP.CspInitCard(SeqNo, out errStr), errStr))
            {
                return 1;
            }
            bool ok = Run(args[0], args[1]);
            // Close runs even when Run failed; its result is printed but does not change the exit
            // code.
            Report("释放卡片", CSP.CspCloseCard(SeqNo, out errStr), errStr);
            return ok ? 0 : 1;
        }

        private static bool Run(string pin, string text)
        {
            string errStr;
            if (!Report("校验PIN", CSP.CspVerifyPassword(pin, SeqNo, out errStr), errStr))
            {
                return false;
            }

            string icCode;
            if (!Report("介质ID", CSP.CspGetICCode(SeqNo, out icCode, out errStr), errStr))
            {
                return false;
            }
            Console.WriteLine("  " + icCode);

            string sign;
            // The signature length is discarded; sign is reused below as input to verification.
            if (!Report("签名", CSP.CspSignData(SeqNo, text, out sign, out _, out errStr), errStr))
            {
                return false;
            }
            Console.WriteLine("  " + sign);
            if (!Report("验证签名", CSP.CspVerifySignData(SeqNo, text, sign, out errStr), errStr))
            {
                return false;
            }

            string cipher;
            // cipher feeds CspOpenEnvelope, whose output plain is printed to show the round trip.
            if (!Report("封装数字信封", CSP.CspSealEnvelope(SeqNo, text, out cipher, out _, out errStr), errStr))
            {
                return false;
            }
            string plain;
            if (!Report("打开数字信封", CSP.CspOpenEnvelope(SeqNo, cipher, out plain, out _, out errStr), errStr))
            {
                return false;
            }
            Console.WriteLine("  " + plain);
            return true;
        }
    }
}
