// Stand-in for the generated WCF client WyglClass.eliWebService (provider 2, A9 service). invEli issues the
// invoice described by ElectroniceInfo through the TaxPlatform stand-in (red when KPLX is 2) and answers
// returnCode "0000" with number, code and link, or the platform's refusal.
using System;
using TaxPlatform;

namespace WyglClass.eliWebService
{
    public class ElectroniceInfo
    {
        public string BMB_BBH { get; set; }
        public string BZ { get; set; }
        public string CHYY { get; set; }
        public string CZDM { get; set; }
        public string DDH { get; set; }
        public string DKBZ { get; set; }
        public string FHR { get; set; }
        public string FPQQLSH { get; set; }
        public string GHFQYLX { get; set; }
        public string GHF_DZ { get; set; }
        public string GHF_EMAIL { get; set; }
        public string GHF_GDDH { get; set; }
        public string GHF_MC { get; set; }
        public string GHF_NSRSBH { get; set; }
        public string GHF_SF { get; set; }
        public string GHF_SJ { get; set; }
        public string GHF_YHZH { get; set; }
        public string HY_DM { get; set; }
        public string HY_MC { get; set; }
        public string KPLX { get; set; }
        public string KPR { get; set; }
        public string KPXM { get; set; }
        public string KP_NSRMC { get; set; }
        public string KP_NSRSBH { get; set; }
        public string NSRDZDAH { get; set; }
        public string SKR { get; set; }
        public string SWJG_DM { get; set; }
        public string TSCHBZ { get; set; }
        public string XHF_DH { get; set; }
        public string XHF_DZ { get; set; }
        public string XHF_MC { get; set; }
        public string XHF_NSRSBH { get; set; }
        public string XHF_YHZH { get; set; }
        public string YFP_DM { get; set; }
        public string YFP_HM { get; set; }
        public double HJBHSJE { get; set; }
        public double HJSE { get; set; }
        public double KPHJJE { get; set; }
        public ElectroniceDetail[] details { get; set; }
    }

    public class ElectroniceDetail
    {
        public string DW { get; set; }
        public string GGXH { get; set; }
        public string HSBZ { get; set; }
        public string LSLBS { get; set; }
        public string SL { get; set; }
        public string SPBM { get; set; }
        public string XMBM { get; set; }
        public string XMMC { get; set; }
        public string YHZCBS { get; set; }
        public string ZXBM { get; set; }
        public string ZZSTSGL { get; set; }
        public double SE { get; set; }
        public double XMDJ { get; set; }
        public double XMJE { get; set; }
        public double XMSL { get; set; }
    }

    public class ReturnElectronice
    {
        public string returnCode { get; set; }
        public string returnMsg { get; set; }
        public string FP_HM { get; set; }
        public string FP_DM { get; set; }
        public string KPRQ { get; set; }
        public string PDF_URL { get; set; }
    }

    public class EliWebServicePortTypeClient
    {
        /// <summary>
        /// A generated WCF client sends this call to the service over its endpoint; this one never
        /// leaves the process and issues through Platform.Issue directly, so no transport or fault
        /// errors can arise, and any exception other than ArgumentException reaches the caller.
        /// </summary>
        public ReturnElectronice invEli(ElectroniceInfo info)
        {
            try
            {
                if (info.details == null || info.details.Length == 0) throw new ArgumentException("发票明细不能为空");
                var inv = Platform.Issue(info.FPQQLSH, info.XHF_NSRSBH, info.GHF_MC, info.KPLX == "2" ? info.YFP_HM : null,
                    info.YFP_DM, (decimal)info.KPHJJE, info.KPR);
                return new ReturnElectronice { returnCode = "0000", returnMsg = "开票成功", FP_HM = inv.InvoiceNo, FP_DM = inv.InvoiceCode,
                    KPRQ = inv.InvoiceDate, PDF_URL = inv.PdfUrl };
            }
            catch (ArgumentException ex) { return new ReturnElectronice { returnCode = "9999", returnMsg = ex.Message }; }
        }
    }
}
