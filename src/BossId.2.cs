namespace CyriBex.Skills
{
	// Pure value type identifying a boss by user and id.
	public struct BossId : System.IEquatable<BossId>
	{
		public readonly long User;
		public readonly uint Id;

		public BossId(long user, uint id)
		{
			User = user;
			Id = id;
		}

		public bool Equals(BossId other) { return User == other.User && Id == other.Id; }
		public override bool Equals(object obj) { return obj is BossId other && Equals(other); }
		/// <summary>
		/// unchecked lets the multiply wrap. Equal values hash alike, since equality compares both
		/// fields.
		/// </summary>
		public override int GetHashCode() { unchecked { return User.GetHashCode() * 397 ^ (int)Id; } }
	}
}
