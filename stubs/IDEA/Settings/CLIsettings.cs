// Stand-in for the IDEA test framework's settings of a command-line server.
namespace IDEA.Settings.Models
{
    public class CLIsettings
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// "ip:port" or "localhost:port".
        /// </summary>
        public string Connection { get; set; }

        /// <summary>
        /// Seconds to wait for the server to be ready.
        /// </summary>
        public int ConnectionTimeout { get; set; }

        public string ExePath { get; set; }
    }
}
