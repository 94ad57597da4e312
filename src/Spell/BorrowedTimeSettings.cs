namespace SpellBrigadeHourglassMage.Spell;

// One run's Borrowed Time settings, shared by every hook.
public sealed class BorrowedTimeSettings
{
	public WoundMode Mode = WoundMode.HitTicks;
	/// <summary>
	/// FireRateFor turns this 4 s into 0.25 shots per second.
	/// </summary>
	public float Cooldown = 4f;
	public int Bolts = 1;
	/// <summary>
	/// Multiplies the host spell's base projectile damage once per attribute set.
	/// </summary>
	public float BoltDamageFactor = 0.5f;
	public int MaxTicks = 10;
	public float DotFraction = 0.2f;
	public float DotInterval = 0.5f;
	public WoundDotMode DotMode;
	public float WoundDuration = 3f;
	public float WoundRecord = 0.4f;
	// Long-activation cap, and the activation threshold as a fraction of the boss's max HP.
	public float WoundMaxDuration = 5f;
	public float GrowAtFractionOfMaxHp = 0.5f;
	public float TransferRadius = 3f;
}
