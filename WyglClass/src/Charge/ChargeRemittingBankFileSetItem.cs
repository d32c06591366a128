/*
 * Holds one bank's collection file layout: the detail and total file names, their line templates,
 * the file type and parallel '|'-delimited column lists. The (PrecinctID, BankID) constructor
 * loads the first matching row through ChargeRemittingBankFileSet.QueryFileSet and falls back to
 * built-in defaults when none is found. The parameterless constructor uses the defaults directly.
 * GetRemittingFile then builds the server path of the detail or total file for a batch from these
 * names.
 */
using System.Data;
using System.Data.SqlClient;
using BelleRia;

/// <summary>
/// ChargeRemittingBankFileSetItem 的摘要说明
/// </summary>
namespace WyglClass.Charge
{
    /// <summary>
    /// 托收银行标准文件设置Item
    /// </summary>
    public class ChargeRemittingBankFileSetItem
    {


        /// <summary>
        /// The integer values match the FileStyle argument of GetRemittingFile. That method tests
        /// only for Detail (0), so every other value, Total included, selects the total file.
        /// </summary>
        public enum RemittingFileStyle
        {
            //托收文件类型
            Detail = 0,//明细
            Total = 1//合计
        }

        private string _DetailFileName;
        /// <summary>
        /// 明细文件名称
        /// </summary>
        public string DetailFileName
        {
            get { return _DetailFileName; }
            set { _DetailFileName = value; }
        }
        private string _DetailFileStyle;
        /// <summary>
        /// 明细文件格式
        /// </summary>
        public string DetailFileStyle
        {
            get { return _DetailFileStyle; }
            set { _DetailFileStyle = value; }
        }
        private string _TotalFileName;
        /// <summary>
        /// 合计文件名称
        /// </summary>
        public string TotalFileName
        {
            get { return _TotalFileName; }
            set { _TotalFileName = value; }
        }

        private string _TotalFileStyle;
        /// <summary>
        /// 合计文件格式
        /// </summary>
        public string TotalFileStyle
        {
            get { return _TotalFileStyle; }
            set { _TotalFileStyle = value; }
        }
        private string _FieldNameList;
        public string FieldNameList
        {
            get { return _FieldNameList; }
            set { _FieldNameList = value; }
        }
        private string _FieldTypeList;
        public string FieldTypeList
        {
            get { return _FieldTypeList; }
            set { _FieldTypeList = value; }
        }
        private string _FieldLengthList;
        public string FieldLengthList
        {
            get { return _FieldLengthList; }
            set { _FieldLengthList = value; }
        }
        private string _FieldDecimalList;
        public string FieldDecimalList
        {
            get { return _FieldDecimalList; }
            set { _FieldDecimalList = value; }
        }
        private string _FieldValueList;
        public string FieldValueList
        {
            get { return _FieldValueList; }
            set { _FieldValueList = value; }
        }

        /// <summary>
        /// _BankID and _PrecinctID are set only when a stored row is found; with the defaults they
        /// stay 0, and no property exposes them.
        /// </summary>
        private int _BankID;
        private int _PrecinctID;
        private string _FileType;
        /// <summary>
        /// 文件类型
        /// <para>txt：文本文件</para>
        /// <para>xls：Excel文件</para>
        /// </summary>
        public string FileType
        {
            get { return _FileType; }
            set { _FileType = value; }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public ChargeRemittingBankFileSetItem()
        {
            SetDefaultBankFile();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="PrecinctID">楼栋房ID</param>
        /// <param name="BankID">银行编号</param>
        public ChargeRemittingBankFileSetItem(int PrecinctID, int BankID)
        {
            DataTable dt = new DataTable();
            // QueryFileSet treats its first argument as a house ID, resolves the precinct itself,
            // and throws on a data-layer failure, so this constructor can throw. When several rows
            // match, only the first is used.
            dt = new ChargeRemittingBankFileSet().QueryFileSet(PrecinctID, BankID);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Columns are read with ToString, so a database null becomes an empty string
                // rather than falling back to the default value.
                _DetailFileName = dt.Rows[0]["DetailFileName"].ToString();
                _DetailFileStyle = dt.Rows[0]["DetailFileStyle"].ToString();
                _TotalFileName = dt.Rows[0]["TotalFileName"].ToString();
                _TotalFileStyle = dt.Rows[0]["TotalFileStyle"].ToString();
                _FileType = dt.Rows[0]["FileType"].ToString();
                _FieldNameList = dt.Rows[0]["FieldNameList"].ToString();
                _FieldTypeList = dt.Rows[0]["FieldTypeList"].ToString();
                _FieldLengthList = dt.Rows[0]["FieldLengthList"].ToString();
                _FieldDecimalList = dt.Rows[0]["FieldDecimalList"].ToString();
                _FieldValueList = dt.Rows[0]["FieldValueList"].ToString();
                this._PrecinctID = PrecinctID;
                this._BankID = BankID;
            }
            else
            {
                // No stored setting exists for this house and bank, so the built-in layout is
                // used, the same as with the parameterless constructor.
                SetDefaultBankFile();
            }
        }
        /// <summary>
        /// 设置默认的托收银行标准文件内容
        /// </summary>
        private void SetDefaultBankFile()
        {
            // Built-in layout. Each Field*List holds four '|'-terminated entries aligned by
            // position. For example, the fourth column is type N, length 20, with 4 decimals,
            // filled from the {应收金额} placeholder that DetailFileStyle also uses. Because of the
            // trailing '|', a plain Split on '|' would also yield an empty last element.
            _DetailFileName = "15010047.dat";
            _DetailFileStyle = "{银行卡号}|{应收金额}|";
            _TotalFileName = "15010047.tot";
            _TotalFileStyle = "15010033 |{汇总记录}|{汇总金额}|";
            _FileType = "txt";
            _FieldNameList = "单元编号|开户名称|银行账号|划账金额|";
            _FieldTypeList = "C|C|C|N|";
            _FieldLengthList = "100|30|19|20|";
            _FieldDecimalList = "0|0|0|4|";
            _FieldValueList = "{客户房号}|{开户姓名}|{银行卡号}|{应收金额}|";

        }

        /// <summary>
        /// 获取托收文件
        /// </summary>
        /// <param name="FileStyle">托收文件类型</param>
        /// <param name="BankID">银行编号</param>
        /// <param name="HouseID">楼栋房ID</param>
        /// <param name="RemittingBankBeginDate">托收批次日期</param>
        /// <returns></returns>
        public string GetRemittingFile(int FileStyle, int BankID, int HouseID, string RemittingBankBeginDate)
        {
            //托收文件路径
            string RemittingBankFilePath = System.Web.HttpContext.Current.Server.MapPath("~") + @"\upload\file\RemittingBank\" + RemittingBankBeginDate + "_" + HouseID.ToString() + @"\";
            // The folder is the application root plus upload\file\RemittingBank\<batch
            // date>_<HouseID>\, so each batch date and house gets its own folder. For example,
            // HouseID 12 and date D give ...\RemittingBank\D_12\ followed by the chosen file name.
            // The folder is only named here, not created.
            string RemittingBankFile = "";
            if (FileStyle == (int)ChargeRemittingBankFileSetItem.RemittingFileStyle.Detail)
            {
                RemittingBankFile = RemittingBankFilePath + DetailFileName;

            }
            else
            {
                RemittingBankFile = RemittingBankFilePath + TotalFileName;
            }
            return RemittingBankFile;
        }

    }
}
