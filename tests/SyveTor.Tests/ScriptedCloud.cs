using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Resto.Front.Api.SyveTor.Tests
{
    /// <summary>
    /// A cloud that answers as a test sets it: each call gets the body given for a part of its path,
    /// or an empty body where none is given.
    /// </summary>
    public sealed class ScriptedCloud : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public ScriptedCloud(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Dictionary<string, string> Answers { get; } = new Dictionary<string, string>();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var bytes = Encoding.UTF8.GetBytes(Answers.FirstOrDefault(a => ctx.Request.Url.AbsolutePath.Contains(a.Key)).Value ?? "");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
