// Stand-in for the Nancy web framework: only what IikoWaiterHandlerModule calls. A module records
// its routes so that a caller can invoke them; nothing here listens on a port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        InternalServerError = 500
    }

    public class Request
    {
        public Stream Body { get; set; }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; }
        public Action<Stream> Contents { get; set; }

        public static implicit operator Response(string contents)
        {
            var bytes = Encoding.UTF8.GetBytes(contents ?? "");
            return new Response { StatusCode = HttpStatusCode.OK, Contents = stream => stream.Write(bytes, 0, bytes.Length) };
        }
    }

    public abstract class NancyModule
    {
        /// <summary>
        /// POST routes by path, as the module declared them.
        /// </summary>
        public Dictionary<string, Func<dynamic, object>> PostRoutes { get; } = new Dictionary<string, Func<dynamic, object>>();

        public NancyContext Context { get; set; }

        public void Post(string path, Func<dynamic, object> action)
        {
            PostRoutes[path] = action;
        }
    }
}

namespace Nancy.Extensions
{
    public static class RequestStreamExtensions
    {
        public static string AsString(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
