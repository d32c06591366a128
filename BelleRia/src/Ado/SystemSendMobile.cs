/*
 * Queues a text message by inserting one System_SendMobile row with SendStatus 0 and the web
 * server's current time, and returns the insert's ReturnCode.
 */
using System;
using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>Text messages queued in System_SendMobile for the SMS gateway to send.</summary>
    public partial class SystemSendMobile
    {
        public ReturnCode PrepareToSend(string mobile, string content)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Mobile", SqlDbType.VarChar, 50, mobile);
            pl.addParameter("@Content", SqlDbType.NVarChar, 2000, content);
            pl.addParameter("@CreateTime", SqlDbType.DateTime, 0, DateTime.Now);
            ReturnCode rc = DataSource.Execute("Insert Into System_SendMobile (Mobile,Content,CreateTime,SendStatus) Values (@Mobile,@Content,@CreateTime,0)", pl);
            // Only a positive code replaces the summary with the fixed success text; a failure
            // keeps the summary DataSource gave.
            if (rc.Code > 0) rc.Summary = "短信已提交发送";
            return rc;
        }
    }
}
