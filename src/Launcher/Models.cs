/*
 * Plain data holders with no behavior: a release record with version fields and four artifacts,
 * each a size plus SHA-256 string; an envelope pairing payload with signature; and update state.
 */
namespace Launcher
{
    sealed class Artifact
    {
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    sealed class Release
    {
        public int schema_version { get; set; }
        public string version { get; set; }
        public string channel { get; set; }
        public string runtime { get; set; }
        public Artifact pack { get; set; }
        public Artifact kdt { get; set; }
        public Artifact ed19 { get; set; }
        public Artifact installer { get; set; }
    }

    sealed class Envelope
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    sealed class UpdateState
    {
        public string current { get; set; }
        public string pending { get; set; }
        /// <summary>
        /// No default is assigned, so these arrays stay null until set.
        /// </summary>
        public string[] pendingPacks { get; set; }
        public string[] newPacks { get; set; }
        public string rejected { get; set; }
    }
}
