using System;
using System.Collections.Generic;

namespace CyriBex.Skills
{
    /// <summary>
    /// Turns boss disappearances observed by one tracking peer into powers the host grants.
    ///
    /// The host cannot watch every boss: spawning is zone driven, and a peer that is far away never
    /// simulates a zone, so nobody there watches it die.  So remote ownership is trusted but bounded.
    ///
    /// A sender must hold the key, be the reporter or have owned the boss locally, and may hold four
    /// pending bosses.  The verdict uses the state recorded when the boss was lost, not the value
    /// before cleanup.
    /// </summary>
    public sealed class BossDeathLedger
    {
        /// <summary>How long a destruction waits for a visibility report in this ledger.
        /// Covers nearby observation plus remote reports still in flight on a slow connection.</summary>
        public const float WaitSeconds = 10.0f;

        /// <summary>Upper bound on all pending bosses on this host.</summary>
        public const int MaxWork = 64;

        /// <summary>Upper bound on pending bosses one sender may hold, reported and queued together.</summary>
        public const int MaxPerSender = 4;

        /// <summary>Drain rate.  One grant per heartbeat (2 s) means eight pending bosses wait 16 s,
        /// which a player notices.  Kept well under the per-datagram limit.</summary>
        public const int SendPerTick = 4;

        /// <summary>Upper bound on ids remembered so a repeated destroy cannot queue twice.</summary>
        public const int MaxCredited = 256;

        /// <summary>How long ownership remains transferable after it leaves a peer.  A protected
        /// ownership transfer can skip the old owner's destroyed callback, so the reporter may learn
        /// about a zone handoff a heartbeat or two late.  The deleted instance id still prevents a
        /// different boss from inheriting the claim.</summary>
        public const float OwnerGrace = 5f;

        public const int MaxPastOwners = 64;
        readonly List<Claim> _claims = new List<Claim>(MaxWork);
        readonly List<DeathCredit> _ready = new List<DeathCredit>(MaxWork);
        readonly List<PastOwner> _owners = new List<PastOwner>(MaxPastOwners);
        readonly HashSet<BossId> _credited = new HashSet<BossId>();
        readonly Queue<BossId> _creditOrder = new Queue<BossId>();

        /// <summary>One zone's width in world metres, used to bound a reported position around
        /// the host.</summary>
        public const float ZoneSize = 64f;

        public int Count => _claims.Count;
        public int Waiting => _ready.Count;

        /// <summary>Past owners still inside their handoff grace.  Normally empty between fights;
        /// a stuck entry is drained at heartbeats.</summary>
        public int PastOwners => _owners.Count;

        /// <summary>Nothing pending, queued or remembered, so there is nothing to drain.</summary>
        public bool Idle => _claims.Count == 0 && _ready.Count == 0 && _owners.Count == 0;

        /// <summary>Pending claims and queued grants held by one sender.</summary>
        public int Held(long sender)
        {
            // These are linear scans; both lists are bounded by MaxWork.
            int n = 0;
            for (int i = 0; i < _claims.Count; i++)
            {
                if (_claims[i].Sender == sender) n++;
            }

            for (int i = 0; i < _ready.Count; i++)
            {
                if (_ready[i].Sender == sender) n++;
            }

            return n;
        }

        public void Clear()
        {
            // Credited ids and spacing records are cleared too, so after Clear a boss that was
            // already credited can be credited again.
            _claims.Clear();
            _ready.Clear();
            _owners.Clear();
            _credited.Clear();
            _creditOrder.Clear();
            _lastCredit.Clear();
        }

        /// <summary>True when a boss at this horizontal offset can plausibly be on this host.</summary>
        /// <remarks>
        /// The host has no loaded zone object for a boss it never spawned, so the position it is told
        /// about cannot be cross checked against a real zone the way a stand can.  What it can check
        /// is that the boss is within the streamed region at all.
        /// </remarks>
        /// <param name="dx">East west offset in world metres.</param>
        /// <param name="dz">North south offset in world metres.</param>
        /// <param name="simulatedZones">The host's zone set radius.</param>
        /// <returns>False for a non finite or out of range position.</returns>
        public static bool WithinReach(float dx, float dz, int simulatedZones)
        {
            if (!Finite(dx) || !Finite(dz)) return false;

            // This allows the streamed radius plus two zones of slack on each axis, with a radius
            // of at least one zone. For example, simulatedZones 2 gives (2 + 2) * 64 = 256 m, and
            // 0 gives 192 m.
            var limit = (Math.Max(1, simulatedZones) + 2) * ZoneSize;
            return Math.Abs(dx) <= limit && Math.Abs(dz) <= limit;
        }

        /// <summary>Record a boss a remote peer observed being destroyed.</summary>
        /// <param name="reachable">Whether the host had any zone around the reported position.</param>
        public DeathReport Report(float now, long sender, BossId id, string prefab, int prefabHash,
                                  string bossKey, float x, float y, float z, bool reachable = true,
                                  int ownerRevision = -1)
        {
            if (sender == 0 || string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(bossKey) ||
                !Finite(x) || !Finite(y) || !Finite(z))
                return DeathReport.Invalid;
            // Repeats are answered before the capacity checks, so a resend never reads as
            // SenderFull or QueueFull.
            if (_credited.Contains(id)) return DeathReport.AlreadyCredited;
            // Only the same sender's claim counts as a duplicate. Several senders may each hold a
            // claim for one boss, and Destroyed settles them together.
            for (int i = 0; i < _claims.Count; i++)
            {
                if (_claims[i].Sender == sender && _claims[i].Id.Equals(id))
                    return DeathReport.Duplicate;
            }

            // Held counts both pending claims and queued grants, so a sender whose grants have not
            // drained cannot open more claims.
            if (Held(sender) >= MaxPerSender) return DeathReport.SenderFull;
            if (_claims.Count + _ready.Count >= MaxWork) return DeathReport.QueueFull;

            _claims.Add(new Claim
            {
                Id = id,
                Sender = sender,
                Prefab = prefab,
                PrefabHash = prefabHash,
                BossKey = bossKey,
                X = x,
                Y = y,
                Z = z,
                Since = now,
                Reachable = reachable,
                OwnerRevision = ownerRevision,

                // Moments before the destroyed packet a server can still apply a protected
                // ownership transfer for this same valid boss.
                OwnerSeen = OwnedUntilLately(now, id, sender)
            });
            // Held means the claim waits for Destroyed; nothing is granted yet.
            return DeathReport.Held;
        }

        /// <summary>A client observed its own local defeat key.  Marks that sender's matching
        /// claims as having seen the key.</summary>
        public int DefeatKeySet(long actor, string key)
        {
            var changed = 0;
            // Only claims that already exist are marked. A key seen before the report is not kept,
            // and an already marked claim is not counted again.
            if (actor == 0 || string.IsNullOrEmpty(key)) return changed;

            for (int i = 0; i < _claims.Count; i++)
            {
                if (_claims[i].Sender != actor || _claims[i].KeySeen) continue;
                if (!string.Equals(_claims[i].BossKey, key, StringComparison.Ordinal)) continue;

                _claims[i].KeySeen = true;
                changed++;
            }

            return changed;
        }

        /// <summary>Remember that a peer recently owned a boss.  Must run before its local object is
        /// destroyed, otherwise the next reporter update already names a new owner.</summary>
        public void OwnerLeft(float now, BossId id, long owner)
        {
            if (owner == 0) return;
            for (int i = 0; i < _claims.Count; i++)
            {
                if (_claims[i].Sender == owner && _claims[i].Id.Equals(id))
                    _claims[i].OwnerSeen = true;
            }

            var oldest = 0;
            for (int i = 0; i < _owners.Count; i++)
            {
                if (_owners[i].Owner == owner)
                {
                    var p = _owners[i];
                    // Refreshing an existing entry restarts its grace from now without growing the
                    // list.
                    if (p.Id.Equals(id)) { _owners[i] = new PastOwner { Id = id, Owner = owner, Until = now }; return; }
                }

                // This tracks the entry with the earliest Until, which is the one evicted when the
                // list is full.
                if (_owners[i].Until < _owners[oldest].Until) oldest = i;
            }

            // A drop/reconnect can leave entries behind if no heartbeat swept them afterwards.
            // Replace the stalest one instead of allowing unbounded memory.
            if (_owners.Count >= MaxPastOwners) _owners.RemoveAt(oldest);
            _owners.Add(new PastOwner { Id = id, Owner = owner, Until = now });
        }

        bool OwnedUntilLately(float now, BossId id, long owner)
        {
            for (int i = 0; i < _owners.Count; i++)
            {
                if (_owners[i].Owner != owner) continue;
                if (!_owners[i].Id.Equals(id)) continue;
                if (now - _owners[i].Until <= OwnerGrace) return true;
            }

            return false;
        }

        /// <summary>A watched boss disappeared.  Returns the grant only when it clears both gates.</summary>
        /// <remarks>
        /// <paramref name="actor" /> is the peer that destroyed the object.  A claim is credited only
        /// when that peer is its reporter; 0 or any other peer ends it as
        /// <see cref="DeathVerdict.DestroyedByAnotherPeer" />.
        /// </remarks>
        public DeathVerdict Destroyed(float now, long actor, BossId id, long owner, int ownerRevision, int prefabHash, float x, float y,
                                      float z, out DeathCredit credit)
        {
            credit = default(DeathCredit);
            var verdict = DeathVerdict.NoReport;
            for (int i = _claims.Count - 1; i >= 0; i--)
            {
                if (!_claims[i].Id.Equals(id)) continue;

                var claim = _claims[i];
                // Every claim for this id is removed whatever the verdict, so a destroyed boss
                // leaves no claim behind.
                _claims.RemoveAt(i);
                // Keep removing every matching claim, but do not let a later file-order claim
                // overwrite the verdict for this boss.  Remote callbacks are intentionally not
                // globally ordered, so the set must be permutation-stable.
                if (verdict == DeathVerdict.Credit || verdict == DeathVerdict.TooSoon) continue;
                verdict = Judge(claim, now, actor, owner, ownerRevision, prefabHash);
                // The spacing check runs after Judge, so only a claim that passed every gate is
                // throttled. Once TooSoon is reached, no later claim for this boss can credit it.
                if (verdict == DeathVerdict.Credit && TooSoon(now, claim.Sender, claim.BossKey))
                    verdict = DeathVerdict.TooSoon;
                if (verdict != DeathVerdict.Credit) continue;
                // A charge is spent only on a credit, so a rejected claim never costs the sender
                // one.
                Spaced(now, claim.Sender, claim.BossKey);

                credit = new DeathCredit
                {
                    Id = id,
                    Sender = claim.Sender,
                    Prefab = claim.Prefab,
                    BossKey = claim.BossKey
                };

                // A claim the host could not reach keeps the reported position only until a valid
                // position from the destruction replaces it.
                if (claim.Reachable || !Finite(x) || !Finite(y) || !Finite(z))
                {
                    credit.X = claim.X;
                    credit.Y = claim.Y;
                    credit.Z = claim.Z;
                }
                else
                {
                    credit.X = x;
                    credit.Y = y;
                    credit.Z = z;
                }
            }

            // The boss is gone, so its ownership history is dropped here rather than left for
            // Expire.
            for (var i = _owners.Count - 1; i >= 0; i--)
                if (_owners[i].Id.Equals(id)) _owners.RemoveAt(i);

            if (verdict == DeathVerdict.Credit)
            {
                Remember(id);
                // Destroyed removes at least the claim behind this grant, so claims plus grants
                // never grow and the MaxWork bound checked in Report still holds.
                _ready.Add(credit);
            }

            return verdict;
        }

        DeathVerdict Judge(Claim claim, float now, long actor, long owner, int ownerRevision, int prefabHash)
        {
            if (actor == 0 || actor != claim.Sender)
                return DeathVerdict.DestroyedByAnotherPeer;
            // Ownership passes when the destroy names the reporter as owner, when the reporter
            // owned the boss within the grace, or when the claim carries a revision newer than the
            // destroy's. For example, claim revision 7 against destroy revision 6 passes, while 6
            // against 6 fails. The default -1 never passes on revision alone.
            if (owner != claim.Sender && !claim.OwnerSeen && !OwnedUntilLately(now, claim.Id, claim.Sender)
                && (claim.OwnerRevision < 0 || claim.OwnerRevision <= ownerRevision))
                return DeathVerdict.ReporterNotOwner;
            if (prefabHash != claim.PrefabHash) return DeathVerdict.WrongPrefab;
            if (!claim.KeySeen) return DeathVerdict.NoDefeatKey;

            return DeathVerdict.Credit;
        }

        /// <summary>Take the next grant.</summary>
        public bool Next(out DeathCredit credit)
        {
            if (_ready.Count == 0)
            {
                credit = default(DeathCredit);
                return false;
            }

            // Grants leave in the order bosses were credited, except that retries go back to the
            // head.
            credit = _ready[0];
            _ready.RemoveAt(0);
            return true;
        }
        /// <summary>Send up to <see cref="SendPerTick" /> grants.</summary>
        /// <remarks>
        /// Called from the repeating server heartbeat.  Keeping the loop here lets the retry
        /// behaviour be tested without a running host.
        /// </remarks>
        /// <returns>How many grants were handed to <paramref name="send" /> without throwing.</returns>
        public int SendDue(Action<DeathCredit> send, Action<DeathCredit, Exception> gaveUp)
        {
            var sent = 0;
            int sends = 0;
            // Failed attempts count toward sends, so at most SendPerTick deliveries are tried per
            // heartbeat even when every one throws.
            while (sends < SendPerTick && Next(out var credit))
            {
                try
                {
                    send(credit);
                    sent++;
                }
                catch (Exception e)
                {
                    // The credit is returned to the head of the queue and retried once per
                    // heartbeat, up to MaxSendAttempts.  Once it is given up, the credits behind
                    // it are sent in the same heartbeat.
                    if (Retry(credit)) break;
                    // This is reached only on the third failure. The first two failures put the
                    // credit back at the head and end this heartbeat, so one failing credit holds
                    // the rest back for up to two heartbeats.
                    gaveUp?.Invoke(credit, e);
                }
                sends++;
            }

            return sent;
        }

        public bool Retry(DeathCredit credit)
        {
            // Attempts counts failed sends. With MaxSendAttempts at 3, the first two failures
            // requeue the credit and the third drops it.
            credit.Attempts++;
            if (credit.Attempts >= MaxSendAttempts) return false;

            // The credit goes back at the head so it keeps its place ahead of later grants.
            _ready.Insert(0, credit);
            return true;
        }

        /// <summary>Drop watches whose boss has been gone past the wait window.</summary>
        /// <remarks>Called from host heartbeats, so abandoned state does not accumulate or deliver
        /// a stale grant.</remarks>
        public int Expire(float now)
        {
            var expired = 0;
            for (int i = _claims.Count - 1; i >= 0; i--)
            {
                // A claim is dropped once it has waited WaitSeconds or longer; a destroy after
                // that finds no report.
                if (now - _claims[i].Since < WaitSeconds) continue;

                _claims.RemoveAt(i);
                expired++;
            }

            for (int i = _owners.Count - 1; i >= 0; i--)
                if (now - _owners[i].Until > OwnerGrace) _owners.RemoveAt(i);

            for (int i = _lastCredit.Count - 1; i >= 0; i--)
                if (Left(_lastCredit[i], now) >= CreditBurst) _lastCredit.RemoveAt(i);
            return expired;
        }

        void Remember(BossId id)
        {
            if (!_credited.Add(id)) return;

            // Once more than MaxCredited ids are held, the oldest are forgotten first. An id that
            // old is no longer refused as AlreadyCredited.
            _creditOrder.Enqueue(id);
            while (_creditOrder.Count > MaxCredited) _credited.Remove(_creditOrder.Dequeue());
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        sealed class Claim
        {
            public BossId Id;
            public long Sender;
            public string Prefab;
            public string BossKey;
            public int PrefabHash;
            public int OwnerRevision;
            public bool OwnerSeen;
            public float X, Y, Z, Since;
            public bool KeySeen;

            /// <summary>False when the host had no zone around the reported position.  Such a
            /// claim's credit takes the position seen at destruction when it is valid.</summary>
            public bool Reachable;
        }
        readonly List<SpacingRecord> _lastCredit = new List<SpacingRecord>(MaxWork);
        public const int MaxSpacingRecords = 64;

        /// <summary>How many credits of one boss key one sender may earn back to back.</summary>
        public const int CreditBurst = 3;

        /// <summary>A peer that recently owned a boss, and when it stopped.</summary>
        struct PastOwner
        {
            public BossId Id;
            public long Owner;
            public float Until;
        }
        readonly float _spacing;

        /// <summary>Send attempts after which a credit is dropped, so a credit that cannot be
        /// delivered does not stay at the head of the queue forever.</summary>
        public const int MaxSendAttempts = 3;

        /// <summary>Seconds one credit charge takes to recover.</summary>
        public const float CreditSpacing = 60f;

        public BossDeathLedger() : this(CreditSpacing) { }

        /// <summary>Creates a ledger whose credit charges recover one per <paramref name="spacing" />
        /// seconds; zero or less disables spacing.</summary>
        public BossDeathLedger(float spacing)
        {
            // Negative spacing is clamped to zero, which disables spacing.
            _spacing = Math.Max(0f, spacing);
        }
        struct SpacingRecord
        {
            public long Sender;
            public string BossKey;
            public float At;

            /// <summary>0..3; a charge is available at 1.</summary>
            public float Left;
        }
        float Left(SpacingRecord r, float now)
        {
            // Charges recover linearly and are capped at CreditBurst. With 60 s spacing, a record
            // left at 0 regains one charge after 60 s and is full again after 180 s.
            return Math.Min(CreditBurst, r.Left + Math.Max(0f, now - r.At) / _spacing);
        }

        int Find(long sender, string key)
        {
            for (int i = 0; i < _lastCredit.Count; i++)
                if (_lastCredit[i].Sender == sender &&
                    string.Equals(_lastCredit[i].BossKey, key, StringComparison.Ordinal)) return i;
            return -1;
        }

        bool TooSoon(float now, long sender, string key)
        {
            // Zero spacing disables the check, and no records are created then, because Spaced
            // returns first.
            if (_spacing <= 0f) return false;
            var i = Find(sender, key);
            return i >= 0 && Left(_lastCredit[i], now) < 1f;
        }
        void Spaced(float now, long sender, string key)
        {
            if (_spacing <= 0f) return;
            var i = Find(sender, key);
            // TooSoon has already ensured at least one charge, so Left minus 1 stays at or above
            // zero. Setting At to now folds the recovered fraction into Left.
            if (i >= 0) { _lastCredit[i] = new SpacingRecord { Sender = sender, BossKey = key, At = now, Left = Left(_lastCredit[i], now) - 1f }; return; }
            if (_lastCredit.Count >= MaxSpacingRecords)
            {
                // Drop the longest recovered record, so a fake sender cannot evict a genuinely
                // unfinished one from the series.
                var drop = 0;
                for (int j = 1; j < _lastCredit.Count; j++) if (Left(_lastCredit[j], now) > Left(_lastCredit[drop], now)) drop = j;
                _lastCredit.RemoveAt(drop);
            }
            // A first credit starts from a full burst and spends one charge. With 60 s spacing,
            // one sender can earn a key three times back to back, then once more every 60 s.
            _lastCredit.Add(new SpacingRecord { Sender = sender, BossKey = key, At = now, Left = CreditBurst - 1f });
        }
    }
}
