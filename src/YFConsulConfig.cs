/*
 * Reads JSON documents from a Consul key-value store and returns the node picked by a
 * colon-separated path. Each public method picks the document key, falling back to the static
 * default. It then fetches the raw text through GetConsulConfig, parses it as untyped JSON and
 * walks it with GetDynamicConfig. Fetched documents sit in a static dictionary shared by every
 * instance, and nothing here ever refreshes or removes an entry, so later edits in Consul go
 * unseen by this process. The generic overloads deserialize the selected node into T, and the
 * synchronous ones delegate to the async ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using GARMENIA.Consul.Entity;
using Microsoft.Extensions.Options;
using GARMENIA.Library;
using System.Linq;
using Newtonsoft.Json;
using Consul;

namespace GARMENIA.Consul
{
    /// <summary>
    /// Consul中获取配置
    /// </summary>
    [Obsolete("类过时，请使用Host.CreateDefaultBuilder(args).UseConsulSettingDefault()注册使用默认的IConfiguration")]
    public class YFConsulConfig
    {
        /// <summary>
        /// 缓存
        /// </summary>
        private static ConcurrentDictionary<string, string> consulconfig = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 默认key
        /// </summary>
        private static string _DefaultKey = "YFSetting";

        /// <summary>
        /// Consul服务信息
        /// </summary>
        private ConsulService _ConsulService;

        /// <summary>
        /// The injected value's IP and Port are stored and used to address Consul on every cache
        /// miss.
        /// </summary>
        public YFConsulConfig(IOptions<ConsulService> consulService) 
        {
            if (consulService == null || consulService.Value == null)
            {
                throw new ArgumentNullException("请先注入ConsulService");
            }
            _ConsulService = consulService.Value;
        }

        /// <summary>
        /// Static like the cache, so the lock spans all instances; it guards only the cache writes
        /// in GetConsulConfig.
        /// </summary>
        private static object lockobj = new object();


        /// <summary>
        /// 获取配置并获取指定的节点
        /// </summary>
        /// <param name="key">要获取的key 例如(APPConfig:Appkey)</param>
        /// <param name="defaultKey">要获取的默认配置地址（默认使用YFSetting）</param>
        [Obsolete("方法过时，请使用Host.CreateDefaultBuilder(args).UseConsulSettingDefault()注册使用默认的IConfiguration")]
        public async Task<T> GetConfigAsync<T>(string key, string defaultKey = null) where T : class {
            // A null, empty or whitespace key throws before any Consul call is made.
            if (string.IsNullOrWhiteSpace(key)) 
                throw new ArgumentNullException();
            defaultKey = string.IsNullOrWhiteSpace(defaultKey) ? _DefaultKey : defaultKey;

            var value = await GetConsulConfig(defaultKey);
            // A missing or blank document gives null rather than an exception.
            if (string.IsNullOrWhiteSpace(value))
                return default(T);

            // Untyped deserialization gives a token tree that the dynamic walk indexes by name;
            // for example "APPConfig:Appkey" becomes the segments APPConfig and Appkey, and empty
            // segments from "::" are dropped.
            var _data = JsonConvert.DeserializeObject(value);
            //通过动态遍历数据 获取想要的key
            value = GetDynamicConfig(key.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries).ToList(), _data);
           
            if (value == null)
                return default(T);
            // The node's text is deserialized again as JSON, so T must match the shape of the node
            // found.
            return JsonConvert.DeserializeObject<T>(value);

        }


        /// <summary>
        /// 获取配置并获取指定的节点
        /// </summary>
        /// <param name="key">要获取的key 例如(APPConfig:Appkey)</param>
        /// <param name="defaultKey">要获取的默认配置地址（默认使用YFSetting）</param>
        [Obsolete("方法过时，请使用Host.CreateDefaultBuilder(args).UseConsulSettingDefault()注册使用默认的IConfiguration")]
        public async Task<string> GetConfigAsync(string key, string defaultKey = null)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException();
            defaultKey = string.IsNullOrWhiteSpace(defaultKey) ? _DefaultKey : defaultKey;

            var value = await GetConsulConfig(defaultKey);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var _data = JsonConvert.DeserializeObject(value);
            //通过动态遍历数据 获取想要的key
            value = GetDynamicConfig(key.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries).ToList(), _data);
            
            // A string leaf comes back as its bare value, and an object or array as its JSON text.
            return value;
        }



        /// <summary>
        /// 获取配置并获取指定的节点
        /// </summary>
        /// <param name="key">要获取的key 例如(APPConfig:Appkey)</param>
        /// <param name="defaultKey">要获取的配置地址（默认使用YFSetting）</param>
        [Obsolete("方法过时，请使用Host.CreateDefaultBuilder(args).UseConsulSettingDefault()注册使用默认的IConfiguration")]
        public T GetConfig<T>(string key, string defaultKey = null) where T : class {
            // Delegates to GetConfigAsync<T> through TaskCommon, so the same cache and path rules
            // apply.
            return TaskCommon.AsynchronousToSynchronization<T>(() => GetConfigAsync<T>(key, defaultKey));
        }


        /// <summary>
        /// 获取配置并获取指定的节点
        /// </summary>
        /// <param name="key">要获取的key 例如(APPConfig:Appkey)</param>
        /// <param name="defaultKey">要获取的配置地址（默认使用YFSetting）</param>
        [Obsolete("方法过时，请使用Host.CreateDefaultBuilder(args).UseConsulSettingDefault()注册使用默认的IConfiguration")]
        public string GetConfig(string key, string defaultKey = null)
        {
            // Same delegation as above, for the string overload.
            return TaskCommon.AsynchronousToSynchronization<string>(() => GetConfigAsync(key, defaultKey));
        }



        /// <summary>
        /// 动态获取Config
        /// </summary>
        private string GetDynamicConfig(List<string> keys, dynamic data)
        {
            try
            {
                // Each segment goes one level deeper. With {"A":{"B":1}}, the path A, B gives "1"
                // and A, C gives null. If no segments remain, for example for the key ":", the
                // whole document text is returned.
                foreach (string k in keys)
                {
                    if (data[k] == null)
                        return null;
                    data = data[k];
                }
                return data.ToString();
            }
            catch (Exception)
            {
                // Any indexing failure, such as indexing into a number, reaches callers as this
                // one generic message.
                throw new Exception("转换异常 请检查存储规范");
            }
        }


        /// <summary>
        /// 获取配置
        /// </summary>
        /// <param name="defaultKey">配置地址</param>
        private async Task<string> GetConsulConfig(string defaultKey)
        {
            // On a hit no network call is made; only misses contact Consul.
            if (!consulconfig.ContainsKey(defaultKey))
            {
                QueryResult<KVPair> result;
                using (var client = new ConsulClient(x => x.Address = new Uri($"http://{_ConsulService.IP}:{_ConsulService.Port}")))
                {
                    // A new client is built per cache miss and disposed after its fetch, and
                    // concurrent misses for one key may each fetch before either caches.
                    result = await client.KV.Get(defaultKey);
                }
                // A key absent from Consul returns null without caching, so every later call for
                // it queries Consul again.
                if (result == null || result.Response == null)
                    return null;
                // The stored bytes are decoded as UTF-8 text.
                string _value = Encoding.UTF8.GetString(result.Response.Value);
                // Writes are locked; the unlocked reads above are safe beside them, as the cache is
                // a concurrent dictionary.
                lock (lockobj)
                {
                    // Another thread may have cached this key after the check above, so overwrite
                    // it instead of adding a duplicate.
                    if (consulconfig.ContainsKey(defaultKey))
                    {
                        consulconfig[defaultKey] = _value;
                    }
                    else
                    {
                        consulconfig.TryAdd(defaultKey, _value);
                    }
                }
            }
            // The result is read back from the cache, so a value written by a concurrent fetch may
            // be returned.
            return consulconfig[defaultKey];
        }


    }
}
