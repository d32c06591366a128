/*
 * Sends property-charge vouchers to a remote SOAP voucher service, tracks their audit state in
 * local tables, and runs report stored procedures. CheckVoucher_WH handles audit, undo and voucher
 * creation; creation loads entry rows through WSWSVoucher(long,int) and passes them to
 * WSWSVoucher(DataTable,int). That method gets a session id from EASLoginWH, builds a SOAP-encoded
 * envelope as text, saves a copy to disk, posts it with PostXmlGetData and reads the result code
 * with GetNodeValueFromParentNodeForBoke. An empty string means success all the way up, and any
 * other string is error text. Login replaces the shared cookie field, and each entry row
 * overwrites the shared PrecinctID field.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Reflection;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 物业费对接实现类
    /// </summary>
    public partial class ExportUFIDAForWygl
    {
        #region 金蝶公共类

        /// <summary>
        /// Posts the UTF-8 bytes of xml to url and returns the raw response stream. It returns null
        /// when the status is not 200 but GetResponse did not throw. The content type header is
        /// always text/xml, whatever ContentType holds. The only effect of ContentType is that the
        /// value "soap" adds an empty SOAPAction header.
        /// </summary>
        public Stream PostXmlGetData(string xml, string url, string ContentType)
        {
            // ContentLength must be the byte count, not the string length, because multibyte
            // characters take more than one byte in UTF-8. For example, the 8-character text
            // <a>物</a> is 10 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(xml);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentLength = bytes.Length;
            request.ContentType = "text/xml;charset=UTF-8";

            if (ContentType == "soap")
            {
                request.Headers.Add("SOAPAction", "");
            }

            // The body is written and its stream closed before GetResponse, because a request with
            // a fixed ContentLength must be fully sent before the response can be read.
            using (Stream writer = request.GetRequestStream())
            {
                writer.Write(bytes, 0, bytes.Length);
            }

            // For error statuses such as 500, GetResponse throws a WebException, so a server fault
            // reaches the caller as an exception rather than as the null return below.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                Stream receiveStream = response.GetResponseStream();
                return receiveStream;
            }
            return null;
        }

        /// <summary>
        /// 反射调用WebService
        /// </summary>
        /// <param name="xml">字符串</param>
        /// <param name="MethodName">调用的方法名称</param>
        /// <param name="ClassName">webservice地址</param>
        /// <returns></returns>
        public string WsXmlGetData(string xml, string MethodName, string ClassName)
        {
            // ClassName is resolved with Type.GetType, so it must be an assembly-qualified type
            // name unless the type lives in this assembly or mscorlib. An instance is created
            // through the type's parameterless constructor. MethodName is then invoked with xml as
            // its single argument, and its return value is converted to a string.
            try
            {
                string result = string.Empty;
                Object obj = null;
                object[] params1 = new object[1] { xml };

                // If the type or method is not found, t or method is null and the next call
                // throws. The catch wraps that failure, and any exception thrown inside the
                // invoked method, in a new Exception. Its message is the full original text
                // followed by a note to check the system log.
                Type t = Type.GetType(ClassName);
                MethodInfo method = t.GetMethod(MethodName);
                obj = t.Assembly.CreateInstance(ClassName);

                result = PublicFuction.CNullToStr(method.Invoke(obj, params1));
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString() + " 请查看系统日志，或联系管理员！ ");
            }
        }

        /// <summary>
        /// 金蝶登录
        /// </summary>
        public string EASLoginWH()
        {
            // Returns the session id of a fresh login; WSWSVoucher treats an empty string as a
            // failed login.
            string retString = "";
            try
            {
                // Settings come from system parameters of type 30320004. Items 2 to 5 fill the
                // user, password, solution and data-center name on the context. Item 8 is the
                // database type. Item 7, held in dcName, is passed as the fifth login argument
                // alongside ctx.dcName.
                BelleRia.Ado.SystemParamValue cspv = new BelleRia.Ado.SystemParamValue();
                string dcName = PublicFuction.CNullToStr(cspv.getParamValue("30320004", "7"));
                int dbType = PublicFuction.CNullToInt(cspv.getParamValue("30320004", "8"));

                WyglClass.EASLoginWH.WSContext ctx = new WyglClass.EASLoginWH.WSContext();
                ctx.userName = PublicFuction.CNullToStr(cspv.getParamValue("30320004", "2"));
                ctx.password = PublicFuction.CNullToStr(cspv.getParamValue("30320004", "3"));
                ctx.slnName = PublicFuction.CNullToStr(cspv.getParamValue("30320004", "4"));
                ctx.dcName = PublicFuction.CNullToStr(cspv.getParamValue("30320004", "5"));
                ctx.dbType = dbType;
                // The logged request JSON is built from an anonymous object that leaves out the
                // password, so the password is not written to the system log.
                string strctx = Newtonsoft.Json.JsonConvert.SerializeObject(new { ctx.userName, ctx.slnName, ctx.dcName, ctx.dbType });
                InsertSystemLog("金蝶登录接口请求:" + strctx);
                WyglClass.EASLoginWH.EASLoginProxyService service = new WyglClass.EASLoginWH.EASLoginProxyService();
                // Expect100Continue is a process-wide ServicePointManager setting. It applies to
                // every HttpWebRequest whose service point is created afterwards, including the
                // voucher post in PostXmlGetData.
                System.Net.ServicePointManager.Expect100Continue = false;
                // Each login puts a new CookieContainer into the shared cookie field, so cookies
                // from an earlier session are dropped.
                cookie = new CookieContainer();
                service.CookieContainer = cookie;  //设置cookie

                WyglClass.EASLoginWH.WSContext ctxReturn = service.login(ctx.userName, ctx.password, ctx.slnName, ctx.dcName, dcName, dbType);
                string strctxReturn = Newtonsoft.Json.JsonConvert.SerializeObject(ctxReturn);
                InsertSystemLog("金蝶登录接口返回:" + strctxReturn);
                // A null sessionId becomes an empty string, which WSWSVoucher checks for. The
                // catch rethrows with only the message, so the original stack trace does not reach
                // the caller.
                retString = PublicFuction.CNullToStr(ctxReturn.sessionId);
            }
            catch (Exception er)
            {
                throw new Exception(er.Message);
            }
            return retString;
        }

        /// <summary>
        /// 制单
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public string WSWSVoucher(DataTable dt, int VoucherType)
        {
            // Success is reported by returning an empty string. Every other return, including
            // exception text from the catch, is an error message for the caller to show.
            string ret = "发送失败:";
            try
            {
                //登陆金蝶接口
                string sessionId = EASLoginWH();
                if (PublicFuction.CNullToStr(sessionId) == "")
                {
                    ret = "金蝶接口登录失败";
                    return ret;
                }

                //获取凭证类型
                string voucher_type = "";

                // VoucherType arrives as an export type and is remapped to a voucher business
                // type, which then serves as the parameter ID. Values other than the three listed
                // are used unchanged. For example, an RZ export looks up the parameter row whose
                // ID is the ChagreYS value.
                if (VoucherType == (int)ChargeEnums.VoucherExportType.RZ)
                {
                    VoucherType = (int)ChargeEnums.VoucherBType.ChagreYS;
                }
                else if (VoucherType == (int)ChargeEnums.VoucherExportType.YFFPQR)
                {
                    VoucherType = (int)ChargeEnums.VoucherBType.Forward;
                }
                else if (VoucherType == (int)ChargeEnums.VoucherExportType.YHKPQR)
                {
                    VoucherType = (int)ChargeEnums.VoucherBType.ChargeSK;
                }

                // The query must return a row. Rows[0] on an empty table throws, and the catch
                // turns that into the returned error text.
                string sqlTempType = " select ParamValue from System_ParamValue with(nolock) where ParamTypeID='30320004' and ParamValueID =" + VoucherType + " ";
                DataTable dTtempType = new DataTable();
                ReturnCode rcTemp = BelleRia.DataSource.Query(sqlTempType, null, dTtempType);
                if (rcTemp.Code < 0)
                    return rcTemp.Summary;
                voucher_type = PublicFuction.CNullToStr(dTtempType.Rows[0][0]);

                //调用webservice存取数据

                #region 物业新格式接口
                WyglClass.WSWSVoucher.WSWSVoucher[] lsWSWSVoucher = new WyglClass.WSWSVoucher.WSWSVoucher[dt.Rows.Count];

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dt.Rows[i];
                    // VoucherDate is normalised to yyyy-MM-dd, so characters 0 to 3 are the year
                    // and characters 5 to 6 the month. A month text of 07 yields periodNumber 7.
                    // The business date is always the current day, not the voucher date.
                    string VoucherDate = PublicFuction.CNullToDate(dr["VoucherDate"]).ToString("yyyy-MM-dd");
                    string BizDate = DateTime.Now.ToString("yyyy-MM-dd");
                    int periodYear = PublicFuction.CNullToInt(VoucherDate.Substring(0, 4));
                    int periodNumber = PublicFuction.CNullToInt(VoucherDate.Substring(5, 2));
                    string VoucherNo = PublicFuction.CNullToStr(dr["VoucherNo"]);
                    string Remark = PublicFuction.CNullToStr(dr["Remark"]);
                    string DebitCode = PublicFuction.CNullToStr(dr["DebitCode"]);
                    string CreditCode = PublicFuction.CNullToStr(dr["CreditCode"]);
                    // Balance is parsed from the cell's text. A DBNull or non-numeric value throws
                    // and ends the whole send through the catch.
                    double Balance = double.Parse(dr["Balance"].ToString());
                    string NC_UserName = PublicFuction.CNullToStr(dr["NC_UserName"]);
                    string accountNumber = "";
                    // The account is the debit code when one is present, otherwise the credit
                    // code. The same test picks the side below, so a row with both codes is posted
                    // as a debit on the debit account.
                    if (!string.IsNullOrEmpty(PublicFuction.CNullToStr(dr["DebitCode"])))
                    {
                        accountNumber = PublicFuction.CNullToStr(dr["DebitCode"]);
                    }
                    else
                    {
                        accountNumber = PublicFuction.CNullToStr(dr["CreditCode"]);
                    }

                    // The shared PrecinctID field is overwritten for each row, so after the loop
                    // it holds the last row's precinct. The company number and voucher type stored
                    // on each entry are looked up per precinct.
                    PrecinctID = PublicFuction.CNullToStr(dr["PrecinctID"]);
                    WyglClass.WSWSVoucher.WSWSVoucher dw = new WyglClass.WSWSVoucher.WSWSVoucher();
                    dw.companyNumber = GetSetInfoForPrecinct(PrecinctID, "company");
                    dw.bookedDate = VoucherDate;
                    dw.bizDate = BizDate;
                    dw.periodYear = periodYear;
                    dw.periodNumber = periodNumber;
                    dw.voucherType = GetSetInfoForPrecinct(PrecinctID, "voucher_type");
                    dw.voucherNumber = VoucherNo;
                    dw.entrySeq = i + 1;
                    dw.voucherAbstract = Remark;
                    dw.accountNumber = accountNumber;
                    dw.currencyNumber = "BB01";
                    dw.originalAmount = Balance;
                    // entryDC encodes the side: 1 puts the amount in debitAmount, and -1 puts it
                    // in creditAmount. The other amount is zero. For example, Balance 150 with
                    // DebitCode set gives entryDC 1, debitAmount 150 and creditAmount 0.
                    if (DebitCode.Length > 0)
                    {
                        dw.entryDC = 1;
                        dw.debitAmount = Balance;
                        dw.creditAmount = 0;
                    }
                    else
                    {
                        dw.entryDC = -1;
                        dw.creditAmount = Balance;
                        dw.debitAmount = 0;
                    }
                    dw.creator = NC_UserName;
                    dw.itemFlag = 0;
                    dw.oppAccountSeq = 0;
                    dw.cashflowAmountOriginal = 0;
                    dw.cashflowAmountLocal = 0;
                    dw.cashflowAmountRpt = 0;
                    dw.cashflowAmountRpt = 0;
                    // AuxiliaryItem is kept as raw comma-separated text and is only split when the
                    // XML is written.
                    dw.asstActName1 = PublicFuction.CNullToStr(dr["AuxiliaryItem"]);

                    lsWSWSVoucher[i] = dw;
                }

                System.Text.Encoding code = Encoding.UTF8;

                string text = string.Empty;
                // The envelope uses SOAP section 5 encoding. importVoucher refers to an array with
                // id1, the array lists one href per entry, and each entry is a separate element
                // with its own id. The session id from the login goes into the SOAP header.
                string header = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
                header = header + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"http://203.0.113.10:6888/ormrpc/services/WSWSVoucher\" xmlns:types=\"http://203.0.113.10:6888/ormrpc/services/WSWSVoucher/encodedTypes\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n";
                header = header + "<soap:Header><ns1:SessionId xmlns:ns1=\"http://login.webservice.bos.kingdee.com\">" + sessionId + "</ns1:SessionId></soap:Header>\n";
                header = header + "<soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><q1:importVoucher xmlns:q1=\"http://webservice.app.gl.fi.eas.kingdee.com\"><voucherCols href=\"#id1\"/><isVerify xsi:type=\"xsd:int\">0</isVerify><isImpCashflow xsi:type=\"xsd:int\">0</isImpCashflow></q1:importVoucher>\n";
                // The arrayType count must match the number of Item references and entry elements
                // written below. All three are derived from the row count.
                header = header + "<soapenc:Array xmlns:q2=\"urn:client.wsvoucher\" id=\"id1\" soapenc:arrayType=\"q2:WSWSVoucher[" + dt.Rows.Count + "]\">\n";

                // Entry i is referenced as #id(i+2), because id1 is taken by the array. For
                // example, three rows give hrefs #id2, #id3 and #id4.
                for (int i = 0; i < lsWSWSVoucher.Length; i++)
                {
                    header = header + "<Item href=\"#id" + (i + 2) + "\"/>";
                }

                header = header + "</soapenc:Array>\n";

                for (int i = 0; i < lsWSWSVoucher.Length; i++)
                {
                    WyglClass.WSWSVoucher.WSWSVoucher dw = lsWSWSVoucher[i];
                    // Splitting the auxiliary text yields one part per assist slot. GetAssistItem
                    // receives the table, the row index, the slot index, the field kind and the
                    // part, and its result is used as the XML for that slot.
                    string[] lscalss = new string[0];
                    if (!string.IsNullOrEmpty(dw.asstActName1))
                    {
                        lscalss = dw.asstActName1.Split(',');
                    }
                    string asstActNames = "";
                    string asstActNumbers = "";
                    string asstActTypes = "";
                    if (lscalss.Length > 0)
                    {
                        // Each part fills one slot for the name, number and type groups. Slots
                        // after the last part, up to eight, are written as nil. For example, "a,b"
                        // fills slots 1 and 2 through GetAssistItem and writes nil elements 3 to 8
                        // in each group. With more than eight parts the padding loop does not run.
                        for (int j = 0; j < lscalss.Length; j++)
                        {
                            asstActNames = asstActNames + GetAssistItem(dt, i, j, "asstActName", lscalss[j]) + "\n";
                            asstActNumbers = asstActNumbers + GetAssistItem(dt, i, j, "asstActNumber", lscalss[j]) + "\n";
                            asstActTypes = asstActTypes + GetAssistItem(dt, i, j, "asstActType", lscalss[j]) + "\n";
                        }
                        for (int j = lscalss.Length; j < 8; j++)
                        {
                            asstActNames = asstActNames + "<asstActName" + (j + 1) + " xsi:nil=\"true\" />";
                            asstActNumbers = asstActNumbers + "<asstActNumber" + (j + 1) + " xsi:nil=\"true\" />";
                            asstActTypes = asstActTypes + "<asstActType" + (j + 1) + " xsi:nil=\"true\" />";
                        }
                    }
                    else
                    {
                        // With no auxiliary text, all eight slots of each group are written as
                        // nil.
                        asstActNames = "<asstActName1 xsi:nil=\"true\" /><asstActName2 xsi:nil=\"true\" /><asstActName3 xsi:nil=\"true\" /><asstActName4 xsi:nil=\"true\" /><asstActName5 xsi:nil=\"true\" /><asstActName6 xsi:nil=\"true\" /><asstActName7 xsi:nil=\"true\" /><asstActName8 xsi:nil=\"true\" />";
                        asstActNumbers = "<asstActNumber1 xsi:nil=\"true\" /><asstActNumber2 xsi:nil=\"true\" /><asstActNumber3 xsi:nil=\"true\" /><asstActNumber4 xsi:nil=\"true\" /><asstActNumber5 xsi:nil=\"true\" /><asstActNumber6 xsi:nil=\"true\" /><asstActNumber7 xsi:nil=\"true\" /><asstActNumber8 xsi:nil=\"true\" />";
                        asstActTypes = "<asstActType1 xsi:nil=\"true\" /><asstActType2 xsi:nil=\"true\" /><asstActType3 xsi:nil=\"true\" /><asstActType4 xsi:nil=\"true\" /><asstActType5 xsi:nil=\"true\" /><asstActType6 xsi:nil=\"true\" /><asstActType7 xsi:nil=\"true\" /><asstActType8 xsi:nil=\"true\" />";
                    }
                    // Prefixes are numbered from i+3 because q1 and q2 are already used by
                    // importVoucher and the array. For example, row index 0 is written as
                    // q3:WSWSVoucher with id2.
                    string qi = "q" + (i + 3);
                    header = header + "<" + qi + ":WSWSVoucher xmlns:" + qi + "=\"urn:client.wsvoucher\" id=\"id" + (i + 2) + "\" xsi:type=\"" + qi + ":WSWSVoucher\">\n";
                    // Text fields go through SecurityElement.Escape, so characters such as < and &
                    // in codes, names or remarks cannot break the XML. Numbers and dates are
                    // inserted as their formatted text.
                    header = header + "<accountNumber>" + System.Security.SecurityElement.Escape(dw.accountNumber) + "</accountNumber>\n";//科目编码                 
                    header = header + asstActNames + "\n";//辅助核算项_名称
                    header = header + asstActNumbers + "\n";//辅助核算项_编码
                    header = header + asstActTypes + "\n";//辅助核算项_类型
                    header = header + "<asstSeq xsi:type=\"xsd:int\">1</asstSeq><attaches xsi:type=\"xsd:int\">0</attaches><auditor xsi:nil=\"true\"/>\n";
                    header = header + "<bizDate xsi:type=\"xsd:string\">" + dw.bizDate + "</bizDate>\n<bizNumber xsi:nil=\"true\"/>";//业务日期
                    header = header + "<bookedDate xsi:type=\"xsd:string\">" + dw.bookedDate + "</bookedDate>\n";//账薄日期
                    header = header + "<cashAsstActName1 xsi:nil=\"true\"/><cashAsstActName2 xsi:nil=\"true\"/><cashAsstActName3 xsi:nil=\"true\"/><cashAsstActName4 xsi:nil=\"true\"/><cashAsstActName5 xsi:nil=\"true\"/><cashAsstActName6 xsi:nil=\"true\"/><cashAsstActName7 xsi:nil=\"true\"/><cashAsstActName8 xsi:nil=\"true\"/>\n";
                    header = header + "<cashAsstActNumber1 xsi:nil=\"true\"/><cashAsstActNumber2 xsi:nil=\"true\"/><cashAsstActNumber3 xsi:nil=\"true\"/><cashAsstActNumber4 xsi:nil=\"true\"/><cashAsstActNumber5 xsi:nil=\"true\"/><cashAsstActNumber6 xsi:nil=\"true\"/><cashAsstActNumber7 xsi:nil=\"true\"/><cashAsstActNumber8 xsi:nil=\"true\"/>\n";
                    header = header + "<cashAsstActType1 xsi:nil=\"true\"/><cashAsstActType2 xsi:nil=\"true\"/><cashAsstActType3 xsi:nil=\"true\"/><cashAsstActType4 xsi:nil=\"true\"/><cashAsstActType5 xsi:nil=\"true\"/><cashAsstActType6 xsi:nil=\"true\"/><cashAsstActType7 xsi:nil=\"true\"/><cashAsstActType8 xsi:nil=\"true\"/>\n";
                    header = header + "<cashflowAmountLocal xsi:type=\"xsd:double\">0</cashflowAmountLocal>\n";
                    header = header + "<cashflowAmountOriginal xsi:type=\"xsd:double\">0</cashflowAmountOriginal>\n";
                    header = header + "<cashflowAmountRpt xsi:type=\"xsd:double\">0</cashflowAmountRpt>\n";
                    header = header + "<companyNumber xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(dw.companyNumber) + "</companyNumber>\n"; //公司编码
                    header = header + "<creator xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(dw.creator) + "</creator>\n"; //制单人
                    header = header + "<creditAmount xsi:type=\"xsd:double\">" + dw.creditAmount + "</creditAmount>\n";
                    header = header + "<currencyNumber xsi:type=\"xsd:string\">" + dw.currencyNumber + "</currencyNumber>\n";
                    header = header + "<cussent xsi:type=\"xsd:int\">0</cussent>\n<customerNumber xsi:nil=\"true\"/>\n";
                    header = header + "<debitAmount xsi:type=\"xsd:double\">" + dw.debitAmount + "</debitAmount>\n";//借方金额
                    header = header + "<description xsi:nil=\"true\">0</description>\n<entryDC xsi:type=\"xsd:int\">" + dw.entryDC + "</entryDC>\n";
                    // entrySeq is taken from the loop index, matching the value stored on the
                    // entry, so entries are numbered 1 to n in row order.
                    header = header + "<entrySeq xsi:type=\"xsd:int\">" + (i + 1) + "</entrySeq>\n<icketNumber xsi:nil=\"true\"/>\n<invoiceNumber xsi:nil=\"true\"/>\n<isCheck xsi:type=\"xsd:boolean\">false</isCheck>\n";
                    header = header + "<itemFlag xsi:type=\"xsd:int\">0</itemFlag>\n<localRate xsi:type=\"xsd:double\">1</localRate>\n<measurement xsi:nil=\"true\"/>\n<oppAccountSeq xsi:type=\"xsd:int\">0</oppAccountSeq>\n";
                    header = header + "<originalAmount xsi:type=\"xsd:double\">" + dw.originalAmount + "</originalAmount>\n";
                    header = header + "<periodNumber xsi:type=\"xsd:int\">" + dw.periodNumber + "</periodNumber>\n";//会计期间（月）
                    header = header + "<periodYear xsi:type=\"xsd:int\">" + dw.periodYear + "</periodYear>\n"; //会计期间（年度）
                    header = header + "<poster xsi:nil=\"true\"/>\n<price xsi:type=\"xsd:double\">0</price>\n<primaryCoef xsi:type=\"xsd:double\">0</primaryCoef>\n<primaryItem xsi:nil=\"true\"/>\n<qty xsi:type=\"xsd:double\">0</qty>\n<settlementNumber xsi:nil=\"true\"/>\n<settlementType xsi:nil=\"true\"/>\n<supplyCoef xsi:type=\"xsd:double\">0</supplyCoef>\n<supplyItem xsi:nil=\"true\"/>\n<tempNumber xsi:nil=\"true\"/>\n<type xsi:nil=\"true\"/>\n";
                    header = header + "<voucherAbstract xsi:nil=\"true\">" + System.Security.SecurityElement.Escape(dw.voucherAbstract) + "</voucherAbstract>\n";//凭证摘要（备注）
                    // voucherType here is the single value looked up at the start and is the same
                    // for every entry. The per-precinct value stored on dw.voucherType is not
                    // written.
                    header = header + "<voucherNumber xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(dw.voucherNumber) + "</voucherNumber>\n<voucherType xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(voucher_type) + "</voucherType>\n";
                    header = header + "</" + qi + ":WSWSVoucher>\n";
                }

                header = header + "</soap:Body></soap:Envelope>";
                // HttpContext.Current supplies the path, so this needs an active HTTP request. The
                // folder is resolved relative to the current request and created if it is missing.
                string _FilePath = System.Web.HttpContext.Current.Server.MapPath("../InterfaceFile/Send/");
                string _xmlFileName = "金蝶收入接口请求" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml";
                if (!Directory.Exists(_FilePath))
                {
                    Directory.CreateDirectory(_FilePath);
                }
                // Loading the text into an XmlDocument checks that it is well-formed before
                // anything is sent; a malformed envelope throws here and comes back as error text.
                // The file name has a timestamp with second precision, so two sends within the
                // same second save to the same file.
                XmlDocument xSend = new XmlDocument();
                xSend.InnerXml = header;
                xSend.Save(_FilePath + _xmlFileName);
                InsertSystemLog("金蝶收入接口请求:打开网站目录下/InterfaceFile/Send/路径，查看发送的xml");

                // The endpoint URL is parameter 1 of type 30320004. If that row is missing, the
                // URL stays empty, and creating the request throws into the catch.
                string header_paramvalue = "";
                string sql_header_paramvalue = @" SELECT ParamValue FROM dbo.System_ParamValue WITH(nolock) WHERE ParamTypeID='30320004' AND ParamValueID =1 ";
                DataTable dTheader_paramvalue = new DataTable();
                BelleRia.DataSource.Query(sql_header_paramvalue, null, dTheader_paramvalue);
                if (dTheader_paramvalue.Rows.Count > 0)
                {
                    header_paramvalue = PublicFuction.CNullToStr(dTheader_paramvalue.Rows[0][0]);
                }
                // The envelope string is posted as built, not the reserialised document.
                Stream s = PostXmlGetData(header, header_paramvalue, "soap");
                if (s != null)
                {
                    XmlDocument doc = new XmlDocument();
                    // With XmlResolver set to null, the response is parsed without fetching any
                    // external DTD or entity it refers to.
                    doc.XmlResolver = null;
                    doc.Load(s);
                    String xml = doc.InnerXml;
                    InsertSystemLog("金蝶收入接口返回:" + xml);

                    XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
                    xmlns.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");

                    string resultDescription = "";
                    string ResultCode = "";

                    XmlNode Envelope = doc.SelectSingleNode("soapenv:Envelope", xmlns);
                    // 0000 is the only result code treated as success. In that case an empty
                    // string goes back to CheckVoucher_WH, which then marks the batch exported.
                    // Any other code returns the response's description text.
                    string importVoucherResponse = GetNodeValueFromParentNodeForBoke(Envelope, out ResultCode);
                    if (ResultCode == "0000")
                    {
                        return "";
                    }
                    ret = importVoucherResponse;
                }
                else
                {
                    // A null stream means the status was not 200 and no exception was raised.
                    ret = "未获取到返回信息！";
                    return ret;
                }
                #endregion
            }
            catch (Exception er)
            {
                // Every exception becomes the returned text. CheckVoucher_WH therefore sees it as
                // a failed send and leaves the batch unmarked.
                ret = er.ToString();
            }

            return ret;
        }

        /// <summary>
        /// Walks from Envelope to each child (Body), each grandchild (the response element) and
        /// each great-grandchild (the return element). From the return's first child it reads child
        /// 4 as the result code and child 5 as the description. If there are several matches, the
        /// last one visited wins. A null parent gives two empty strings. A response with fewer
        /// children throws, and WSWSVoucher catches that.
        /// </summary>
        private string GetNodeValueFromParentNodeForBoke(XmlNode parentNode, out string ResultCode)
        {
            string xmlStr = "";
            string Code = "";
            if (parentNode != null)
            {
                foreach (XmlNode bodys in parentNode.ChildNodes)
                {
                    foreach (XmlNode responses in bodys.ChildNodes)
                    {
                        foreach (XmlNode returns in responses.ChildNodes)
                        {
                            xmlStr = returns.ChildNodes[0].ChildNodes[5].InnerText;
                            Code = returns.ChildNodes[0].ChildNodes[4].InnerText;
                        }
                    }
                }
            }
            ResultCode = Code;
            return xmlStr;
        }

        /// <summary>
        /// 撤销审核、审核、制单
        /// </summary>
        /// <param name="voucherID"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public ReturnCode CheckVoucher_WH(long voucherID, int type,int VoucherType)
        {
            // All statements for the chosen action go into one SQL batch, run by a single Execute
            // call at the end with the shared @VoucherID parameter. The voucher-creation branch
            // can return early without running any SQL.
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);
            StringBuilder sbSql = new StringBuilder();

            // Undoing an audit deletes the batch and both detail tables. It then resets
            // VoucherBatchID to 0 on the source rows so they can join a new batch: payments for
            // the receivable and receipt types, customer charge details for the pay type. Other
            // voucher types only delete.
            if (type == 0)    //撤销审核
            {
                sbSql.AppendLine("DELETE FROM Wygl_Charge_VoucherBatch_HX WHERE ID = @VoucherID");
                sbSql.AppendLine("DELETE FROM Wygl_Charge_VoucherDetail_HX WHERE  VoucherID = @VoucherID");
                sbSql.AppendLine("DELETE FROM Wygl_Charge_VoucherDetail WHERE VoucherID = @VoucherID");
                if (VoucherType == (int)CreditType.ChargeYSV || VoucherType == (int)CreditType.ChargeSKV)
                {
                    sbSql.AppendLine("UPDATE dbo.Wygl_Charge_ChargePayment SET VoucherBatchID=0 WHERE VoucherBatchID=@VoucherID");
                }
                else if (VoucherType == (int)CreditType.PayV)
                {
                    sbSql.AppendLine("UPDATE dbo.Wygl_Charge_CustomerChargeDetail SET VoucherBatchID=0 WHERE VoucherBatchID=@VoucherID");
                }
            }
            else if (type == 1)     //审核
            {
                // Auditing stamps the current user. The user's record code is read from
                // System_Users in the same batch, so it stays null if that user row is missing.
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                paramList.addParameter("@UserName", SqlDbType.VarChar, 100, BelleRia.Ado.SystemUsers.UserName);

                sbSql.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                sbSql.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                sbSql.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsCheck=1,CheckUserID=@UserID,CheckUserCode=@RecordCode,CheckUserName=@UserName,CheckDate=GETDATE() WHERE ID = @VoucherID");
            }
            else if (type == 2)     //撤销制单
            {
                // Undoing voucher creation clears both the audit stamp and the voucher stamp but
                // leaves IsExport and IsEasVoucher as they are.
                sbSql.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsCheck=0,CheckUserID=null,CheckUserCode=null,CheckUserName=null,CheckDate=null,VoucherUserID=null,VoucherUserCode=null,VoucherUserName=null,VoucherDate=null WHERE ID = @VoucherID");
            }
            else       //制单
            {
                // The batch is sent first. It is marked exported and stamped with the user only
                // when the send returns an empty string. On failure the error text comes back as
                // Code -100 and no SQL runs, so the local state is unchanged.
                string retvalue = WSWSVoucher(voucherID, VoucherType);
                if (retvalue == "")
                {
                    paramList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                    paramList.addParameter("@UserName", SqlDbType.VarChar, 100, BelleRia.Ado.SystemUsers.UserName);

                    sbSql.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                    sbSql.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                    sbSql.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsExport=1,IsEasVoucher=1,VoucherUserID=@UserID,VoucherUserCode=@RecordCode,VoucherUserName=@UserName,VoucherDate=GETDATE() WHERE ID = @VoucherID");
                }
                else
                {
                    ReturnCode rcTemp = new ReturnCode();
                    rcTemp.Code = -100;
                    rcTemp.Summary = retvalue;
                    return rcTemp;
                }
            }
            //返回成功
            return BelleRia.DataSource.Execute(sbSql.ToString(), paramList);
        }

        /// <summary>
        /// 制单
        /// </summary>
        /// <param name="voucherID"></param>
        /// <returns></returns>
        public string WSWSVoucher(long voucherID,int VoucherType)
        {
            // This default is returned when the procedure yields no rows. Only the row count
            // decides whether a send is attempted.
            string result = "发送失败";
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@VoucherBatchID", SqlDbType.BigInt, 0, voucherID);
            paramList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);

            DataTable dTable = new DataTable();
            // The procedure receives the batch ID and the current user. It returns the entry rows
            // with the columns WSWSVoucher(DataTable,int) reads, such as VoucherDate, VoucherNo,
            // DebitCode, CreditCode, Balance, NC_UserName, PrecinctID and AuxiliaryItem.
            ReturnCode rc = BelleRia.DataSource.RunProc("Charge_UFIDA_ExportWHDataForWyglToXML", paramList, dTable);
            if (dTable.Rows.Count > 0)
            {
                result = WSWSVoucher(dTable, VoucherType);
            }
            return result;
        }

        #endregion

        #region 财务接口
        /// <summary>
        /// 制单
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public ReturnCode DoVoucher_WH(Hashtable ht)
        {
            BelleRia.Ado.SystemParamValue cspv = new BelleRia.Ado.SystemParamValue();

            // The FinanceAnalyse value picks the report procedure. Cash flow passes closing-day
            // dates, charge sum passes calculation dates, and the balance report passes both. Each
            // test is a separate if, so only the matching branch sets functionName and adds its
            // date parameters.
            int VoucherType = PublicFuction.CNullToInt(PublicFuction.CNullToInt(ht["VoucherType"]));
            string functionName = "";

            ParameterList paramList = new ParameterList();
            paramList.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            paramList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            if (VoucherType == (int)ChargeEnums.FinanceAnalyse.CashFlow)
            {
                paramList.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
                paramList.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));
               
                functionName = "Charge_UFIDA_ChargePaid_WH";
            }
            if (VoucherType == (int)ChargeEnums.FinanceAnalyse.ChargeSum)
            {
                paramList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
                paramList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
               
                functionName = "Charge_K3_ChargeSum_WH";
            }
            if (VoucherType == (int)ChargeEnums.FinanceAnalyse.FinanceBalance)
            {
                paramList.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
                paramList.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));

                paramList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
                paramList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
          
                functionName = "Charge_K3_Imbalance_WH";
            }
            DataSet ds = new DataSet();
            // The procedure runs without a result table, so only its ReturnCode reaches the
            // caller.
            ReturnCode rc = BelleRia.DataSource.RunProc(functionName, paramList);

            return rc;
        }
        #endregion

        #region 制单
        /// <summary>
        /// Runs Charge_UFIDA_ChargePaid_WH, the same procedure as the cash-flow branch above, with
        /// a different parameter set. It passes the precinct, the payment and calculation date
        /// ranges, and the charge-type, item-class, square-type, bank and charge-item filters from
        /// ht. It adds the raw paramString and the current user. Only the ReturnCode comes back.
        /// </summary>
        public ReturnCode DoVoucher_WH(Hashtable ht, string paramString)
        {
            BelleRia.Ado.SystemParamValue cspv = new BelleRia.Ado.SystemParamValue();
            int VoucherType = PublicFuction.CNullToInt(cspv.getParamValue("30320004", "6"));

            ParameterList paramList = new ParameterList();
            paramList.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            paramList.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            paramList.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            paramList.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            paramList.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            paramList.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            paramList.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            paramList.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            paramList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            paramList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));

            paramList.addParameter("@ParamString", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(paramString));
            paramList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);

            DataSet ds = new DataSet();
            ReturnCode rc = BelleRia.DataSource.RunProc("Charge_UFIDA_ChargePaid_WH", paramList);

            return rc;
        }

        #endregion



    }
}
