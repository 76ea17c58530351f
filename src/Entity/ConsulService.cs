/*
 * Holds the Consul agent's IP and port; YFConsulConfig builds its HTTP address from these.
 */
namespace GARMENIA.Consul.Entity
{
    public class ConsulService
    {
        public string IP { get; set; }

        public int Port { get; set; }
    }
}
