/*
 * Tracks magazine and reserve round counts per weapon core type. InitWeapon sets both,
 * ConsumeFromMag drains the magazine, AddReserve tops up the reserve, and Reload moves rounds
 * between them; types never initialised read as zero.
 */
using Godot;

public class AmmunitionLogic
{
    // type -> patrons in mag
    private readonly Godot.Collections.Dictionary<WeaponData.ECoreType, int> _mag = new();

    // type -> patrons in reserve
    private readonly Godot.Collections.Dictionary<WeaponData.ECoreType, int> _reserve = new();

    #region Init

    public void InitWeapon(WeaponData.ECoreType type,
                           int magSize,
                           int reserveAmount)
    {
        _mag[type] = magSize;
        _reserve[type] = reserveAmount;
    }

    #endregion

    #region Query

    public bool HasAmmoInMag(WeaponData.ECoreType type)
        => GetMag(type) > 0;

    public int GetMag(WeaponData.ECoreType type)
        => _mag.TryGetValue(type, out int value) ? value : 0;

    public int GetReserve(WeaponData.ECoreType type)
        => _reserve.TryGetValue(type, out int value) ? value : 0;

    #endregion

    #region Modify

    public void ConsumeFromMag(WeaponData.ECoreType type, int amount = 1)
    {
        if (!_mag.ContainsKey(type))
            return;

        // Clamped at zero, so consuming more than remain empties the magazine instead of going
        // negative.
        _mag[type] = Mathf.Max(0, _mag[type] - amount);
    }

    public void AddReserve(WeaponData.ECoreType type, int amount)
    {
        _reserve[type] = GetReserve(type) + amount;
    }

    /// <summary>
    /// Returns false only when the reserve is zero or less. Example: magSize 30, mag 12, reserve 10
    /// gives missing 18 and toLoad 10, so mag becomes 22 and reserve 0.
    /// </summary>
    public bool Reload(WeaponData.ECoreType type, int magSize)
    {
        int reserve = GetReserve(type);
        if (reserve <= 0)
            return false;

        int currentMag = GetMag(type);
        int missing = magSize - currentMag;

        int toLoad = Mathf.Min(missing, reserve);

        _mag[type] = currentMag + toLoad;
        _reserve[type] = reserve - toLoad;

        return true;
    }

    #endregion
}
