/*
 * Writes log4net messages at info, warning or debug level through one shared logger, each prefixed
 * with the session's user name when one is set and marked Global otherwise.
 */
using System;
using log4net;
using System.Web;
using System.Web.SessionState;

namespace BelleRia
{
	/// <summary>
	///　此类用于提供日志记录功能
	/// </summary>
	public partial class Logger
	{
		private static ILog log = LogManager.Exists("WyglLogger");
		/// <summary>
		/// Captured at construction; null outside a request (a scheduled job).
		/// </summary>
		HttpSessionState session = System.Web.HttpContext.Current == null ? null : System.Web.HttpContext.Current.Session;
		/// <summary>
		///　构造函数
		/// </summary>
		public Logger()
		{
		}

		/// <summary>
		/// Gives [Global] without a session or without a user name, else ['UserName=name'].
		/// </summary>
		private string getUser()
		{
			string userInfo = string.Empty;
			if (session == null) 
			{
				userInfo += "[Global]";
			}
			else
			{				
				userInfo += "[";
				if (session["UserName"] != null && !session["UserName"].ToString().Equals(""))
				{
					userInfo += "'UserName=" + session["UserName"].ToString() + "'";
				}
				else 
				{
					userInfo += "Global";
				}
				userInfo += "]";
			}
			return userInfo;
		}

		public void LogMessage(string msg)
		{
			// Newlines become spaces but carriage returns stay; all three levels wrap the text
			// this same way.
			msg = getUser() + "[SqlText=" + msg.Replace("\n", " ") + "]";
			log.Info(msg);
		}

		public void LogException( string msg, Exception exp )
		{
			msg =getUser() + "[SqlText=" + msg.Replace("\n", " ") + "]";
			log.Warn(msg, exp);
		}

		public void LogDebugTime(string msg, Exception exp)
		{
			msg = getUser() + "[SqlText=" + msg.Replace("\n", " ") + "]";
			log.Debug(msg, exp);
		}
	}
}
