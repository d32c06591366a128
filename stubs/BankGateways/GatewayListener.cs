// Stand-in plumbing for the banks' HTTP endpoints: each bank stand-in answers every request (path, query, body) on a
// port of its own of the stub host (stubs/Listener), one request at a time. Tests start it; settings point at it.
using System;
using StubListener;

namespace BankGateways
{
    public abstract class GatewayListener : IDisposable
    {
        public string Url { get; private set; }

        /// <summary>Listens on a free port of 127.0.0.1.</summary>
        protected GatewayListener() : this(null)
        {
        }

        /// <summary>Listens on the given http://127.0.0.1:port/ address (a setting's value).</summary>
        protected GatewayListener(string url)
        {
            string served = StubHttpHost.Serve(url == null ? 0 : new Uri(url).Port, r => { lock (this) return Handle(r, r.Text); });
            Url = url ?? served + "/";
        }

        protected abstract string Handle(StubRequest request, string body);

        public void Dispose()
        {
            StubHttpHost.Close(new Uri(Url).Port);
        }
    }
}
