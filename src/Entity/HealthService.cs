/*
 * Plain data holder for a named service's IP, port, type and interval values.
 */
namespace GARMENIA.Consul.Entity
{
    public class HealthService
    {
        public string Name { get; set; }

        public string IP { get; set; }

        public int Port { get; set; }

        public string Type { get; set; }

        public int Interval { get; set; }
    }
}
