/*
 * The answers of BossDeathLedger: what happened to a death report, how a claim was judged, and the
 * credit a confirmed boss death hands on to the clients in range.
 */
namespace CyriBex.Skills;

/// What the ledger did with a reported boss death.
public enum DeathReport { Held, Invalid, AlreadyCredited, Duplicate, SenderFull, QueueFull }

/// How a claim was judged against the game's own death evidence.
public enum DeathVerdict { None, Credit, NoReport, ReporterNotOwner, DestroyedByAnotherPeer, TooSoon, WrongPrefab, NoDefeatKey }

/// A confirmed boss death, broadcast to the clients near it.
public struct DeathCredit
{
    public BossId Id;
    public long Sender;
    public string Prefab;
    public string BossKey;
    public float X, Y, Z;
    /// Failed sends so far.
    public int Attempts;
}
