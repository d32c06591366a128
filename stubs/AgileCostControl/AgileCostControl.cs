// Stand-in for Obtelix.Interface.AgileCostControl, the client of the outside budget system ("agile cost control").
// The budget system is not here: this client keeps its budget in the database named by appSettings
// "AgileCostControlConnection", tables Fin_ForeignBudget(PlanID, ItemCode, Amount, FrozenAmount, UsedAmount) and
// Fin_ForeignBudgetFrozen(ForeignID, PlanID, ItemCode, Money). sendRequest answers "" when done, else the refusal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class AgileCostControl
    {
        public string sendRequest(string action, Hashtable ht)
        {
            using (SqlConnection cn = new SqlConnection(ConfigurationManager.AppSettings["AgileCostControlConnection"]))
            {
                cn.Open();
                if (action == "Fin_ForeignBudget_Frozen")
                    return Freeze(cn, Convert.ToString(ht["TaskID"]), HttpUtility.UrlDecode(Convert.ToString(ht["Detail"])));
                if (action == "Fin_ForeignBudget_UnFrozen")
                    return Release(cn, Convert.ToString(ht["TaskID"]), Convert.ToString(ht["State"]) == "Approved");
                return "预算系统：未知的请求 " + action;
            }
        }

        // Freezes each line's money on its budget item, all lines or none. A task frozen before is released first.
        private string Freeze(SqlConnection cn, string foreignID, string detail)
        {
            JArray lines;
            try { lines = JArray.Parse(detail); }
            catch (Exception e) { return "预算系统：明细格式错误 " + e.Message; }
            List<object[]> todo = new List<object[]>();
            foreach (JToken line in lines)
            {
                string plan = (string)line["PlanID"], item = (string)line["ItemCode"];
                decimal money;
                if (!decimal.TryParse((string)line["Money"], NumberStyles.Number, CultureInfo.InvariantCulture, out money))
                    return "预算系统：金额无效 " + (string)line["Money"];
                DataTable dt = Select(cn, "SELECT Amount, FrozenAmount, UsedAmount FROM Fin_ForeignBudget WHERE PlanID=@PlanID AND ItemCode=@ItemCode",
                    "@PlanID", plan, "@ItemCode", item);
                if (dt.Rows.Count == 0)
                    return "预算系统：预算项目不存在 " + plan + "/" + item;
                decimal frozenHere = Convert.ToDecimal(Select(cn, "SELECT COALESCE(SUM(Money),0) FROM Fin_ForeignBudgetFrozen WHERE ForeignID=@ForeignID AND PlanID=@PlanID AND ItemCode=@ItemCode",
                    "@ForeignID", foreignID, "@PlanID", plan, "@ItemCode", item).Rows[0][0]);
                decimal left = Num(dt.Rows[0][0]) - Num(dt.Rows[0][1]) - Num(dt.Rows[0][2]) + frozenHere;
                if (left < money)
                    return string.Format("预算系统：预算项目{0}余额{1}不足{2}", (string)line["ItemName"] ?? item, left, money);
                todo.Add(new object[] { plan, item, money });
            }
            Release(cn, foreignID, false);
            foreach (object[] t in todo)
            {
                Select(cn, "UPDATE Fin_ForeignBudget SET FrozenAmount=FrozenAmount+@Money WHERE PlanID=@PlanID AND ItemCode=@ItemCode",
                    "@Money", t[2], "@PlanID", t[0], "@ItemCode", t[1]);
                Select(cn, "INSERT INTO Fin_ForeignBudgetFrozen(ForeignID, PlanID, ItemCode, Money) VALUES(@ForeignID, @PlanID, @ItemCode, @Money)",
                    "@ForeignID", foreignID, "@PlanID", t[0], "@ItemCode", t[1], "@Money", t[2]);
            }
            return "";
        }

        // Releases what the task froze; for an approved task the money is spent instead.
        private string Release(SqlConnection cn, string foreignID, bool spend)
        {
            DataTable frozen = Select(cn, "SELECT PlanID, ItemCode, Money FROM Fin_ForeignBudgetFrozen WHERE ForeignID=@ForeignID", "@ForeignID", foreignID);
            foreach (DataRow r in frozen.Rows)
                Select(cn, "UPDATE Fin_ForeignBudget SET FrozenAmount=FrozenAmount-@Money, UsedAmount=UsedAmount+@Spent WHERE PlanID=@PlanID AND ItemCode=@ItemCode",
                    "@Money", Num(r[2]), "@Spent", spend ? Num(r[2]) : 0m, "@PlanID", r[0], "@ItemCode", r[1]);
            Select(cn, "DELETE FROM Fin_ForeignBudgetFrozen WHERE ForeignID=@ForeignID", "@ForeignID", foreignID);
            return "";
        }

        private static decimal Num(object v)
        {
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        private static DataTable Select(SqlConnection cn, string sql, params object[] pars)
        {
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                for (int i = 0; i + 1 < pars.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)pars[i], pars[i + 1] ?? DBNull.Value);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            return dt;
        }
    }
}
