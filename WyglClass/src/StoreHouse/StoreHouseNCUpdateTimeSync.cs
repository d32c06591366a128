/*
 * Moves the dates of last month's stock bills and material-return bills to the current database
 * time. AutoUpdateTime decides when this runs: one specific source value runs it at once.
 * Otherwise it reads a comma-separated list of day numbers from a system parameter and runs the
 * update when one of them equals today's day of the month. UpdateStoreHouseBill sends two UPDATE
 * statements in one batch, limited to bills whose store house has IsAutoSyncNc 2 or 4.
 * UpdateStoreHouseReturnBill updates checked return bills instead and does not join the store
 * house.
 */
using System;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;

namespace WyglClass.StoreHouse
{
    public class StoreHouseNCUpdateTimeSync
    {
        /// <summary>
        /// 自动修改单据时间
        /// </summary>
        public int AutoUpdateTime(string source)
        {
            // Only this exact source value skips the day-of-month check.
            if (!string.IsNullOrEmpty(source) && source == "sdcf")
            {
                return UpdateStoreHouseBill();
            }
            else
            {
                // A null or empty parameter means no update runs and 0 is returned.
                string agjsqxzt = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502007", "12"));
                if (!string.IsNullOrEmpty(agjsqxzt))
                {
                    string[] lstr = agjsqxzt.Split(',');
                    // The first matching entry returns, so the update runs at most once per call
                    // even if a day is listed twice; a list such as "1,15" triggers it on the 1st
                    // and the 15th.
                    foreach (string str in lstr)
                    {
                        if (PublicFuction.CNullToInt(str) == DateTime.Now.Day)
                        {
                            return UpdateStoreHouseBill();
                        }
                    }
                }
            }
            // Reached when no update ran, so 0 does not tell apart "not due" from an update that
            // returned code 0.
            return 0;
        }

        /// <summary>
        /// 修改出入库单据日期为当月 
        /// </summary>
        public int UpdateStoreHouseBill()
        {
            try
            {
                //上月所在年份及月份，1月份时为上一年12月
                string curYear = DateTime.Now.Month != 1 ? DateTime.Now.Year.ToString() : DateTime.Now.AddYears(-1).Year.ToString();
                // In March this gives the current year and "2"; in January it gives the previous
                // year and "12", so the year must be shifted back along with the month.
                string lastMonth = DateTime.Now.Month != 1 ? DateTime.Now.AddMonths(-1).Month.ToString() : "12";

                //更新配置”不同步NC仓库“下的仓库上月相关单据的日期为当前日期
                //出入库单据
                string sql = "update shb set shb.inoutopdate=GETDATE()," +
                    "shb.updatedate=GETDATE() from sh_storehousebill shb left join SH_StoreHouse sh on shb.StoreHouseID=sh.ID" +
                    " where shb.NCSyncStatus IN(0,5,6,8)" +
                    " and shb.businessflag in('9001', '9003', '9004', '9005', '9006', '9007', '9008', '9009', '9011', '9016', '9017', '9020', '9021', '9025', '9026', '9027')" +
                    " and datepart(YEAR, inoutopdate)= '" + curYear + "'" +
                    " and datepart(MONTH, inoutopdate)= '" + lastMonth + "'" +
                    " and sh.IsAutoSyncNc in(2, 4) ";
                //物料退库单
                sql += " update smr set smr.returndate=GETDATE(),smr.updatedate=GETDATE()" +
                    " from SH_Material_Returned smr left join SH_StoreHouseBill shb on smr.BillNo = shb.BillNo" +
                    " left join SH_StoreHouse sh on shb.StoreHouseID = sh.ID" +
                    " where smr.NCSyncStatus IN(0,5,6,8)" +
                    " and datepart(YEAR, smr.ReturnDate)= '" + curYear + "'" +
                    " and datepart(MONTH, smr.ReturnDate)= '" + lastMonth + "' " +
                    " and sh.IsAutoSyncNc in(2, 4)";

                // Both updates go out as one batch, and the caller gets the ReturnCode's Code.
                ReturnCode rc = DataSource.Execute(sql, null);
                return rc.Code;
            }
            catch (Exception msg)
            {
                // Callers receive a plain Exception that carries only the original message.
                throw new Exception(msg.Message);
            }
        }
        /// <summary>
        /// 修改物料退库单日期为当月 
        /// </summary>
        public void UpdateStoreHouseReturnBill()
        {
            // Matches only checked return bills (ischeck=1) and applies no store-house filter, so
            // it can touch rows that UpdateStoreHouseBill leaves alone.
            try
            {
                //上月所在年份及月份，1月份时为上一年12月
                string curYear = DateTime.Now.Month != 1 ? DateTime.Now.Year.ToString() : DateTime.Now.AddYears(-1).Year.ToString();
                // The year and month come out the same way as in UpdateStoreHouseBill.
                string lastMonth = DateTime.Now.Month != 1 ? DateTime.Now.AddMonths(-1).Month.ToString() : "12";
                //更新上月物料退库单日期为当前日期
                //物料退库单
                string sql = "update SH_Material_Returned set returndate=GETDATE(),updatedate=GETDATE()" +
                    " where  NCSyncStatus IN (0,5,6,8)  and ischeck=1 " +
                    " and datepart(YEAR,returndate)='" + curYear + "'" +
                    " and datepart(MONTH,returndate)='" + lastMonth + "'";
                // The ReturnCode is discarded, so this method reports nothing to its caller except
                // through an exception.
                DataSource.Execute(sql, null);
            }
            catch (Exception msg)
            {
                throw new Exception(msg.Message);
            }
        }
    }
}
