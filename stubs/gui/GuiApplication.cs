// Stand-in for the desktop GUI program, which a GUI connection drives through its scripting
// interface and which cannot be had here. It records the sessions opened in it and answers what
// the connection asks of them; it shows no screens and reaches no system.
using System.Collections.Generic;

namespace GuiScripting
{
    /// <summary>
    /// The running GUI program: its open sessions.
    /// </summary>
    public class GuiApplication
    {
        public static readonly GuiApplication Instance = new GuiApplication();

        private readonly List<GuiSession> _sessions = new List<GuiSession>();

        public IList<GuiSession> Sessions
        {
            get
            {
                lock (_sessions)
                {
                    return _sessions.ToArray();
                }
            }
        }

        /// <summary>
        /// Opens a session logged on to the system.
        /// </summary>
        public GuiSession OpenSession(string systemName, string server, string client, string user, string language)
        {
            var session = new GuiSession(systemName, server, client, user, language);
            lock (_sessions)
            {
                _sessions.Add(session);
            }
            return session;
        }
    }

    /// <summary>
    /// A session of the GUI program, logged on to one system.
    /// </summary>
    public class GuiSession
    {
        internal GuiSession(string systemName, string server, string client, string user, string language)
        {
            SystemName = systemName;
            Server = server;
            Client = client;
            User = user;
            Language = language;
        }

        public string SystemName { get; }
        public string Server { get; }
        public string Client { get; }
        public string User { get; }
        public string Language { get; }
    }
}
