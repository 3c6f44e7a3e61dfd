/*
 * Property-only types describe a release split into hashed pieces, a payload paired with a
 * signature string, and a named roster of peers, each with a code, name and state.
 */
namespace PelneNor.Distribution
{
    public class Release { public string version { get; set; } public long size { get; set; } public string sha256 { get; set; } public Piece[] chunks { get; set; } }
    /// <summary>
    /// Piece size is an int, while the release's total size is a long.
    /// </summary>
    public class Piece { public string sha256 { get; set; } public int size { get; set; } }
    public class Envelope { public string payload { get; set; } public string signature { get; set; } }
    internal sealed class FriendEntry { public string code { get; set; } public string name { get; set; } public string state { get; set; } }
    internal sealed class FriendRoster { public string code { get; set; } public string name { get; set; } public FriendEntry[] peers { get; set; } }
}
