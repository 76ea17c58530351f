/*
 * Settings for a Consul URL, defaulting to a local agent on port 8500, plus a list of
 * HealthService entries.
 */
using System.Collections.Generic;
using GARMENIA.Consul.Entity;

namespace GARMENIA.Consul
{
    public class GARMENIAConsulConfig
    {
        public string ConsulUrl { get; set; } = "http://127.0.0.1:8500";

        public List<HealthService> healthService { get; set; } = new List<HealthService>();
    }
}
