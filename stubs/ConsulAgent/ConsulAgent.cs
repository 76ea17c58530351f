// Stand-in for a Consul agent, not Consul itself: serves only the key/value HTTP calls that
// YFConsulConfig makes, from memory, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GARMENIA.Consul.Stubs
{
    /// <summary>
    /// GET /v1/kv/&lt;key&gt; answers 404 for a key never stored, else [{"Key", "Value" (base64)}];
    /// PUT /v1/kv/&lt;key&gt; stores the request body and answers true.
    /// </summary>
    public class ConsulAgent : IDisposable
    {
        private readonly ConcurrentDictionary<string, byte[]> _store = new ConcurrentDictionary<string, byte[]>();

        private readonly HttpListener _listener = new HttpListener();

        public ConsulAgent(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                Handle(context.Request, context.Response);
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string key = path.StartsWith("/v1/kv/") ? Uri.UnescapeDataString(path.Substring("/v1/kv/".Length)) : "";
            string body = null;
            if (key.Length == 0)
            {
                response.StatusCode = 404;
            }
            else if (request.HttpMethod == "PUT")
            {
                using (var stored = new MemoryStream())
                {
                    request.InputStream.CopyTo(stored);
                    _store[key] = stored.ToArray();
                }
                body = "true";
            }
            else if (request.HttpMethod != "GET")
            {
                // Real Consul also serves DELETE on a key; this stub answers 405 for it.
                response.StatusCode = 405;
            }
            else if (_store.TryGetValue(key, out byte[] value))
            {
                // Real Consul returns more fields per entry (CreateIndex, ModifyIndex, LockIndex,
                // Flags, Session) and honours query options such as ?raw or ?recurse; this stub
                // gives only Key and Value and ignores the query.
                body = JsonSerializer.Serialize(new[] { new { Key = key, Value = value } });
            }
            else
            {
                response.StatusCode = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
