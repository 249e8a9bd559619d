using Newtonsoft.Json;

namespace DaltaNia.Services
{
    // Classe base per le risposte API
    public class BaseResponse
    {
        public string id { get; set; }
        public string created { get; set; }
        public string server { get; set; }
        public int elapsed { get; set; }
        /// <summary>
        /// Callers treat a response as successful only when it is non-null and success is true.
        /// message and errorcode are read on failure.
        /// </summary>
        public bool success { get; set; }
        public string errorcode { get; set; }
        public string message { get; set; }
        public string stacktrace { get; set; }
        
        // Helper property for compatibility with code expecting lowercase 'ok'
        public bool ok => success;
    }
}
