/*
 * Immutable holder of four values fixed in the constructor: an activation flag, an app string, a
 * protocol version, and a results-folder flag that defaults to false.
 */
namespace TorleTo
{
    public sealed class RawStatus
    {
        public RawStatus(bool activated, string app, int protocolVersion, bool resultsFolder = false)
        {
            Activated = activated;
            App = app;
            ProtocolVersion = protocolVersion;
            ResultsFolder = resultsFolder;
        }
        public bool Activated { get; }
        public string App { get; }
        public int ProtocolVersion { get; }
        public bool ResultsFolder { get; }
    }
}
