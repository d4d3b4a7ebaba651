/*
 * An equatable pair of a user number and an id, usable as a dictionary or set key; equality
 * compares both fields.
 */
using System;

namespace CyriBex.Skills
{
    // A value key compared by both of its parts rather than a string stitched together with a separator.
    public struct BossId : IEquatable<BossId>
    {
        public readonly long User;
        public readonly uint Id;

        public BossId(long user, uint id) { User = user; Id = id; }

        public bool Equals(BossId other) { return User == other.User && Id == other.Id; }
        public override bool Equals(object obj) { return obj is BossId other && Equals(other); }
        /// <summary>
        /// Unchecked lets the multiply overflow and the uint-to-int cast wrap.
        /// </summary>
        public override int GetHashCode() { unchecked { return (User.GetHashCode() * 397) ^ (int)Id; } }
    }
}
