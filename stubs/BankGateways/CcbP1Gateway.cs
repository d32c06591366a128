// Stand-in for CCB's (建行) P1 channel interface (param 30350068/5), on StubHttpHost at /ccb/p1. A request is the form
// signature (MD5withRSA of the plain XML, the channel's key), xml (the XML 3DES-ECB-encrypted under the channel's shared
// key, Base64) and chanl_cust_no; the answer is a 10-digit signature length, the bank's signature of the plain reply XML,
// then the reply XML encrypted under the shared key. By SYS_TX_CODE: P1OPME001 signs the channel in; P1CLPT960 applies
// for a direct-debit agreement (card, name, ID, mobile) and texts a code (SentCodes); P1CLPT964 confirms it with that
// code (Cst_Rspn_CntDsc), or, given TrdPCt_ID_Fst_ID, answers the agreement's state (SRP_AR_StCd 03 = signed);
// P1CLP1051 debits the card from the Ledger and answers voucher state 700 and its VchID (else the refusal, RDsc);
// P1CLP1055 answers for a VchID the number of its successful debits (Scss_Dnum).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using StubListener;

namespace BankGateways
{
    public class CcbP1Gateway
    {
        public readonly Ledger Ledger = new Ledger();
        /// <summary>The shared 3DES key (Base64), the channel's public key, and the bank's own key pair.</summary>
        public string ChannelKey;
        public RSAParameters ChannelPublicKey;
        public RSACryptoServiceProvider BankKey;
        /// <summary>The code last texted to each mobile.</summary>
        public readonly Dictionary<string, string> SentCodes = new Dictionary<string, string>();
        private readonly HashSet<string> signedIn = new HashSet<string>();
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>();   // mobile -> agreement number
        private readonly Dictionary<string, string> agreements = new Dictionary<string, string>(); // agreement number -> card
        private readonly Dictionary<string, int> vouchers = new Dictionary<string, int>();         // VchID -> debits
        private readonly Random random = new Random();

        public CcbP1Gateway(int port)
        {
            Url = StubHttpHost.Start(port) + "/ccb/p1";
            StubHttpHost.Map("/ccb/p1", Handle);
        }

        public string Url { get; private set; }

        private string Handle(StubRequest req)
        {
            var form = HttpUtility.ParseQueryString(req.Text);
            string xml;
            using (var tdes = Cipher())
            {
                byte[] enc = Convert.FromBase64String(form["xml"] ?? "");
                xml = Encoding.UTF8.GetString(tdes.CreateDecryptor().TransformFinalBlock(enc, 0, enc.Length));
            }
            string body;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ChannelPublicKey);
                body = rsa.VerifyData(Encoding.UTF8.GetBytes(xml), "MD5", Convert.FromBase64String(form["signature"] ?? ""))
                    ? Answer(form["chanl_cust_no"] ?? "", xml) : "<response><status>FAIL</status><RDsc>验签失败</RDsc></response>";
            }
            string reply = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Transaction>" + body + "</Transaction>";
            byte[] plain = Encoding.UTF8.GetBytes(reply);
            byte[] sign = BankKey.SignData(plain, "MD5");
            byte[] data;
            using (var tdes = Cipher()) data = tdes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            var ms = new MemoryStream();
            byte[] len = Encoding.ASCII.GetBytes(sign.Length.ToString("D10"));
            ms.Write(len, 0, len.Length);
            ms.Write(sign, 0, sign.Length);
            ms.Write(data, 0, data.Length);
            req.ReplyType = "application/octet-stream";
            req.ReplyBytes = ms.ToArray();
            return "";
        }

        private string Answer(string channel, string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Func<string, string> f = name => { XmlNode n = doc.GetElementsByTagName(name)[0]; return n == null ? null : n.InnerText; };
            lock (this)
            {
                switch (f("SYS_TX_CODE"))
                {
                    case "P1OPME001":
                        signedIn.Add(channel);
                        return "<tran_response><status>COMPLETE</status></tran_response>";
                    case "P1CLPT960":
                        if (!signedIn.Contains(channel)) return "<response><Sign_Rslt>1</Sign_Rslt><FalRs>渠道未签到</FalRs></response>";
                        if (string.IsNullOrEmpty(f("TrdPCt_AccNo")) || string.IsNullOrEmpty(f("Acc_AccNm")) || string.IsNullOrEmpty(f("TrdPCt_Crdt_No"))
                            || (f("MblPh_No") ?? "").Length != 11)
                            return "<response><Sign_Rslt>1</Sign_Rslt><FalRs>签约信息不完整</FalRs></response>";
                        pending[f("MblPh_No")] = f("EBnk_SvAr_ID") + "|" + f("TrdPCt_AccNo");
                        SentCodes[f("MblPh_No")] = random.Next(100000, 999999).ToString();
                        return "<response><Sign_Rslt>0</Sign_Rslt><FalRs></FalRs></response>";
                    case "P1CLPT964":
                        if (f("TrdPCt_ID_Fst_ID") != null)
                        {
                            string card;
                            bool signed = agreements.TryGetValue(f("TrdPCt_ID_Fst_ID"), out card) && card == f("TrdPCt_AccNo");
                            return "<tran_response><status>COMPLETE</status></tran_response><response><SRP_AR_StCd>" + (signed ? "03" : "01") + "</SRP_AR_StCd></response>";
                        }
                        string mobile = f("Aply_Psn_MblPh_No") ?? "", code, apply;
                        if (!SentCodes.TryGetValue(mobile, out code) || code != f("Cst_Rspn_CntDsc") || !pending.TryGetValue(mobile, out apply))
                            return "<tran_response><status>FAIL</status></tran_response>";
                        agreements[apply.Split('|')[0]] = apply.Split('|')[1];
                        SentCodes.Remove(mobile);
                        pending.Remove(mobile);
                        return "<tran_response><status>COMPLETE</status></tran_response>";
                    case "P1CLP1051":
                        decimal amount;
                        string error = decimal.TryParse(f("SRP_TxnAmt"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
                            ? Ledger.Debit(f("CntprtAcc"), amount) : "金额错误";
                        if (error != null) return "<response><Vchr_St>900</Vchr_St><VchID></VchID><RDsc>" + error + "</RDsc></response>";
                        string vch = "V" + DateTime.Now.ToString("yyyyMMddHHmmss") + vouchers.Count.ToString("D4");
                        vouchers[vch] = 1;
                        return "<response><Vchr_St>700</Vchr_St><VchID>" + vch + "</VchID></response>";
                    case "P1CLP1055":
                        int count;
                        vouchers.TryGetValue(f("VchID") ?? "", out count);
                        return "<response><Scss_Dnum>" + count + "</Scss_Dnum></response>";
                }
            }
            return "<response><status>FAIL</status><RDsc>未知交易</RDsc></response>";
        }

        private TripleDESCryptoServiceProvider Cipher()
        {
            return new TripleDESCryptoServiceProvider { Key = Convert.FromBase64String(ChannelKey), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
        }
    }
}
