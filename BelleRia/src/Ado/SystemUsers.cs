/*
 * Handles password rules, forgotten-password verification codes, login lockout counters and
 * staff-record upkeep for the System_Users tables, using the inherited DataSource and Parameters
 * members. A phone reset runs in three calls. SendResetPassWord(Phone) finds the user and texts a
 * new four-digit code, which UserForget stores. SendResetPassWord(Phone, Code) checks that code's
 * age, used flag and error count. SendResetPassWord(Phone, Code, Pass) repeats the check,
 * validates the new password with CheckPass and saves it. CheckPass and UpdatePassWord share a
 * character-class test and then reject any three-character run that IsRegexPwd finds in a set of
 * reference sequences; the rest runs SQL or stored procedures for login lookup, lockout,
 * work-number uniqueness, insert-or-update sync and change history.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Security.Cryptography;
using BelleRia.Base;
namespace BelleRia.Ado
{
    /// <summary>
    /// 用户(员工)表
    /// </summary>
    public partial class SystemUsers : BusinessBase
    {
        #region 密码验证


        /// <summary>
        /// 效验密码
        /// </summary>
        /// <param name="NewPWD">新密码</param>
        /// <returns></returns>
        public ReturnCode CheckPass(string NewPWD)
        {
            // Returns Code 100 and "验证通过" when every rule passes, otherwise -100 with the first
            // failing rule's message; rules run in order: length, allowed characters, class mix,
            // then the sequence rules.
            ReturnCode rc = new ReturnCode();
            // A null NewPWD throws here; a password under 8 characters, such as "Ab1!", fails
            // before any other rule is checked.
            if (NewPWD.Length < 8)
            {
                rc.Code = -100;
                rc.Summary = "密码长度不够";
                return rc;
            }
            // Only these punctuation marks count as special characters; others such as '-', '_',
            // '.' or a space fall to the else branch below.
            char[] cl = new char[] { '`', '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '<', '>', '?', ':', '"', '{', '}' };
            // IsNum is set by uppercase A–Z, IsEn by lowercase a–z, IsNum2 by digits 0–9 and
            // IsSpecialChar by a character listed in cl.
            bool IsNum = false;
            bool IsEn = false;
            bool IsNum2 = false;
            bool IsSpecialChar = false;
            for (int i = 0; i < NewPWD.Length; i++)
            {
                // Reset for every character so the else branch knows whether this particular
                // character was one of cl.
                bool iscl = false;
                for (int j = 0; j < cl.Length; j++)
                {
                    if (NewPWD[i] == cl[j])
                    {
                        IsSpecialChar = true;
                        iscl = true;
                        break;
                    }
                }
                // Character codes 65–90 are 'A'–'Z', 97–122 are 'a'–'z' and 48–57 are '0'–'9'.
                if (NewPWD[i] >= 65 && NewPWD[i] <= 90)
                {
                    IsNum = true;
                }
                else if (NewPWD[i] >= 97 && NewPWD[i] <= 122)
                {
                    IsEn = true;
                }
                else if (NewPWD[i] >= 48 && NewPWD[i] <= 57)
                {
                    IsNum2 = true;
                }
                else
                {
                    // A character that is not a letter or digit is rejected unless the parameter
                    // reads "1" and the character is in cl; with any other parameter value even
                    // '!' fails, so only letters and digits are allowed.
                    if ((new SystemParamValue().getParamValue("90100510", "95") != "1") || (new SystemParamValue().getParamValue("90100510", "95") == "1" && !iscl))
                    {
                        rc.Code = -100;
                        rc.Summary = "密码包含非法字符";
                        return rc;
                    }
                }
            }
            // With the parameter at "1" all four classes are needed: "Kd7!mQ2p" scores 1+1+1+1=4
            // and passes, while "kd7!mq2p" has no uppercase letter, scores 3 and fails.
            if (new SystemParamValue().getParamValue("90100510", "95") == "1")
            {
                if (Convert.ToInt32(IsSpecialChar) + Convert.ToInt32(IsNum) + Convert.ToInt32(IsEn) + Convert.ToInt32(IsNum2) < 4)
                {
                    rc.Code = -100;
                    rc.Summary = "密码应是大写字母、小写字母、数字与特殊字符的组合";
                    return rc;
                }
            }
            else
            {
                // Otherwise at least one letter of either case and at least one digit are
                // required: "kdmqpzxw" fails, "kdmqpzx7" passes this step.
                if (((IsNum == false && IsEn == false) || (IsNum2 == false)))
                {
                    rc.Code = -100;
                    rc.Summary = "密码应是字母与数字的组合";
                    return rc;
                }
            }

            //数字规则
            string num = "1234567890";
            // Each sequence rule rejects a password holding any three characters that appear in a
            // row, forwards or backwards and ignoring case, in the reference string; "Kd321!mQ"
            // fails here because "321" is "123" reversed.
            if (IsRegexPwd(NewPWD, num))
            {
                return new ReturnCode { Code = -100, Summary = "不得设置连续的数字" };
            }

            //英文规则
            string english = "abcdefghijklmnopqrstuvwxyz";
            // Runs of three letters are caught in either direction, so "xyz" and "cba" both fail.
            if (IsRegexPwd(NewPWD, english))
            {
                return new ReturnCode { Code = -100, Summary = "不得设置连续的英文字母" };
            }

            //公司规则
            string company1 = "contoso";
            string company2 = "elralor";
            // The two fixed words are checked the same way, so any three-letter run from either
            // one, in either direction, fails.
            if (IsRegexPwd(NewPWD, company1) || IsRegexPwd(NewPWD, company2))
            {
                return new ReturnCode { Code = -100, Summary = "不得设置公司相关英文字母" };
            }

            //键盘规则
            string key1 = "qwertyuiop";
            string key2 = "asdfghjkl";
            string key3 = "zxcvbnm";
            string key4 = "qaz";
            string key5 = "wsx";
            string key6 = "edc";
            string key7 = "rfv";
            string key8 = "tgb";
            string key9 = "yhn";
            string key10 = "ujm";
            string key11 = "147";
            string key12 = "258";
            string key13 = "369";
            // Each keyboard string is also tested reversed, so "Zxc" from the bottom row or "lkj"
            // from the middle row fails, as do the digit triples 147, 258 and 369 in either
            // direction.
            if (IsRegexPwd(NewPWD, key1)
                || IsRegexPwd(NewPWD, key2)
                || IsRegexPwd(NewPWD, key3)
                || IsRegexPwd(NewPWD, key4)
                || IsRegexPwd(NewPWD, key5)
                || IsRegexPwd(NewPWD, key6)
                || IsRegexPwd(NewPWD, key7)
                || IsRegexPwd(NewPWD, key8)
                || IsRegexPwd(NewPWD, key9)
                || IsRegexPwd(NewPWD, key10)
                || IsRegexPwd(NewPWD, key11)
                || IsRegexPwd(NewPWD, key12)
                || IsRegexPwd(NewPWD, key13)
                )
            {
                return new ReturnCode { Code = -100, Summary = "不得设置连续的键盘字符" };
            }

            // Reached only after every rule above has passed.
            rc.Code = 100;
            rc.Summary = "验证通过";
            return rc;
        }

        /// <summary>
        /// Returns true when three consecutive characters of str1 equal three consecutive
        /// characters of str2, or of str2 reversed, after both are lowercased; for "Pass1qwe" and
        /// "qwertyuiop" the match is at i=5, j=0 ("qwe"). A string shorter than three characters
        /// never matches.
        /// </summary>
        private bool IsRegexPwd(string str1, string str2)
        {
            // Lowercasing both sides lets "QWE" match the same runs as "qwe".
            str1 = str1.ToLower();
            str2 = str2.ToLower();

            //顺序
            for (int i = 0; i < str1.Length; i++)
            {
                for (int j = 0; j < str2.Length; j++)
                {
                    if (str1[i] == str2[j])
                    {
                        // Each look-ahead checks bounds on both strings first, so a match near the
                        // end of either string cannot read past it.
                        if (i + 1 < str1.Length && j + 1 < str2.Length && str1[i + 1] == str2[j + 1])
                        {
                            if (i + 2 < str1.Length && j + 2 < str2.Length && str1[i + 2] == str2[j + 2])
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            //倒叙
            str2 = Recersal2(str2);
            // The second scan uses the reversed reference, which catches descending runs such as
            // "987" or "lkj".
            for (int i = 0; i < str1.Length; i++)
            {
                for (int j = 0; j < str2.Length; j++)
                {
                    if (str1[i] == str2[j])
                    {
                        if (i + 1 < str1.Length && j + 1 < str2.Length && str1[i + 1] == str2[j + 1])
                        {
                            if (i + 2 < str1.Length && j + 2 < str2.Length && str1[i + 2] == str2[j + 2])
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // No three-character run matched in either direction.
            return false;
        }

        /// <summary>
        /// Returns the characters of input in reverse order, so "abc" becomes "cba".
        /// </summary>
        private string Recersal2(string input)
        {
            char[] chs = input.ToCharArray();
            Array.Reverse(chs);
            string result = new string(chs);
            return result;
        }


        #endregion

        #region 忘记密码获取验证码

        /// <summary>
        /// 修改密码用手机号码
        /// </summary>
        /// <param name="Phone"></param>
        /// <param name="Code"></param>
        /// <param name="Pass"></param>
        /// <returns></returns>
        public ReturnCode SendResetPassWord(string Phone, string Code, string Pass)
        {
            // The private overload fills User with the looked-up row; User is read only after that
            // overload reports success.
            DataRow User = null;
            ReturnCode rc = SendResetPassWord(Phone, Code, ref User);
            if (rc.Code < 0)
            {
                return rc;
            }
            // Pass is used as sent when Util.Decode returns null or empty, otherwise the decoded
            // text is used.
            string NewPWD = (string.IsNullOrEmpty(Util.Decode(Pass))) ? Pass : Util.Decode(Pass);
            // The code is checked before the new password, so a wrong or expired code is reported
            // even if the password would also fail.
            rc = CheckPass(NewPWD);
            if (rc.Code < 0)
            {
                return rc;
            }
            // The user resets their own password, so the same UserID is passed as both the target
            // and the operator.
            long UserID = PublicFuction.CNullToInt64(User["UserID"]);
            rc = UpdatePassword(UserID, NewPWD, DateTime.Now, 1, UserID);
            //日志
            new SystemOperationLog().add(UserID.ToString(), string.Format("通过手机{0}重设密码", Phone), System.Web.HttpContext.Current.Request.UserHostAddress);
            // Returns the UpdatePassword result; the log entry is written whatever that result is.
            return rc;
        }

        /// <summary>
        /// 验证校验码是否有效
        /// </summary>
        /// <param name="Phone"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        public ReturnCode SendResetPassWord(string Phone, string Code)
        {
            // Checks a code without changing the password; the looked-up row is discarded.
            DataRow User = null;
            return SendResetPassWord(Phone, Code, ref User);
        }

        /// <summary>
        /// Looks up the user by phone through GetUser, then looks for a permission row holding
        /// exactly this code; a negative Code from any step is returned as it is.
        /// </summary>
        private ReturnCode SendResetPassWord(string Phone, string Code, ref DataRow User)
        {
            ReturnCode rc = GetUser(Phone, ref User);
            if (rc.Code < 0)
            {
                return rc;
            }

            // A row comes back only when the stored CheckCode equals Code for this user, so no row
            // means the code is wrong.
            string sql = "Select A.UserID,P.CheckCodeTime,P.CheckCodeRun,P.CheckCodeError From System_Users A  WITH(NOLOCK) \nInner Join System_UserPermission P  WITH(NOLOCK) On A.UserID=P.UserID \nWhere A.UserID=@UserID And P.CheckCode=@Code ";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(User["UserID"]));
            pl.addParameter("@Code", System.Data.SqlDbType.VarChar, 10, Code);
            rc = DataSource.Query(sql, pl, dt);
            if (rc.Code < 0)
            {
                return rc;
            }
            // When the row exists the checks run in order: expiry, used flag, error count; if none
            // applies, the successful query result in rc is returned and the code counts as valid.
            if (dt.Rows.Count > 0)
            {
                // A code expires one hour after CheckCodeTime: one stored at 10:00 fails from just
                // after 11:00.
                if (PublicFuction.CNullToDate(dt.Rows[0]["CheckCodeTime"]).AddHours(1) < DateTime.Now)
                {
                    rc.Code = -999;
                    rc.Summary = "校验码已经失效";
                }
                else if (PublicFuction.CNullToInt(dt.Rows[0]["CheckCodeRun"]) == 1)
                {
                    // A CheckCodeRun value of 1 also makes the code unusable.
                    rc.Code = -999;
                    rc.Summary = "校验码已经失效！";
                }
                // A code that was guessed at five times no longer works; a new one has to be sent.
                else if (PublicFuction.CNullToInt(dt.Rows[0]["CheckCodeError"]) >= 5)
                {
                    rc.Code = -999;
                    rc.Summary = "校验码已经失效！";
                }
            }
            else
            {
                // Each wrong code counts against the code sent last.
                DataSource.Execute("Update System_UserPermission Set CheckCodeError=IsNull(CheckCodeError,0)+1 Where UserID=@UserID", pl);
                // -100 marks a wrong code, while -999 marks a matching code that has expired, been
                // used or been guessed at too often; the Execute result above is not checked.
                rc.Code = -100;
                rc.Summary = "校验码错误";
            }
            return rc;
        }

        /// <summary>
        /// 发送TOKEN
        /// </summary>
        /// <param name="Phone"></param>
        /// <returns></returns>
        public ReturnCode SendResetPassWord(string Phone)
        {
            // Finds the user by phone and passes the row to SendPhone, which creates, stores and
            // texts a new code.
            DataRow User = null;
            ReturnCode rc = GetUser(Phone, ref User);
            if (rc.Code < 0)
            {
                return rc;
            }
            return SendPhone(User);
        }
        /// <summary>
        /// Fills {SysTitle} and {CompanyName} from SystemCompany, then returns what
        /// PublicFunction.DR2Report produces from the user row and that text.
        /// </summary>
        private string Format(DataRow dr, string str)
        {
            SystemCompany sc = new SystemCompany();
            return PublicFunction.DR2Report(dr, str.Replace("{SysTitle}", sc.SysTitle).Replace("{CompanyName}", sc.CompanyName));
        }

        /// <summary>
        /// Four random bytes from RNGCryptoServiceProvider form an unsigned 32-bit number, taken
        /// modulo 10000 and left-padded with zeros, so the code always has four digits; 4294967295
        /// gives "7295" and 42 gives "0042".
        /// </summary>
        private static string CreateCheckCode()
        {
            byte[] bytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return (BitConverter.ToUInt32(bytes, 0) % 10000).ToString().PadLeft(4, '0');
        }

        /// <summary>
        /// Builds and sends a password-reset link by e-mail; a blank Email on the row returns -1
        /// without sending anything.
        /// </summary>
        private ReturnCode SendMail(DataRow dr)
        {
            ReturnCode rc = new ReturnCode();
            string email = dr["Email"].ToString();
            if (string.IsNullOrEmpty(email.Trim()))
            {
                rc.Code = -1;
                rc.Summary = string.Format("{0}没有登记邮箱地址！", dr["UserName"].ToString());
                return rc;
            }
            SystemCompany sc = new SystemCompany();
            //生成邮件
            string Subject = string.Format("重新设置【{0}】登录密码", sc.SysTitle);
            // The new code is encrypted and then MD5-hashed to lowercase hex for the ac value;
            // only that hash appears in the link, and this method does not store the code.
            string Code = CreateCheckCode();
            Code = PublicFuction.Encrypt(Code);
            string ac = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(Code, "MD5").ToLower();
            // Removing "CallData.aspx" from the current request URL makes the page's folder the
            // base, so ".../CallData.aspx" becomes
            // ".../system/PassWordReset.aspx?email=...&ac=...".
            string Url = System.Web.HttpContext.Current.Request.Url.ToString().Replace("CallData.aspx", "") + "system/PassWordReset.aspx?email=" + email + "&ac=" + ac;
            string Body = "复制以下地址到浏览器地址中重置密码," + Url;
            //以用户的信息替换掉变量字符
            SystemParamValue spv = new SystemParamValue();
            // When the template parameter row exists, its ParamValue replaces the subject and its
            // ParamText the body, so the default link text above is dropped.
            DataTable dtemail = spv.query(" And A.ParamTypeID='901001' And A.ParamValueID=22 ");
            if (dtemail.Rows.Count > 0)
            {
                DataRow drv = dtemail.Rows[0];
                Subject = Format(dr, drv["ParamValue"].ToString().Replace("{SysTitle}", sc.SysTitle).Replace("{CompanyName}", sc.CompanyName));
                Body = Format(dr, drv["ParamText"].ToString().Replace("{SysTitle}", sc.SysTitle).Replace("{CompanyName}", sc.CompanyName));
            }

            //发送邮件
            BelleRia.Tools.Mail objMail = new BelleRia.Tools.Mail();
            // The mail component's result is returned as it is.
            rc = objMail.SendMail(email, Subject, Body);
            return rc;
        }

        /// <summary>
        /// Checks the phone, creates a code, builds the message, stores the code and then sends it;
        /// if storing fails, no message is sent.
        /// </summary>
        private ReturnCode SendPhone(DataRow dr)
        {
            ReturnCode rc = new ReturnCode();
            string Phone = dr["MobilePhone"].ToString();
            if (string.IsNullOrEmpty(Phone.Trim()))
            {
                rc.Code = -1;
                rc.Summary = string.Format("{0}没有登记手机号码！", dr["UserName"].ToString());
                return rc;
            }
            SystemCompany sc = new SystemCompany();
            string Code = CreateCheckCode();
            // Default text puts SysTitle in {0} and the code in {1}.
            string Body = string.Format("校验码：{1},重新设置【{0}】登录密码", sc.SysTitle, Code);
            //以用户的信息替换掉变量字符
            SystemParamValue spv = new SystemParamValue();
            DataTable dtphone = spv.query(" And A.ParamTypeID='901001' And A.ParamValueID=23 ");
            if (dtphone.Rows.Count > 0)
            {
                DataRow drv = dtphone.Rows[0];
                // A template row replaces the default text; {Code} and {MobilePhone} are filled
                // here, and Format fills the company placeholders and applies the user row.
                Body = Format(dr, drv["ParamValue"].ToString().Replace("{Code}", Code).Replace("{MobilePhone}", Phone));
            }
            // Storing a new code also resets the error count and the code time, which restarts
            // both the one-hour window and the five-try limit.
            rc = UserForget(dr, Code);
            if (rc.Code < 0)
            {
                return rc;
            }
            //发送短信
            SystemSendMobile ssm = new SystemSendMobile();
            rc = ssm.PrepareToSend(Phone, Body);

            // The log records the phone number and send result but writes "****" in place of the
            // code.
            new SystemOperationLog().add(dr["UserID"].ToString(), string.Format("{0}使用忘记密码功能，产生校验码：{1},结果：[{2}]{3}", Phone, "****", rc.Code, rc.Summary), System.Web.HttpContext.Current.Request.UserHostAddress);
            return rc;
        }

        /// <summary>
        /// 记录账号校验码
        /// </summary>
        /// <param name="User"></param>
        /// <param name="CheckCode"></param>
        /// <returns></returns>
        public ReturnCode UserForget(DataRow User, string CheckCode)
        {
            // Writes the code, sets CheckCodeTime to the database's current time and sets
            // CheckCodeError to 0 for the user; CheckCodeRun is left as it is.
            string sql = "Update System_UserPermission Set CheckCode=@CheckCode,CheckCodeTime=GetDate(),CheckCodeError=0 Where UserID=@UserID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(User["UserID"]));
            pl.addParameter("@CheckCode", System.Data.SqlDbType.VarChar, 20, CheckCode);
            return DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// 记录密码错误次数
        /// </summary>
        public int UserLoginError(long UserID)
        {
            // Adds one to LoginError in both System_UserPermission and System_UserAccount and
            // selects the new System_UserPermission count from @LoginError; a NULL count starts at
            // 0, so the first error returns 1.
            string sql = "\r\nDeclare @LoginError int\r\nUpdate System_UserPermission WITH(ROWLOCK) Set LoginError=IsNULL(LoginError,0)+1,@LoginError=IsNULL(LoginError,0)+1 Where UserID=@UserID \r\nUpdate System_UserAccount WITH(ROWLOCK) Set LoginError=IsNULL(LoginError,0)+1 Where UserID=@UserID \r\nSelect @LoginError As LoginError\r\n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, UserID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            // Returns 0 when the query yields no row.
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return 0;
        }

        /// <summary>
        /// 清除密码错误次数，解除锁定
        /// </summary>
        public ReturnCode UserUNLOCK(long UserID)
        {
            // Sets both LoginError counters back to 0; the unlock is logged even when Execute
            // reports a failure, and rc carries the outcome.
            string sql = "\r\nUpdate System_UserPermission WITH(ROWLOCK) Set LoginError=0 Where UserID=@UserID \r\nUpdate System_UserAccount WITH(ROWLOCK) Set LoginError=0 Where UserID=@UserID\r\n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, UserID);
            ReturnCode rc = DataSource.Execute(sql, pl);
            new SystemOperationLog().add(string.Format("解除锁定员工{0}",UserID));
            return rc;
        }

        /// <summary>
        /// 登录获取用户
        /// </summary>
        public DataTable LoginGet(string Condition, ParameterList pl)
        {
            // Condition is appended as written after "A.UserStatus=1", so it must begin with AND
            // or another joiner and bind its values through pl; only active users are returned,
            // each row repeating the CompanyID read from System_Company.
            string sql = "declare @CompanyID varchar(100)\r\nselect @CompanyID =CompanyID from System_Company\r\nSelect @CompanyID CompanyID,\r\nA.UserID,A.AgentID,A.Account,\r\nA.UserName,A.Password,\r\nA.ValidityDate, \r\nA.DepartmentID,\r\nA.CertificateName,\r\nA.UserStatus,\r\nB.ManageDepartmentsID ,\r\nA.ChargePwdDate,\r\nA.UnderLings,\r\nA.SpecialFunction,\r\nB.Skin,\r\nB.LastSkin,\r\nB.DBAccessID,\r\nB.LoginError,\r\nA.AccountForThirdSystem,\r\nA.MobilePhone,\r\nA.Certificatename,\r\nC.DepartmentName,C.AncestorName\r\nFrom System_Users A WITH(NOLOCK)\r\nLeft Join System_UserPermission B WITH(NOLOCK) ON A.UserID=B.UserID \r\nleft join System_Department C WITH(NOLOCK) on A.DepartmentID=C.DepartmentID \r\nWhere A.UserStatus=1 \r\n" + Condition;
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, pl, dt);
            if (rc.Code < 0)
            {
                // A query failure is thrown as an Exception carrying the summary, unlike the other
                // lookups here, which return whatever table they got.
                throw new Exception(rc.Summary);
            }
            return dt;
        }


        /// <summary>
        /// 是否存在工号
        /// </summary>
        /// <param name="WorkNo"></param>
        /// <returns></returns>
        public bool IsWorkNo(string WorkNo)
        {
            // Rows with an empty CertificateName are excluded, so a null or empty WorkNo, bound as
            // "", always gives false; a failed query also gives false.
            string sql = " select top 1 1 from System_Users WITH(NOLOCK) where CertificateName != '' and CertificateName = @WorkNo";
            ParameterList pl = new ParameterList();
            pl.addParameter("@WorkNo", SqlDbType.NVarChar, -1, WorkNo ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            if (dt == null || dt.Rows.Count < 1) return false;
            return true;
        }

        /// <summary>
        /// 是否存在工号(编辑时)
        /// </summary>
        /// <param name="WorkNo"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public bool IsExistsWorkNo(string WorkNo,string UserID)
        {
            // Same check as IsWorkNo but skips the record being edited; UserID is bound as
            // NVarChar and compared with the UserID column.
            string sql = " select top 1 1 from System_Users WITH(NOLOCK) where CertificateName != '' and CertificateName = @WorkNo and UserID <> @UserID \n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@WorkNo", SqlDbType.NVarChar, -1, WorkNo ?? "");
            pl.addParameter("@UserID", SqlDbType.NVarChar, -1, UserID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            if (dt == null || dt.Rows.Count < 1) return false;
            return true;
        }


        /// <summary>
        /// Inserts or updates a user keyed on the dictionary's "account" and "companyid" entries; a
        /// missing key throws KeyNotFoundException and a non-numeric companyid throws in
        /// Convert.ToInt32. The row is read again afterwards so the caller gets what was stored.
        /// </summary>
        public DataTable UpdateByWygl(Dictionary<string, string> dictUserData)
        {
            string account = dictUserData["account"].ToString();
            int CompanyID =Convert.ToInt32(dictUserData["companyid"]);

            DataTable dtwy = findUser(account,CompanyID);
            long UserID = 0;
            // UserID stays 0 when no row is found, which sends the call to Add.
            if(dtwy.Rows.Count>0){
                UserID=PublicFuction.CNullToInt64(dtwy.Rows[0]["UserID"]);
            }
            if (UserID > 0)
            {
                update(dictUserData, UserID);
            }
            else
            {
                Add(dictUserData);
            }
            dtwy = findUser(account, CompanyID);

            return dtwy;
        }


        public bool update(Dictionary<string, string> dictUserData, long UserID)
        {

            foreach (KeyValuePair<string, string> myItem in dictUserData)
            {
                if (myItem.Key.ToLower().Equals("userid") || myItem.Key.ToLower().Equals("id"))
                {
                    continue;

                }
                Parameters.addParameter("@" + myItem.Key, myItem.Value);

            }
            Parameters.addConditions("AND", "UserID=" + UserID);
            // The "companyid" value is converted to an integer before it goes into the condition
            // text.
            Parameters.addConditions("AND", "CompanyID=" + PublicFuction.CNullToInt(dictUserData["companyid"]));
            int dr = base.submit(OperatorType.Update, LoggerType.Log);
            if (dr == 100)
                return true;
            else
                return false;
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="OldPWD">原密码</param>
        /// <param name="NewPWD">新密码</param>
        /// <returns></returns>
        public ReturnCode UpdatePassWord(string OldPWD, string NewPWD)
        {
            // Applies the same length, character and class-mix rules as CheckPass, then checks the
            // old password, then the sequence rules; the instance's UserID decides whose password
            // is checked and changed.
            ReturnCode rc = new ReturnCode();
            // The decoded text is used when Util.Decode returns a non-empty result, otherwise
            // NewPWD as sent.
            NewPWD = !string.IsNullOrEmpty(Util.Decode(NewPWD)) ? Util.Decode(NewPWD) : NewPWD;
            if (NewPWD.Length < 8)
            {
                rc.Code = -100;
                rc.Summary = "密码长度不够";
                return rc;
            }
            char[] cl = new char[] { '`', '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '<', '>', '?', ':', '"', '{', '}' };
            bool IsNum = false;
            bool IsEn = false;
            bool IsNum2 = false;
            bool IsSpecialChar = false;
            for (int i = 0; i < NewPWD.Length; i++)
            {
                bool iscl = false;
                for (int j = 0; j < cl.Length; j++)
                {
                    if (NewPWD[i] == cl[j])
                    {
                        IsSpecialChar = true;
                        iscl = true;
                        break;
                    }
                }
                if (NewPWD[i] >= 65 && NewPWD[i] <= 90)
                {
                    IsNum = true;
                }
                else if (NewPWD[i] >= 97 && NewPWD[i] <= 122)
                {
                    IsEn = true;
                }
                else if (NewPWD[i] >= 48 && NewPWD[i] <= 57)
                {
                    IsNum2 = true;
                }
                else
                {
                    // Same character acceptance as CheckPass: outside letters and digits only cl
                    // characters pass, and only when the parameter is "1".
                    if ((new SystemParamValue().getParamValue("90100510", "95") != "1") || (new SystemParamValue().getParamValue("90100510", "95") == "1" && !iscl))
                    {
                        rc.Code = -100;
                        rc.Summary = "密码包含非法字符";
                        return rc;
                    }
                }
            }
            // This message differs from the CheckPass one only by a trailing "!".
            if (new SystemParamValue().getParamValue("90100510", "95") == "1")
            {
                if (Convert.ToInt32(IsSpecialChar) + Convert.ToInt32(IsNum) + Convert.ToInt32(IsEn) + Convert.ToInt32(IsNum2) < 4)
                {
                    rc.Code = -100;
                    rc.Summary = "密码应是大写字母、小写字母、数字与特殊字符的组合!";
                    return rc;
                }
            }
            else
            {
                if (((IsNum == false && IsEn == false) || (IsNum2 == false)))
                {
                    rc.Code = -100;
                    rc.Summary = "密码应是字母与数字的组合";
                    return rc;
                }
            }

            //获取密码进行密文校验
            string oldPassWord = string.Empty;
            // Reads the stored password through the single-argument findUser with this instance's
            // UserID; no row returns -100.
            DataTable dt = findUser(UserID.ToString());
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                oldPassWord = dr["PassWord"].ToString();
            }
            else
            {
                rc.Code = -100;
                rc.Summary = "当前员工不存在";
                return rc;
            }

            // OldPWD is accepted when it equals the stored value directly or after Util.Encode, so
            // either the stored form or the plain text matches.
            if(!OldPWD.Equals(oldPassWord)){
                if (!Util.Encode(OldPWD).Equals(oldPassWord))
                {
                    rc.Code = -100;
                    rc.Summary = "原密码和系统密码不一致";
                    return rc;
                }
            }
                
            //数字规则
            string num = "1234567890";
            // The sequence rules run only after the old password is confirmed, in the same order
            // as in CheckPass.
            if (IsRegexPwd(NewPWD, num))
            {
                return new ReturnCode { Code = -100, Summary = "不得设置连续的数字" };
            }

            //英文规则
            string english = "abcdefghijklmnopqrstuvwxyz";
            if (IsRegexPwd(NewPWD, english))
            {
                return new ReturnCode { Code = -100, Summary = "不得设置连续的英文字母" };
            }

            //公司规则
            string company1 = "contoso";
            string company2 = "elralor";
            if (IsRegexPwd(NewPWD, company1) || IsRegexPwd(NewPWD, company2))
            {
                return new ReturnCode { Code = -100, Summary = "不得设置公司相关英文字母" };
            }

            //键盘规则
            string key1 = "qwertyuiop";
            string key2 = "asdfghjkl";
            string key3 = "zxcvbnm";
            string key4 = "qaz";
            string key5 = "wsx";
            string key6 = "edc";
            string key7 = "rfv";
            string key8 = "tgb";
            string key9 = "yhn";
            string key10 = "ujm";
            string key11 = "147";
            string key12 = "258";
            string key13 = "369";
            if (IsRegexPwd(NewPWD, key1)
                || IsRegexPwd(NewPWD, key2)
                || IsRegexPwd(NewPWD, key3)
                || IsRegexPwd(NewPWD, key4)
                || IsRegexPwd(NewPWD, key5)
                || IsRegexPwd(NewPWD, key6)
                || IsRegexPwd(NewPWD, key7)
                || IsRegexPwd(NewPWD, key8)
                || IsRegexPwd(NewPWD, key9)
                || IsRegexPwd(NewPWD, key10)
                || IsRegexPwd(NewPWD, key11)
                || IsRegexPwd(NewPWD, key12)
                || IsRegexPwd(NewPWD, key13)
                )
            {
                return new ReturnCode { Code = -100, Summary = "不得设置连续的键盘字符" };
            }

            // The instance's UserID is both the target and the operator of the change.
            rc = UpdatePassword(UserID, NewPWD, DateTime.Now, 1, UserID);
            return rc;
        }


        /// <summary>
        /// 添加用户信息（新版）
        /// </summary>
        /// <param name="dictUserData"></param>
        /// <returns></returns>
        /// 
        public long Add(Dictionary<string, string> dictUserData)
        {
            // The new UserID is the role code for "10400502" with '&' removed, and ConfirmRoleCode
            // is then called for the same code; Convert.ToInt64 throws if what is left is not a
            // number.
            string roleCode = PublicFuction.GetRoleCode("10400502");
            string newUserID = roleCode.Replace("&", "");
            BelleRia.Base.PublicFuction.ConfirmRoleCode("10400502", "", "", "");
            long userID = Convert.ToInt64(newUserID);
            // Only the exact lowercase key "userid" is overwritten or added, so the generated ID
            // replaces any value the caller supplied under that key.
            if (dictUserData.ContainsKey("userid"))
            {
                dictUserData["userid"] = userID.ToString();
            }
            else
            {
                dictUserData.Add("userid", userID.ToString());
            }

            foreach (KeyValuePair<string, string> myItem in dictUserData)
            {
                // Only "id" is skipped here, unlike update, so the new userid is sent with the
                // insert.
                if (myItem.Key.ToLower().Equals("id"))
                {
                    continue;

                }
                Parameters.addParameter("@" + myItem.Key, myItem.Value);

            }
            // The submit result is not checked; the generated ID is returned whether or not the
            // insert succeeded.
            int dr = base.submit(OperatorType.Add);

            return userID;
        }

        /// <summary>
        /// 查询用户是否存在
        /// </summary>
        /// <returns></returns>
        public DataTable findUser(string Account, int CompanyID)
        {
            // Returns all rows matching both account and company, joined with permissions; a query
            // failure leaves the table empty.
            string sql = "select A.UserID,A.AgentID,A.CompanyID, A.Account,A.UserName, A.Password, A.ValidityDate, A.DepartmentID, A.CertificateName,  A.UserStatus,B.ManageDepartmentsID ,A.ChargePwdDate,A.UnderLings,A.SpecialFunction,B.Skin  From System_Users A  WITH(NOLOCK) \n Left Join System_UserPermission B  WITH(NOLOCK) ON A.UserID=B.UserID \n where A.Account = @Account and A.CompanyID = @CompanyID ";
            ParameterList args = new ParameterList();
            args.addParameter("@Account", SqlDbType.VarChar, 100, Account);
            args.addParameter("@CompanyID", SqlDbType.Int, 0, CompanyID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, args, dt);
            return dt;
        }

        /// <summary>
        /// 获取最后登录时间
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public DateTime GetLastVisiteTime(long userID)
        {
            DateTime lastVisiteTime = DateTime.Now;

            // Reads the two newest login-log rows by ID: with two rows the second-newest time is
            // returned, with one row that row's time, and with none DateTime.Now.
            string sql = "select top 2 * from System_UserLoginSyslog  WITH(NOLOCK) where UserID = @UserID Order by ID desc";
            ParameterList args = new ParameterList();
            args.addParameter("@UserID", SqlDbType.BigInt, 0, userID);

            DataTable dt = new DataTable();
            DataSource.Query(sql, args, dt);

            if (dt.Rows.Count == 2)
            {
                lastVisiteTime = PublicFuction.CNullToDate(dt.Rows[1]["LoginTime"]);
            }
            else if (dt.Rows.Count == 1)
            {
                lastVisiteTime = PublicFuction.CNullToDate(dt.Rows[0]["LoginTime"]);
            }

            return lastVisiteTime;
        }

        /// <summary>
        /// 更新用户信息
        /// </summary>
        /// <param name="userID">用户ID（必填）</param>
        /// <param name="userName">用户名</param>
        /// <param name="account">帐号</param>
        /// <param name="agentID">用户自已的编号</param>
        /// <param name="password">密码</param>
        /// <param name="departmentID">部门ID</param>
        /// <param name="roleIDs">角色编号组合（用分号分隔）</param>
        /// <param name="userStatus">用户状态</param>
        /// <param name="validityDate">有效期</param>
        /// <param name="directSupervisorUserID">直接上级用户</param>
        /// <param name="underlings">下属用户集合</param>
        /// <param name="departmentIDs">可见部门</param>
        /// <param name="manageDepartmentIDs">可编辑部门</param>
        /// <param name="docDepartmentIDs">文档部门</param>
        /// <param name="trainingClassIDs">授权班级</param>
        /// <param name="specialFunction">用户的授权（新版对应属性）</param>
        /// <param name="opIP">操作者IP</param>
        /// <param name="opUserID">操作者用户ID</param>
        /// <param name="ht">修改字段值键值对</param>
        /// <returns>返回操作结果</returns>
        public ReturnCode Update(long userID,
               string userName, string account, string agentID, string password, string departmentID, string roleIDs, string userStatus,
               DateTime validityDate, long directSupervisorUserID, string underlings, string departmentIDs, string manageDepartmentIDs, string docDepartmentIDs,
               string trainingClassIDs, string specialFunction, string opIP, long opUserID, Hashtable ht)
        {
            //记录新旧密码
            string passwordNoEnt = Util.Decode(password);

            //生成参数
            ParameterList pl = BelleRia.Base.PublicFunction.Hashtable2Pl(ht);

            // Parameters from ht are added first and the fixed ones after them; the password goes
            // in both as given and as decoded by Util.Decode.
            pl.addParameter("@UserID", SqlDbType.BigInt, 8, userID);
            pl.addParameter("@UserName", SqlDbType.VarChar, 100, userName);
            pl.addParameter("@Account", SqlDbType.VarChar, 200, account);
            pl.addParameter("@AgentID", SqlDbType.VarChar, 2000, agentID);
            pl.addParameter("@Password", SqlDbType.VarChar, 100, password);
            pl.addParameter("@PasswordNoEnt", SqlDbType.VarChar, 100, passwordNoEnt);
            pl.addParameter("@DepartmentID", SqlDbType.VarChar, 16, departmentID);
            pl.addParameter("@RoleIDs", SqlDbType.NVarChar, 4000, roleIDs);
            pl.addParameter("@UserStatus", SqlDbType.VarChar, 2, userStatus);
            // DateTime.MinValue means no validity date, so @ValidityDate is left out entirely.
            if (validityDate != DateTime.MinValue)
                pl.addParameter("@ValidityDate", SqlDbType.DateTime, 8, validityDate);
            pl.addParameter("@DirectSupervisorUserID", SqlDbType.BigInt, 8, directSupervisorUserID);
            pl.addParameter("@Underlings", SqlDbType.NVarChar, 4000, underlings);
            pl.addParameter("@DepartmentIDs", SqlDbType.NVarChar, -1, departmentIDs);
            pl.addParameter("@ManageDepartmentIDs", SqlDbType.NVarChar, -1, manageDepartmentIDs);
            pl.addParameter("@DocDepartmentIDs", SqlDbType.NVarChar, -1, docDepartmentIDs);
            pl.addParameter("@TrainingClassIDs", SqlDbType.NVarChar, 4000, trainingClassIDs);
            pl.addParameter("@SpecialFunction", SqlDbType.VarChar, 2000, specialFunction);
            pl.addParameter("@opIP", SqlDbType.VarChar, 50, opIP);
            pl.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserID);

            // Department rights are rebuilt asynchronously after the procedure whatever rc says,
            // and the department cache is cleared before rc is returned.
            ReturnCode rc = DataSource.RunProc("System_Users_UpdateAndLog", pl);
            InsertUserDepartmentRight(userID, opUserID);

            //清除缓存
            List<string> keyList = new List<string>();
            // The cache key is built only from the departmentID passed in.
            string key = BelleRia.Tools.NSCache.CacheKey.KeyRule.GenKey(BelleRia.Tools.NSCache.CacheKey.SystemCacheKey.DepartmentUser, departmentID);
            keyList.Add(key);
            BelleRia.Tools.NSCache.CacheManage.DeleteLike(keyList);
            return rc;
        }

        /// <summary>
        /// 插入部门对人员的权限
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="OpUserID"></param>
        private void InsertUserDepartmentRight(long UserID, long OpUserID)
        {
            // Starts System_Department_UserRight through RunProcAsync; no result comes back to the
            // caller.
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            pl.addParameter("@CreateUserID", SqlDbType.BigInt, 0, OpUserID);
            DataSource.RunProcAsync("System_Department_UserRight", pl);
        }


        /// <summary>
        /// 查询员工工资变更日志
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <returns>数据集</returns>
        public DataTable QuerySalaryInofLog(string Condition)
        {
            // Condition goes after "WHERE 1=1", so it must start with AND; System_Users is joined
            // twice to get both the employee's and the creator's names.
            string sql = "SELECT A.*,B.UserName,C.UserName AS CreateUserName \n FROM HR_SalaryInfoLog A  WITH(NOLOCK) \n LEFT JOIN System_Users B  WITH(NOLOCK) ON A.UserID = B.UserID \n LEFT JOIN System_Users C  WITH(NOLOCK) ON A.CreateUserID = C.UserID \n WHERE 1=1 ";
            if (!String.IsNullOrEmpty(Condition))
            {
                sql += Condition;
            }
            sql += " ORDER BY A.UserID,A.CreateTime ";
            DataTable dt = new DataTable();
            // No parameters are passed, so any values in Condition must already be part of its
            // text.
            DataSource.Query(sql, null, dt);
            return dt;
        }
        #endregion

        #region 员工资料变更
        /// <summary>
        /// 记录变更历史
        /// </summary>
        /// <param name="UserID">员工ID</param>
        /// <param name="FieldName">变更字段名</param>
        /// <param name="FieldValue">变更字段的数据值</param>
        /// <param name="changeType">变更类型</param>
        /// <param name="ChangeTag">变更标识</param>
        /// <param name="ChangeRemark">变更备注</param>
        /// <returns>返回0则接口执行成功，其他为失败</returns>
        public ReturnCode HistoryInsert(long UserID,
            string FieldName, string FieldValue, EUserHistoryChangeType changeType,
            string ChangeTag, string ChangeRemark)
        {            
            // @OpUserID and @UserID both get UserID, so the employee is also recorded as the one
            // making the change.
            ParameterList pl = new ParameterList();
            pl.addParameter("@OpUserID", SqlDbType.BigInt, 0, UserID);
            pl.addParameter("@FieldName", SqlDbType.VarChar, 100, FieldName);
            // The text "null" in any case is stored as DBNull; a null FieldValue is passed through
            // as null.
            if (FieldValue != null && FieldValue.ToLower().Equals("null"))
            {
                pl.addParameter("@FieldValue", SqlDbType.VarChar, 2000, DBNull.Value);
            }
            else
            {
                pl.addParameter("@FieldValue", SqlDbType.VarChar, 2000, FieldValue);
            }
            
            pl.addParameter("@ChangeType", SqlDbType.Int, 0, (int)changeType);
            pl.addParameter("@ChangeTag", SqlDbType.VarChar, 100, ChangeTag);
            pl.addParameter("@ChangeRemark", SqlDbType.VarChar, 2000, ChangeRemark);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            ReturnCode rc = DataSource.RunProc("System_Users_HistoryInsert", pl);
            // Only -1, -2 and -5 get their own messages; every other code, 0 included, gets the
            // generic message, so Code alone tells the outcome.
            switch (rc.Code)
            {
                case -1:
                    rc.Summary = "历史表数据有误";
                    break;
                case -2:
                    rc.Summary = "属性值未更改，无需记录变更历史";
                    break;
                case -5:
                    rc.Summary = "记录变更历史时，数据库出错";
                    break;
                default:
                    rc.Summary = "记录变更历史出错";
                    break;
            }
            return rc;
        }


        /// <summary>
        /// 记录变更历史
        /// </summary>
        /// <param name="UserID">员工ID</param>
        /// <param name="ht">字段键值对集合</param>
        /// <param name="ChangeTag">变更标识</param>
        /// <param name="ChangeRemark">变更备注</param>
        /// <returns>返回0则接口执行成功，其他为失败</returns>
        public ReturnCode HistoryInsert(long UserID,Hashtable ht, string ChangeTag,string ChangeRemark)
        {
            // Writes one Modify entry per ht pair with an empty tag and remark, in Hashtable
            // enumeration order; returns only the last call's result, or null when ht is null or
            // empty.
            ReturnCode rc = null;
            if (ht != null)
            {
                IDictionaryEnumerator ide = ht.GetEnumerator();
                while (ide.MoveNext())
                {
                    rc=HistoryInsert(UserID,ide.Key.ToString(), PublicFuction.CNullToStr(ide.Value), EUserHistoryChangeType.Modify, "", "");
                }
            }
            return rc;
        }
        #endregion
    }
}
