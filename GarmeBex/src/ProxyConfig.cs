/*
 * Holds proxy address, port and protocol, defaulting to empty and -1.
 */
namespace GarmeBex
{
    public class ProxyConfig
    {
        public string IP { get; set; } = "";
        public int Port { get; set; } = -1;
        public string Protocol { get; set; } = "";
    }
}
