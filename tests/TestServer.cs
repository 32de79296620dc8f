/*
 * Answers each HTTP request on a background thread. It stores the request and its body in public
 * fields and replies with whatever Status and Answer hold at that moment. A test sets those two
 * before calling Url and reads Request and Body after the reply arrives. Dispose closes the
 * listener, which makes the waiting GetContext throw and ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Telletro.Tests
{
    /// <summary>
    /// A loopback HTTP server of the tests' own: it keeps the last request it received and
    /// answers it with the status and body that the test set.
    /// </summary>
    public class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;
        public int Status = 200;
        public string Answer = "";
        public HttpListenerRequest Request;
        public string Body;

        public TestServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The thread is a background thread so a server left running does not keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Request = context.Request;
                Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(Answer);
                context.Response.StatusCode = Status;
                // The content length is the UTF-8 byte count, which differs from the character
                // count when the answer holds non-ASCII text.
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
