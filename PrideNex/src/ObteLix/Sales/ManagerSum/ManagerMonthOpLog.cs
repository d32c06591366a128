using System;
using System.Data;
using BelleRia;
using BelleRia.Base;

namespace ObteLix.Sales.ManagerSum
{
    /// <summary>
    /// The log of the managers' month report flow: who passed a node of which task, and when.
    /// </summary>
    public class ManagerMonthOpLog
    {
        public ReturnCode Save(string userId, string taskId)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(userId));
            pl.addParameter("@TaskID", SqlDbType.Int, 0, PublicFuction.CNullToInt(taskId));
            pl.addParameter("@OpDate", SqlDbType.DateTime, 0, DateTime.Now);
            return DataSource.Execute("insert into Sales_ManagerMonthOpLog(UserID,TaskID,OpDate) values(@UserID,@TaskID,@OpDate)", pl);
        }
    }
}
