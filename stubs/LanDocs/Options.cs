// Stand-in for the LanDocs client library: only the members SimLogger uses.
using LanDocs.Options.Enums;

namespace LanDocs.Options
{
    /// <summary> How to reach the LanDocs server. </summary>
    public class LanDocsConnectionOptions
    {
        public LanDocsConnectionType ConnectionType { get; set; }

        public LanDocsServerOptions SOAPConnectionOptions { get; set; } = new();

        public LanDocsServerOptions WebAPIConnectionOptions { get; set; } = new();
    }

    /// <summary> Settings of one provider. </summary>
    public class LanDocsServerOptions
    {
        /// <summary> Address of the server; a provider without one can't connect. </summary>
        public string? ServerAddress { get; set; }
    }
}

namespace LanDocs.Options.Enums
{
    public enum LanDocsConnectionType
    {
        SOAP,
        WebAPI
    }
}
