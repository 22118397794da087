namespace Tabletka;

/// <summary>
/// Names the program uses on disk and on the relay for the habit tracker.
/// </summary>
public static class AppIdentity
{
    /// <summary>Folder under LocalApplicationData, the same one the timer keeps its state in.</summary>
    public const string DataFolderName = "tabletka";

    public static class Smoke
    {
        public const string TrackerStateFile = "smoke_state.json";

        /// <summary>Kind of the state snapshot this device publishes, as the timer's "snapshot".</summary>
        public const string SnapshotKind = "snapshot";

        /// <summary>
        /// Topic of the published state, and the payload kind that registers one smoke.
        /// Lower case, because the received kind is compared after ToLowerInvariant.
        /// </summary>
        public const string Topic = "smoke";

        /// <summary>Envelope kind of a delta event, the only kind that is published on again.</summary>
        public const string DeltaKind = "delta";
    }

    public static class SmokeRelayAlias
    {
        /// <summary>Second payload kind that registers one smoke; lower case like Smoke.Topic.</summary>
        public const string PayloadKind = "tmoke.ctomkrjtrfk";
    }
}
