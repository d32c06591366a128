using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;

namespace Enterprise.Tests
{
    /// <summary>The web front end's part: a request of a signed-in user, with the session the framework reads.</summary>
    public static class WebHost
    {
        // Mono's System.Web, once started outside a web server, sends every ConfigurationManager and
        // ConfigurationSettings read to web.config files that don't exist here. The settings stay where the host keeps them.
        static WebHost()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            var unused = ConfigurationManager.AppSettings;
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", Static);
            object saved = system == null ? null : system.GetValue(null);
            NewContext();
            if (saved != null) system.SetValue(null, saved);
            FieldInfo old = typeof(WebConfigurationManager).GetField("oldConfig", Static);
            FieldInfo settings = typeof(ConfigurationSettings).GetField("config", Static);
            if (old != null && settings != null && old.GetValue(null) != null) settings.SetValue(null, old.GetValue(null));
            // ASP.NET raises the outgoing connection limit per host at start (processModel autoConfig), before any request
            // makes a host's ServicePoint; some clients here leave responses open
            System.Net.ServicePointManager.DefaultConnectionLimit = 48;
        }

        // Before any test runs, so that no test reads a setting while the configuration is switched.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Prepare()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WebHost).TypeHandle);
        }

        // A request for a page one folder below the application's root (the test run's folder), so Server.MapPath answers
        static HttpContext NewContext()
        {
            System.AppDomain.CurrentDomain.SetData(".appPath", System.AppDomain.CurrentDomain.BaseDirectory);
            System.AppDomain.CurrentDomain.SetData(".appVPath", "/");
            return new HttpContext(new Page());
        }

        class Page : System.Web.Hosting.SimpleWorkerRequest
        {
            public Page() : base("Charge/CallData.aspx", "", new StringWriter()) { }
            public override string GetFilePath() { return "/Charge/CallData.aspx"; }
        }

        public static void SignIn(long userId, string userName, string account)
        {
            HttpContext ctx = NewContext();
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseUri, SessionStateMode.InProc, false));
            ctx.Session["UserID"] = userId;
            ctx.Session["UserName"] = userName;
            ctx.Session["Account"] = account;
            HttpContext.Current = ctx;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's marker for Prepare (net48 lacks it).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
