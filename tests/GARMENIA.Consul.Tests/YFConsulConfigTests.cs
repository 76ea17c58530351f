/*
 * Tests YFConsulConfig against the in-memory agent. AgentFixture starts one agent for the whole
 * class, hands out readers aimed at it and stores documents with HTTP PUT. Each test stores a JSON
 * document under a key of its own, then reads nodes by colon-separated path, as text or as a typed
 * object, async or blocking. The checks cover refused arguments, the YFSetting default document,
 * null for absent data, the conversion error and caching. Read documents stay cached across reader
 * instances, so a key reused by another test would return stale content.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using GARMENIA.Consul.Entity;
using GARMENIA.Consul.Stubs;
using Microsoft.Extensions.Options;
using Xunit;

namespace GARMENIA.Consul.Tests
{
    /// <summary>
    /// Runs the stand-in agent on a free loopback port for the tests of one class.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public int Port { get; }

        private readonly ConsulAgent _agent;

        public AgentFixture()
        {
            // Binding port 0 makes the OS assign a free port, whose number is read and then
            // released for the agent to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _agent = new ConsulAgent(Port);
        }

        /// <summary>
        /// A new reader is built on each access, but the document cache still carries over, as
        /// ReadDocumentIsServedFromCache shows with two separate readers.
        /// </summary>
        public YFConsulConfig Reader => new YFConsulConfig(Options.Create(new ConsulService { IP = "127.0.0.1", Port = Port }));

        public async Task Put(string key, string document)
        {
            using (var http = new HttpClient())
            {
                var answer = await http.PutAsync($"http://127.0.0.1:{Port}/v1/kv/{key}", new StringContent(document));
                // The agent answers 200 with true for any non-empty key, so this throws only on
                // transport errors or an empty key (404).
                answer.EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            _agent.Dispose();
        }
    }

    /// <summary>
    /// Target type for the typed lookups; its property names match the fields of the APPConfig
    /// node.
    /// </summary>
    public class AppConfig
    {
        public string Appkey { get; set; }

        public int Port { get; set; }
    }

    /// <summary>
    /// Each test uses a document key of its own, since read documents are cached for the process.
    /// </summary>
    public class YFConsulConfigTests : IClassFixture<AgentFixture>
    {
        /// <summary>
        /// The APPConfig node holds Appkey "abc" and Port 5, the values most assertions expect.
        /// </summary>
        private const string Document = "{\"APPConfig\":{\"Appkey\":\"abc\",\"Port\":5}}";

        private readonly AgentFixture _agent;

        public YFConsulConfigTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void MissingOptionsAreRefused()
        {
            Assert.Throws<ArgumentNullException>(() => new YFConsulConfig(null));
            // Both a null options object and options wrapping a null value must be refused.
            Assert.Throws<ArgumentNullException>(() => new YFConsulConfig(Options.Create<ConsulService>(null)));
        }

        [Fact]
        public async Task EmptyOrBlankKeyIsRefused()
        {
            var reader = _agent.Reader;
            // Empty and whitespace-only keys are refused by all four entry points, async and
            // blocking, text and typed.
            await Assert.ThrowsAsync<ArgumentNullException>(() => reader.GetConfigAsync(""));
            await Assert.ThrowsAsync<ArgumentNullException>(() => reader.GetConfigAsync<AppConfig>("  "));
            Assert.Throws<ArgumentNullException>(() => reader.GetConfig("  "));
            Assert.Throws<ArgumentNullException>(() => reader.GetConfig<AppConfig>(""));
        }

        [Fact]
        public async Task TextLookupAsyncReadsNamedDocument()
        {
            await _agent.Put("TextAsync", Document);
            Assert.Equal("abc", await _agent.Reader.GetConfigAsync("APPConfig:Appkey", "TextAsync"));
            // Reading a non-leaf node returns its JSON text, and the expected "Port": 5 with a
            // space shows it comes back re-serialized, not as the stored compact text.
            Assert.Contains("\"Port\": 5", await _agent.Reader.GetConfigAsync("APPConfig", "TextAsync"));
        }

        [Fact]
        public async Task TextLookupBlockingReadsDefaultDocument()
        {
            // Stored under YFSetting because GetConfig with no document key reads that document.
            await _agent.Put("YFSetting", Document);
            Assert.Equal("abc", _agent.Reader.GetConfig("APPConfig:Appkey"));
            Assert.Contains("\"Appkey\": \"abc\"", _agent.Reader.GetConfig("APPConfig"));
        }

        [Fact]
        public async Task TypedLookupDeserializesNode()
        {
            await _agent.Put("Typed", Document);
            var async = await _agent.Reader.GetConfigAsync<AppConfig>("APPConfig", "Typed");
            var blocking = _agent.Reader.GetConfig<AppConfig>("APPConfig", "Typed");
            Assert.Equal(("abc", 5), (async.Appkey, async.Port));
            Assert.Equal(("abc", 5), (blocking.Appkey, blocking.Port));
        }

        [Fact]
        public async Task AbsentDocumentOrNodeGivesNull()
        {
            // A whitespace-only document must read as absent, the same as a key never stored,
            // which the agent answers with 404.
            await _agent.Put("Blank", "  ");
            await _agent.Put("Present", Document);
            Assert.Null(await _agent.Reader.GetConfigAsync("APPConfig", "NeverStored"));
            Assert.Null(await _agent.Reader.GetConfigAsync<AppConfig>("APPConfig", "NeverStored"));
            Assert.Null(await _agent.Reader.GetConfigAsync("APPConfig", "Blank"));
            Assert.Null(await _agent.Reader.GetConfigAsync<AppConfig>("APPConfig", "Blank"));
            // A path that misses inside a present document also gives null, for text and typed
            // lookups alike.
            Assert.Null(await _agent.Reader.GetConfigAsync("APPConfig:Missing", "Present"));
            Assert.Null(await _agent.Reader.GetConfigAsync<AppConfig>("Missing", "Present"));
            // Each lookup's client closes its connection to the agent once the fetch is done.
            var open = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == _agent.Port && c.State == TcpState.Established);
            // Only established connections to the agent's port are counted, so other sockets of
            // the test process do not affect the result.
            Assert.Equal(0, open);
        }

        [Fact]
        public async Task PathIntoScalarThrowsConversionError()
        {
            await _agent.Put("Scalar", Document);
            // The path descends into the string "abc" and then asks for x; ThrowsAsync<Exception>
            // matches only that exact type, not a subclass.
            var error = await Assert.ThrowsAsync<Exception>(() => _agent.Reader.GetConfigAsync("APPConfig:Appkey:x", "Scalar"));
            Assert.Equal("转换异常 请检查存储规范", error.Message);
        }

        [Fact]
        public async Task ReadDocumentIsServedFromCache()
        {
            await _agent.Put("Cached", Document);
            Assert.Equal("abc", await _agent.Reader.GetConfigAsync("APPConfig:Appkey", "Cached"));
            await _agent.Put("Cached", "{\"APPConfig\":{\"Appkey\":\"changed\"}}");
            // The agent now holds the changed document, yet the read still gives "abc" because the
            // first read cached the document.
            Assert.Equal("abc", await _agent.Reader.GetConfigAsync("APPConfig:Appkey", "Cached"));
        }
    }
}
