// Stand-in for the desktop GUI program, which a GUI connection drives through its scripting
// interface and which cannot be had here. It opens the sessions the connection asks for and
// answers what the connection asks of them; it shows no screens and reaches no system.
namespace GuiScripting
{
    /// <summary>
    /// The running GUI program.
    /// </summary>
    public class GuiApplication
    {
        public static readonly GuiApplication Instance = new GuiApplication();

        /// <summary>
        /// Opens a session logged on to the system.
        /// </summary>
        public GuiSession OpenSession(string systemName, string server, string client, string user, string language)
        {
            return new GuiSession(systemName, server, client, user, language);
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
