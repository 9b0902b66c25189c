using System.Runtime.InteropServices;

namespace CSPNET
{
    /// <summary>
    /// CSP 动态库类
    /// </summary>
    public class CSP
    {
        #region  DLL导出函数

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPInitCardNet(string SeqNo, ref string errStr);

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPCloseCardNet(string SeqNo, ref string errStr);

        /// <summary>
        /// 数据签名
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="MsgContent">编码的签名的内容</param>
        /// <param name="MsgSignData">编码的签名结果</param>
        /// <param name="MsgSignDataLen">编码的签名结果长度</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPSignDataNet(string SeqNo, string MsgContent, ref string MsgSignData, ref int MsgSignDataLen, ref string errStr);

        /// <summary>
        /// 验证数据签名
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="MsgContent">编码的签名的内容</param>
        /// <param name="MsgSignData">编码的签名结果</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL", CharSet = CharSet.Ansi)]
        public static extern int CSPVerifySignDataNet(string SeqNo, string MsgContent, string MsgSignData, ref string errStr);

        /// <summary>
        /// 读取介质的唯一ID
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="ICCode">编码的介质ID</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPGetICCodeNet(string SeqNo, ref string ICCode, ref string errStr);

        /// <summary>
        /// 客户端随机数签名
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="ServerRandomNum">编码的客户端随机数</param>
        /// <param name="ServerRndNumSign">服务端对客户端随机数的签名</param>
        /// <param name="ServerRndNumSignLen">签名结果长度</param>
        /// <param name="ClientRandomNum">编码的服务端随机数</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPCLientSignDataNet(string SeqNo, string ServerRandomNum, ref string ServerRndNumSign, ref int ServerRndNumSignLen, ref string ClientRandomNum, ref string errStr);

        /// <summary>
        /// 服务端随机数签名验证
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="ClientRandomNum">编码的服务端随机数</param>
        /// <param name="ClientRandomNumSign">编码的签名结果</param>
        /// <param name="serverCertPathName">服务端证书路径名</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPClientVerifyNet(string SeqNo, string ClientRandomNum, string ClientRandomNumSign, string serverCertPathName ,ref string errStr);

        /// <summary>
        /// 校验PIN口令
        /// </summary>
        /// <param name="Pwd">PIN口令</param>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPVerifyPasswordNet(string Pwd, string SeqNo, ref string errStr);

        /// <summary>
        /// 获取介质单元的内容
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="UnitType">单元类型 1:获取错误信息; 2:认证中心根证书; 3:加解密证书; 4:签名证书</param>
        /// <param name="UnitInfo">返回编码的证书或错误信息</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPGetUnitInfoNet(string SeqNo, int UnitType, ref string UnitInfo, ref string errStr);

        /// <summary>
        /// 修改PIN
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="szOldPwd">旧PIN</param>
        /// <param name="szNewPwd">新PIN</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPChangePwdNet(string SeqNo, string szOldPwd, string szNewPwd, ref string errStr);

        /// <summary>
        /// 封装数字信封
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="szPlain">明文</param>
        /// <param name="szCipher">密文</param>
        /// <param name="nCipherLen">密文长度</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPSealEnvelopeNet(string SeqNo, string szPlain, ref string szCipher, ref int nCipherLen, ref string errStr);

        /// <summary>
        /// 打开数字信封
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="szCipher">密文</param>
        /// <param name="szPlain">明文</param>
        /// <param name="nPlainLen">明文长度</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        [DllImport("CSPC.DLL")]
        public static extern int CSPOpenEnvelopeNet(string SeqNo, string szCipher, ref string szPlain, ref int nPlainLen, ref string errStr); 
        #endregion



        #region 封装函数

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码(54000:表示函数参数出错)</returns>
        public static int CspInitCard(string SeqNo, out string errStr)
        {
            // Every wrapper sets all of its out parameters before validating anything. A 54000
            // return therefore still gives the caller empty strings and a defined length, never
            // unassigned values. The same empty strings are what the native functions receive
            // through their ref parameters.
            errStr = "";

            // Null and empty arguments are rejected with 54000 before any native call. The library
            // never receives them, and 54000 is the only error code produced on the managed side.
            // Every other nonzero value comes from the library itself.
            if (SeqNo == null || SeqNo.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }
            // The native return code is passed through unchanged. errStr holds whatever text the
            // library wrote into it.
            return CSPInitCardNet(SeqNo, ref errStr);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码(54000:表示函数参数出错)</returns>
        public static int CspCloseCard(string SeqNo, out string errStr)
        {
            errStr = "";
            if (SeqNo == null || SeqNo.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }
            return CSPCloseCardNet(SeqNo, ref errStr);
        }

        /// <summary>
        /// 数据签名
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="MsgContent">编码的签名的内容</param>
        /// <param name="MsgSignData">编码的签名结果</param>
        /// <param name="MsgSignDataLen">编码的签名结果长度</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码(54000:表示函数参数出错)</returns>
        public static int CspSignData(string SeqNo, string MsgContent, out string MsgSignData, out int MsgSignDataLen, out string errStr)
        {
            MsgSignData = "";
            errStr = "";
            // The signature length starts at 300 before the call, and the native side receives it
            // by ref. If the arguments fail validation, the caller gets 300 together with code
            // 54000 and an empty signature. So the length must not be read as meaningful unless
            // the return value is 0.
            MsgSignDataLen = 300;
            if (SeqNo == null || SeqNo.Length == 0 || MsgContent == null || MsgContent.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPSignDataNet(SeqNo, MsgContent, ref MsgSignData, ref MsgSignDataLen, ref errStr);
        }

        /// <summary>
        /// 验证数据签名
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="MsgContent">编码的签名的内容</param>
        /// <param name="MsgSignData">编码的签名结果</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码(54000:表示函数参数出错)</returns>
        public static int CspVerifySignData(string SeqNo, string MsgContent, string MsgSignData, out string errStr)
        {
            errStr = "";
            // All three strings must be non-empty, including the signature, before verification is
            // attempted.
            if (SeqNo == null || SeqNo.Length == 0 || MsgContent == null || MsgContent.Length == 0 || MsgSignData == null || MsgSignData.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPVerifySignDataNet(SeqNo, MsgContent, MsgSignData, ref errStr);
        }

        /// <summary>
        /// 读取介质的唯一ID
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="ICCode">编码的介质ID</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码(54000:表示函数参数出错)</returns>
        public static int CspGetICCode(string SeqNo, out string ICCode, out string errStr)
        {
            ICCode = string.Empty;
            errStr = string.Empty;
            if (SeqNo == null || SeqNo.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPGetICCodeNet(SeqNo, ref ICCode, ref errStr);
        }

        /// <summary>
        /// 客户端随机数签名
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="ServerRandomNum">编码的客户端随机数</param>
        /// <param name="ServerRndNumSign">服务端对客户端随机数的签名</param>
        /// <param name="ServerRndNumSignLen">签名结果长度</param>
        /// <param name="ClientRandomNum">编码的服务端随机数</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码(54000:表示函数参数出错)</returns>
        public static int CspCLientSignData(string SeqNo, string ServerRandomNum, out string ServerRndNumSign, out int ServerRndNumSignLen,
                            out string ClientRandomNum, out string errStr)
        {
            ServerRndNumSign = "";
            // The same rule applies here: the starting value is 300, and on a 54000 return the
            // caller sees 300 next to empty strings. Read the length only when the return value is
            // 0.
            ServerRndNumSignLen = 300;
            ClientRandomNum = "";
            errStr = "";
            // Only the sequence number and the incoming random value are required. The signature,
            // its length and the client random value are all outputs.
            if (SeqNo == null || SeqNo.Length == 0 || ServerRandomNum == null || ServerRandomNum.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPCLientSignDataNet(SeqNo, ServerRandomNum, ref ServerRndNumSign,
                                                    ref ServerRndNumSignLen, ref ClientRandomNum, ref errStr);
        }

        /// <summary>
        /// 服务端随机数签名验证
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="ClientRandomNum">编码的服务端随机数</param>
        /// <param name="ClientRandomNumSign">编码的签名结果</param>
        /// <param name="serverCertPathName">服务器证书路径名</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        public static int CspClientVerify(string SeqNo, string ClientRandomNum, string ClientRandomNumSign, string serverCertPathName, out string errStr)
        {
            errStr = "";
            // Only the sequence number, the random value and its signature are checked here. The
            // server certificate path reaches the native call even when it is null or empty, so
            // any rejection of it comes from the library's own error code rather than 54000.
            if (SeqNo == null || SeqNo.Length == 0 || ClientRandomNum == null || ClientRandomNum.Length == 0 || ClientRandomNumSign == null || ClientRandomNumSign.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }


            return CSPClientVerifyNet(SeqNo, ClientRandomNum, ClientRandomNumSign, serverCertPathName, ref errStr);
        }


        /// <summary>
        /// 校验PIN口令
        /// </summary>
        /// <param name="Pwd">PIN口令</param>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        public static int CspVerifyPassword(string Pwd, string SeqNo, out string errStr)
        {
            errStr = "";
            // Both the PIN and the sequence number must be non-empty. Note that the PIN comes
            // first here, and the native function also takes it first, which is the opposite of
            // every other entry point.
            if (SeqNo == null || SeqNo.Length == 0 || Pwd == null || Pwd.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPVerifyPasswordNet(Pwd, SeqNo, ref errStr);
        }

        /// <summary>
        /// 获取介质单元的内容
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="UnitType">单元类型 1:获取错误信息; 2:认证中心根证书; 3:加解密证书; 4:签名证书</param>
        /// <param name="UnitInfo">返回编码的证书或错误信息</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        public static int CspGetUnitInfo(string SeqNo, int UnitType, out string UnitInfo, out string errStr)
        {
            UnitInfo = "";
            errStr = "";
            // UnitType is not range-checked on this side. Any int, including values outside 1 to
            // 4, is passed straight to the library.
            if (SeqNo == null || SeqNo.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPGetUnitInfoNet(SeqNo, UnitType, ref UnitInfo, ref errStr);
        }

        /// <summary>
        /// 修改PIN
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="szOldPwd">旧PIN</param>
        /// <param name="szNewPwd">新PIN</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        public static int CspChangePwd(string SeqNo, string szOldPwd, string szNewPwd, out string errStr)
        {
            errStr = "";
            // An empty old or new PIN is rejected with 54000. Whether the new PIN equals the old
            // one is not checked here.
            if (SeqNo == null || SeqNo.Length == 0 || szOldPwd == null || szOldPwd.Length == 0 || szNewPwd == null || szNewPwd.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            return CSPChangePwdNet(SeqNo, szOldPwd, szNewPwd, ref errStr);
        }

        /// <summary>
        /// 封装数字信封
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="szPlain">明文</param>
        /// <param name="szCipher">密文</param>
        /// <param name="nCipherLen">密文长度</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        public static int CspSealEnvelope(string SeqNo, string szPlain, out string szCipher, out int nCipherLen, out string errStr)
        {
            errStr = "";

            szCipher = "";
            // On a 54000 return the cipher length stays at 0. The sizing below runs only after the
            // inputs pass validation.
            nCipherLen = 0;
            // Both the sequence number and the plaintext must be non-empty before the size hint is
            // computed. This guarantees the hint is at least (0 * 2 + 200) * 4 / 3 = 266 for any
            // accepted input.
            if (SeqNo == null || SeqNo.Length == 0 || szPlain == null || szPlain.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }
            // Size hint for the native call, derived only from the plaintext length: the length is
            // doubled, 200 is added, and the result is scaled by 4/3 in integer arithmetic. For
            // 100 characters this gives (200 + 200) * 4 / 3 = 533. The multiplication is done
            // before the division, so the rounding happens only once. A plaintext of about 400
            // million characters or more makes the sum overflow int. Unchecked arithmetic then
            // wraps it to a wrong value, which may be negative.
            nCipherLen = (szPlain.Length * 2 + 200) * 4 / 3;
            return CSPSealEnvelopeNet(SeqNo, szPlain, ref szCipher, ref nCipherLen, ref errStr);
        }

        /// <summary>
        /// 打开数字信封
        /// </summary>
        /// <param name="SeqNo">业务序列号</param>
        /// <param name="szCipher">密文</param>
        /// <param name="szPlain">明文</param>
        /// <param name="nPlainLen">明文长度</param>
        /// <param name="errStr">出错信息</param>
        /// <returns>成功:0 失败:返回错误编码</returns>
        public static int CspOpenEnvelope(string SeqNo, string szCipher, out string szPlain, out int nPlainLen, out string errStr)
        {
            errStr = "";
            szPlain = "";
            // On a 54000 return the plain length stays at 0. The ciphertext-based size below is
            // set only after the inputs pass validation.
            nPlainLen = 0;
            if (SeqNo == null || SeqNo.Length == 0 || szCipher == null || szCipher.Length == 0)
            {
                errStr = "输入参数有误";
                return 54000;
            }

            // The length passed in for the plaintext is the ciphertext length. A 1000-character
            // ciphertext passes 1000. Whatever value the native call writes back through the ref
            // reaches the caller.
            nPlainLen = szCipher.Length;
            return CSPOpenEnvelopeNet(SeqNo, szCipher, ref szPlain, ref nPlainLen, ref errStr);
        }

        #endregion
    }
}
