/// <summary>
/// Enemy states numbered from zero; the trailing kNum equals three, the count of states above it.
/// </summary>
public enum EEnemyState
{
    kIdle,
    kSniper,
    kMeleeAttack,
    kNum,
};
