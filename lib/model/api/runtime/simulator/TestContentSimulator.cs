using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.api.runtime.simulator
{
    /// <summary>
    /// Answers a connection's requests from a store of responses, by request key (such as
    /// "~api/getsysteminfo"), instead of from the system, while UseSimulator is on.
    /// </summary>
    public class TestContentSimulator
    {
        public static readonly TestContentSimulator Instance = new TestContentSimulator();

        private readonly Dictionary<string, string> _responses = new Dictionary<string, string>();

        public static bool UseSimulator { get; set; }

        /// <summary>
        /// Whether the navigations resolved through the simulator are kept.
        /// </summary>
        public bool StoreNavigationContext { get; set; }

        /// <summary>
        /// Stores the response for the key; with append, adds it to the one already stored.
        /// </summary>
        public void SetSimulationResponseAsString(string key, string response, bool append = false)
        {
            lock (_responses)
            {
                string stored;
                _responses[key] = append && _responses.TryGetValue(key, out stored) ? stored + response : response;
            }
        }

        /// <summary>
        /// The stored response for the key; null when there is none.
        /// </summary>
        public string GetSimulationResponse(string key)
        {
            lock (_responses)
            {
                string response;
                return _responses.TryGetValue(key, out response) ? response : null;
            }
        }
    }
}
