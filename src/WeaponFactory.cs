/*
 * Generates weapon data as a Godot resource. A weapon gets random core and fire types, base stats
 * drawn from ranges chosen by core type, and one part per joint built from a template model with
 * joint-specific stat ranges and optional mechanics. Crossover breeds two weapons into a child by
 * blending stats and mixing parts. Create spawns the weapon scene. Each method that draws numbers
 * builds its own RandomNumberGenerator, seeded from Seed when UseSeed is set, so with a seed every
 * such call restarts the same sequence. Debug-only exports write random samples or crossover
 * generations to JSON.
 */
using Godot;
using Godot.Collections;
using System;

[GlobalClass]
public partial class WeaponFactory : Resource
{
    /// <summary>
    /// GetRandomWeaponData picks one scene from this pool with a uniform draw.
    /// </summary>
    [Export] public Array<PackedScene> ProjectileScenes { get; set; } = [];
    /// <summary>
    /// Create instantiates this scene and casts its root to Weapon.
    /// </summary>
    [Export] private PackedScene _weaponScene;
    /// <summary>
    /// Template parts: GetRandomWeaponPartData filters them by Joint and copies only Joint and
    /// Model from the pick.
    /// </summary>
    [Export] private Array<WeaponPartData> PartsModels;
    /// <summary>
    /// Source of mechanics for both GetRandomMechanics and the mutation step in crossover.
    /// </summary>
    [Export] private Array<MechanicsData> MechanicsPool;

    /// <summary>
    /// Base modifier ranges, chosen by GetLimitsByCoreType from the weapon's core type.
    /// </summary>
    [Export] private ModLimits _coreLimitAuto;
    [Export] private ModLimits _coreLimitShotGun;
    [Export] private ModLimits _coreLimitSniper;

    /// <summary>
    /// Part modifier ranges, chosen by GetLimitsByPartAndCore from the joint and core type
    /// together.
    /// </summary>
    [Export] private ModLimits _limitsBarrelAuto;
    [Export] private ModLimits _limitsBarrelShotgun;
    [Export] private ModLimits _limitsBarrelSniper;
    [Export] private ModLimits _limitsMagAuto;
    [Export] private ModLimits _limitsMagShotgun;
    [Export] private ModLimits _limitsMagSniper;
    [Export] private ModLimits _limitsButtAuto;
    [Export] private ModLimits _limitsButtShotgun;
    [Export] private ModLimits _limitsButtSniper;
    [Export] private ModLimits _limitsScopeAuto;
    [Export] private ModLimits _limitsScopeShotgun;
    [Export] private ModLimits _limitsScopeSniper;

    /// <summary>
    /// Read only by CrossoverModifier, which passes each stat's Min field as the curse fraction and
    /// its Max field as the buff fraction to BlendStat, not as a range.
    /// </summary>
    [Export] private ModLimits _crossoverLimits;
    /// <summary>
    /// Only the ScaleMul range is read; if this is unset, the projectile scale stays 1.
    /// </summary>
    [Export] private ModLimits _projectileLimits;
    /// <summary>
    /// Per-stat probabilities in BlendStat, each tested against its own Randf draw.
    /// </summary>
    [Export] private float _buffChance;
    [Export] private float _curseChance;

    /// <summary>
    /// Templates for the fixed getters; their models and mechanics are kept and their stats
    /// rerolled.
    /// </summary>
    [Export] public WeaponData PredefinedAutoGun;
    [Export] public WeaponData PredefinedSniper;
    [Export] public WeaponData PredefinedShotGun;
    
    /// <summary>
    /// Also decides whether _ValidateProperty shows Seed in the inspector.
    /// </summary>
    [Export] public bool UseSeed = false;
    [Export] public ulong Seed = 0UL;

    /// <summary>
    /// Chance that GetRandomMechanics returns one mechanic: with 0.3, a draw of 0.25 yields one, a
    /// draw of 0.3 or more yields none.
    /// </summary>
    [Export] public float MechanicsChance = 0.3f;
    /// <summary>
    /// Chance that a crossover part gains one extra mechanic it did not inherit.
    /// </summary>
    [Export] public float MutationChance = 0.2f;

    /// <summary>
    /// Any core type not listed maps to null.
    /// </summary>
    private ModLimits GetLimitsByCoreType(WeaponData.ECoreType type)
    {
        return type switch
        {
            WeaponData.ECoreType.kMachineGun => _coreLimitAuto,
            WeaponData.ECoreType.kShotGun    => _coreLimitShotGun,
            WeaponData.ECoreType.kSniper     => _coreLimitSniper,
            _                                => null
        };
    }


    /// <summary>
    /// Matches on the joint and core pair; any pair not listed returns null.
    /// </summary>
    private ModLimits GetLimitsByPartAndCore(WeaponPartData.EWeaponPartJoint joint, WeaponData.ECoreType coreType)
    {
        return (joint, coreType) switch
        {
            (WeaponPartData.EWeaponPartJoint.EBarrel, WeaponData.ECoreType.kMachineGun) => _limitsBarrelAuto,
            (WeaponPartData.EWeaponPartJoint.EBarrel, WeaponData.ECoreType.kShotGun)   => _limitsBarrelShotgun,
            (WeaponPartData.EWeaponPartJoint.EBarrel, WeaponData.ECoreType.kSniper)    => _limitsBarrelSniper,
            (WeaponPartData.EWeaponPartJoint.EMag, WeaponData.ECoreType.kMachineGun)    => _limitsMagAuto,
            (WeaponPartData.EWeaponPartJoint.EMag, WeaponData.ECoreType.kShotGun)      => _limitsMagShotgun,
            (WeaponPartData.EWeaponPartJoint.EMag, WeaponData.ECoreType.kSniper)       => _limitsMagSniper,
            (WeaponPartData.EWeaponPartJoint.EButt, WeaponData.ECoreType.kMachineGun)   => _limitsButtAuto,
            (WeaponPartData.EWeaponPartJoint.EButt, WeaponData.ECoreType.kShotGun)     => _limitsButtShotgun,
            (WeaponPartData.EWeaponPartJoint.EButt, WeaponData.ECoreType.kSniper)      => _limitsButtSniper,
            (WeaponPartData.EWeaponPartJoint.EScope, WeaponData.ECoreType.kMachineGun)  => _limitsScopeAuto,
            (WeaponPartData.EWeaponPartJoint.EScope, WeaponData.ECoreType.kShotGun)    => _limitsScopeShotgun,
            (WeaponPartData.EWeaponPartJoint.EScope, WeaponData.ECoreType.kSniper)     => _limitsScopeSniper,
            _ => null
        };
    }

    public override void _ValidateProperty(Dictionary property)
    {
        // Hides Seed from the editor while UseSeed is off; the stored value is kept.
        if(property["name"].AsString() == "Seed" && !UseSeed) 
            property["usage"] = (Variant)(int)PropertyUsageFlags.NoEditor;
    }


    /// <summary>
    /// Returns either an empty array or an array holding exactly one mechanic from the pool.
    /// </summary>
    public Array<MechanicsData> GetRandomMechanics()
    {
        if (MechanicsPool == null || MechanicsPool.Count == 0) return new();

        var rng = new RandomNumberGenerator();
        if (UseSeed) rng.Seed = Seed;
        else rng.Randomize();
        // A draw at or above MechanicsChance means no mechanic.
        if (rng.Randf() >= MechanicsChance) return new();
        return [MechanicsPool[rng.RandiRange(0, MechanicsPool.Count - 1)]];
    }

    /// <summary>
    /// Uses the caller's rng so its draws continue Crossover's sequence. Without a mutation it
    /// returns the inherited array object itself, so the child part shares it with the parent.
    /// </summary>
    private Array<MechanicsData> TryMutate(Array<MechanicsData> inherited, RandomNumberGenerator rng)
    {
        if (MechanicsPool == null || MechanicsPool.Count == 0) return inherited;
        if (rng.Randf() >= MutationChance) return inherited;

        var candidates = new Array<MechanicsData>();
        foreach (var m in MechanicsPool)
            if (!inherited.Contains(m)) candidates.Add(m);

        if (candidates.Count == 0) return inherited;

        // Copies before adding, so the parent's mechanics array is left unchanged.
        var result = new Array<MechanicsData>(inherited);
        result.Add(candidates[rng.RandiRange(0, candidates.Count - 1)]);
        return result;
    }

    /// <summary>
    /// Draws each stat uniformly within its limits. Integer ranges include both ends: MagSizeMin 10
    /// and MagSizeMax 30 give any whole number from 10 to 30.
    /// </summary>
    public ModifierData GetRandomModifierData(ModLimits limits)
    {
        var rng = new RandomNumberGenerator();
        if (UseSeed) rng.Seed = Seed;
        else rng.Randomize();

        return new ModifierData
        {
            Damage = rng.RandfRange(limits.DamageMin, limits.DamageMax),
            ProjectileVelocity = rng.RandfRange(limits.ProjectileVelocityMin, limits.ProjectileVelocityMax),
            FireRate = rng.RandfRange(limits.FireRateMin, limits.FireRateMax),
            ReloadSpeed = rng.RandfRange(limits.ReloadSpeedMin, limits.ReloadSpeedMax),
            MagSize = (uint)rng.RandiRange((int)limits.MagSizeMin, (int)limits.MagSizeMax),
            Spread = rng.RandfRange(limits.SpreadMin, limits.SpreadMax),
            PelletsCount = rng.RandiRange(limits.PelletsCountMin, limits.PelletsCountMax),
        };
    }

    public ModifierData GetRandomModifierDataByPart(WeaponPartData.EWeaponPartJoint joint, WeaponData.ECoreType coreType)
    {
        // Chooses the part's ranges from the joint and core pair, then draws the stats.
        return GetRandomModifierData(GetLimitsByPartAndCore(joint, coreType));
    }

    /// <summary>
    /// Picks one template model for the joint and gives it fresh mechanics and a fresh modifier.
    /// Returns null when no template matches; GetRandomWeaponPartsData then leaves that joint out.
    /// </summary>
    public WeaponPartData GetRandomWeaponPartData(WeaponPartData.EWeaponPartJoint joint, WeaponData.ECoreType coreType)
    {
        // Only templates whose Joint matches are candidates.
        var candidates = new Array<WeaponPartData>();
        foreach (var partModel in PartsModels)
            if (partModel.Joint == joint) candidates.Add(partModel);

        if (candidates.Count == 0)
        {
            GD.PushWarning($"WeaponFactory: no parts found for joint {joint}");
            return null;
        }

        var rng = new RandomNumberGenerator();
        if (UseSeed) rng.Seed = Seed;
        else rng.Randomize();

        // Picks uniformly among the matching templates.
        var picked = candidates[rng.RandiRange(0, candidates.Count - 1)];

        return new WeaponPartData
        {
            Joint = picked.Joint,
            Model = picked.Model,
            Mechanics = GetRandomMechanics(),
            Modifier = GetRandomModifierDataByPart(picked.Joint, coreType),
        };
    }

    /// <summary>
    /// Builds a weapon that keeps the template's joints, models, mechanics references and
    /// ProjectileData. The base modifier and every part modifier are rerolled from the limits of
    /// the template's core type.
    /// </summary>
    private WeaponData CreateFromPredefined(WeaponData predefined)
    {
        var parts = new Array<WeaponPartData>();
        foreach (var part in predefined.Parts)
        {
            parts.Add(new WeaponPartData
            {
                Joint = part.Joint,
                Model = part.Model,
                Mechanics = part.Mechanics,
                Modifier = GetRandomModifierDataByPart(part.Joint, predefined.CoreType),
            });
        }

        return new WeaponData
        {
            FireType = predefined.FireType,
            CoreType = predefined.CoreType,
            ProjectileData = predefined.ProjectileData,
            ModifierData = GetRandomModifierData(GetLimitsByCoreType(predefined.CoreType)),
            Parts = parts,
        };
    }


    /// <summary>
    /// Lerps between the two parent values with a random weight, then applies an independent buff
    /// and curse roll; when both or neither hit, the value is unchanged. Example: 10 and 20 with
    /// weight 0.5 give 15; a buff alone at 0.2 gives 18, a curse alone at 0.1 gives 13.5.
    /// </summary>
    private float BlendStat(float valA, float valB, float debuffPct, float buffPct, RandomNumberGenerator rng)
    {
        float blended = Mathf.Lerp(valA, valB, rng.Randf());

        bool hasBuff = rng.Randf() < _buffChance;
        bool hasCurse = rng.Randf() < _curseChance;

        if (hasBuff && !hasCurse) blended += blended * buffPct;
        else if (hasCurse && !hasBuff) blended -= blended * debuffPct;

        return blended;
    }

    /// <summary>
    /// Takes three draws per stat, in the order written. The casts truncate MagSize and
    /// PelletsCount, so a blended 7.9 becomes 7.
    /// </summary>
    private ModifierData CrossoverModifier(ModifierData a, ModifierData b, RandomNumberGenerator rng)
    {
        return new ModifierData
        {
            Damage = BlendStat(a.Damage, b.Damage,
                _crossoverLimits.DamageMin, _crossoverLimits.DamageMax, rng),
            ProjectileVelocity = BlendStat(a.ProjectileVelocity, b.ProjectileVelocity,
                _crossoverLimits.ProjectileVelocityMin, _crossoverLimits.ProjectileVelocityMax, rng),
            FireRate = BlendStat(a.FireRate, b.FireRate,
                _crossoverLimits.FireRateMin, _crossoverLimits.FireRateMax, rng),
            ReloadSpeed = BlendStat(a.ReloadSpeed, b.ReloadSpeed,
                _crossoverLimits.ReloadSpeedMin, _crossoverLimits.ReloadSpeedMax, rng),
            MagSize = (uint)BlendStat(a.MagSize, b.MagSize,
                _crossoverLimits.MagSizeMin, _crossoverLimits.MagSizeMax, rng),
            Spread = BlendStat(a.Spread, b.Spread,
                _crossoverLimits.SpreadMin, _crossoverLimits.SpreadMax, rng),
            PelletsCount = (int)BlendStat(a.PelletsCount, b.PelletsCount,
                _crossoverLimits.PelletsCountMin, _crossoverLimits.PelletsCountMax, rng),
        };
    }

    /// <summary>
    /// The child's parts follow parent a's order. Joints found only in b are dropped, and each part
    /// of a with a matching joint in b is blended with that part.
    /// </summary>
    public WeaponData Crossover(WeaponData a, WeaponData b)
    {
        var rng = new RandomNumberGenerator();
        if (UseSeed) rng.Seed = Seed;
        else rng.Randomize();

        var parts = new Array<WeaponPartData>();
        foreach (var partA in a.Parts)
        {
            WeaponPartData partB = null;
            // Takes the first part of b with the same joint and ignores any later duplicates.
            foreach (var pb in b.Parts)
                if (pb.Joint == partA.Joint)
                {
                    partB = pb;
                    break;
                }

            // A part with no partner in b is added as the same object, not a copy.
            if (partB == null) { parts.Add(partA); continue; }

            // A coin flip where 1 picks a. The chosen mechanics then go through a possible
            // mutation.
            var rawMechanics = rng.RandiRange(0, 1) == 1 ? partA.Mechanics : partB.Mechanics;
            var mechanics = TryMutate(rawMechanics, rng);

            parts.Add(new WeaponPartData
            {
                Joint = partA.Joint,
                Model = rng.RandiRange(0, 1) == 1 ? partA.Model : partB.Model,
                Mechanics = mechanics,
                Modifier = CrossoverModifier(partA.Modifier, partB.Modifier, rng),
            });
        }

        // Core type is chosen apart from the parts, so the child's core may differ from the core
        // whose limits produced a part's stats.
        return new WeaponData
        {
            FireType = rng.RandiRange(0, 1) == 1 ? a.FireType : b.FireType,
            CoreType = rng.RandiRange(0, 1) == 1 ? a.CoreType : b.CoreType,
            ProjectileData = rng.RandiRange(0, 1) == 1 ? a.ProjectileData : b.ProjectileData,
            ModifierData = CrossoverModifier(a.ModifierData, b.ModifierData, rng),
            Parts = parts,
        };
    }


    /// <summary>
    /// Each call returns a new weapon from the template with freshly rolled stats.
    /// </summary>
    public WeaponData GetAutoGunData() => CreateFromPredefined(PredefinedAutoGun);
    public WeaponData GetSniperData() => CreateFromPredefined(PredefinedSniper);
    public WeaponData GetShotGunData() => CreateFromPredefined(PredefinedShotGun);

    /// <summary>
    /// Generates a random weapon, then rerolls all of its modifiers through CreateFromPredefined;
    /// its models and mechanics stay.
    /// </summary>
    public WeaponData GetRandomGunData() => CreateFromPredefined(GetRandomWeaponData());

    public WeaponData GetRandomWeaponData()
    {
        var rng = new RandomNumberGenerator();
        if (UseSeed) rng.Seed = Seed;
        else rng.Randomize();

        // Enum values come in declaration order, and each type is picked with one uniform index
        // draw.
        var fireTypes = Enum.GetValues<WeaponData.EFireType>();
        var coreTypes = Enum.GetValues<WeaponData.ECoreType>();
        // The core type is drawn first, so it can select both the base limits and the part limits.
        var coreType = coreTypes[rng.RandiRange(0, coreTypes.Length - 1)];

        return new WeaponData
        {
            FireType = fireTypes[rng.RandiRange(0, fireTypes.Length - 1)],
            CoreType = coreType,
            ModifierData = GetRandomModifierData(GetLimitsByCoreType(coreType)),
            ProjectileData = new ProjectileData
            {
                Projectile = ProjectileScenes[rng.RandiRange(0, ProjectileScenes.Count - 1)],
                ScaleMul = _projectileLimits != null
                    ? rng.RandfRange(_projectileLimits.ScaleMulMin, _projectileLimits.ScaleMulMax)
                    : 1f,
            },

            Parts = GetRandomWeaponPartsData(coreType),
        };
    }

    /// <summary>
    /// Adds one entry per joint enum value in declaration order. A joint with no part template
    /// gets no entry.
    /// </summary>
    public Array<WeaponPartData> GetRandomWeaponPartsData(WeaponData.ECoreType coreType)
    {
        // Goes through every joint value in declaration order, one part per joint.
        var result = new Array<WeaponPartData>();

        var jointValues = Enum.GetValues<WeaponPartData.EWeaponPartJoint>();

        foreach (WeaponPartData.EWeaponPartJoint joint in jointValues)
        {
            var part = GetRandomWeaponPartData(joint, coreType);
            // Joints with no template return null and are skipped, so the list can be shorter than
            // the joint count.
            if (part != null) result.Add(part);
        }

        return result;
    }

    public Weapon Create(WeaponData data, Node parent, Transform3D? transform = null)
    {
        // The scene root must be a Weapon for this cast to succeed.
        var weapon = _weaponScene.Instantiate<Weapon>();
        // Data is set before AddChild, so it is already present when the node enters the tree.
        weapon.Data = data;
        parent.AddChild(weapon);

        // The transform is applied after AddChild, so the global transform is resolved against the
        // parent in the tree.
        if (transform != null) 
            weapon.GlobalTransform = (Transform3D)transform;

        return weapon;
    }

   public void CHEAT_ExportCrossovers(int initialCount = 50, int generations = 10,
                                       string path = "res://weapon_crossovers.json")
    {
        // Does nothing outside debug builds.
        if (!OS.IsDebugBuild()) return;

        var rng = new RandomNumberGenerator();
        if (UseSeed) rng.Seed = Seed;
        else rng.Randomize();

        var gens = new Array<Dictionary>();

        var current = new Array<WeaponData>();
        for (int i = 0; i < initialCount; i++)
            current.Add(GetRandomWeaponData());

        // Generation 0 holds random weapons and has no parents.
        gens.Add(_BuildGenDict(current, 0, null));

        for (int gen = 1; gen <= generations; gen++)
        {
            // Each generation halves the population, rounding down. Starting from 50 this gives
            // 25, 12, 6, 3 and 1, then stops, so only generations 0 to 5 are written even when 10
            // are requested.
            if (current.Count < 2) break;

            var prev = current;
            current = new Array<WeaponData>();

            var indices = new System.Collections.Generic.List<int>();
            for (int i = 0; i < prev.Count; i++) indices.Add(i);
            // A Fisher-Yates shuffle of indices, so pairs are drawn at random without repeats.
            for (int i = indices.Count - 1; i > 0; i--)
            {
                int j = rng.RandiRange(0, i);
                (indices[i], indices[j]) = (indices[j], indices[i]);
            }

            var pairs = new System.Collections.Generic.List<(int, int)>();
            // With an odd count, the last shuffled weapon gets no partner and leaves no child.
            for (int i = 0; i + 1 < indices.Count; i += 2)
            {
                current.Add(Crossover(prev[indices[i]], prev[indices[i + 1]]));
                // The pair stores indices into the previous generation. Its position matches the
                // child's index in current.
                pairs.Add((indices[i], indices[i + 1]));
            }

            gens.Add(_BuildGenDict(current, gen, pairs));
        }

        var root = new Dictionary
        {
            ["initial_count"] = initialCount,
            ["generations"] = generations,
            ["gens"] = gens,
        };

        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        // FileAccess.Open returns null when the file cannot be opened. An error is logged and
        // nothing is written.
        if (file == null)
        {
            GD.PushError($"WeaponFactory: cannot open {path} for writing");
            return;
        }

        file.StoreString(Json.Stringify(root, "\t"));
        GD.Print($"[WeaponFactory] exported crossover sim ({initialCount} initial, {generations} gens) → {path}");
    }

    /// <summary>
    /// Tags each weapon with its generation and, when parent pairs are given, with the pair at the
    /// same index.
    /// </summary>
    private static Dictionary _BuildGenDict(Array<WeaponData> weapons, int gen,
                                              System.Collections.Generic.List<(int a, int b)> parentPairs)
    {
        var weaponArr = new Array<Dictionary>();
        for (int i = 0; i < weapons.Count; i++)
        {
            var d = SerializeWeapon(weapons[i], i);
            d["gen"] = gen;
            // Generation 0 passes null, so its weapons have no parents key.
            if (parentPairs != null && i < parentPairs.Count)
            {
                var (pa, pb) = parentPairs[i];
                d["parents"] = new Array<int> { pa, pb };
            }
            weaponArr.Add(d);
        }

        return new Dictionary
        {
            ["gen"] = gen,
            ["count"] = weapons.Count,
            ["weapons"] = weaponArr,
        };
    }

    /// <summary>
    /// With the default count of 0, the file holds an empty JSON array.
    /// </summary>
    public void CHEAT_ExportSamples(int count = 0, string path = "res://weapon_samples.json")
    {
        if (!OS.IsDebugBuild()) return;

        var arr = new Array<Dictionary>();
        for (int i = 0; i < count; i++)
        {
            var w = GetRandomWeaponData();
            arr.Add(SerializeWeapon(w, i));
        }

        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PushError($"WeaponFactory: cannot open {path} for writing");
            return;
        }

        var json = Json.Stringify(arr, "\t");
        file.StoreString(json);

        GD.Print($"[WeaponFactory] exported {count} samples → {path}");
    }

    /// <summary>
    /// A null modifier serializes as an empty dictionary. MagSize is cast to int before being
    /// stored in the dictionary.
    /// </summary>
    private static Dictionary SerializeModifier(ModifierData m) => m == null ? new() : new Dictionary
    {
        ["damage"] = m.Damage,
        ["projectile_velocity"] = m.ProjectileVelocity,
        ["fire_rate"] = m.FireRate,
        ["reload_speed"] = m.ReloadSpeed,
        ["mag_size"] = (int)m.MagSize,
        ["spread"] = m.Spread,
        ["pellets_count"] = m.PelletsCount,
    };

    private static Dictionary SerializeWeapon(WeaponData w, int index)
    {
        var parts = new Array<Dictionary>();
        foreach (var p in w.Parts)
        {
            // Null parts are omitted; joints that had no templates have no part at all, so a
            // weapon's part list in the output can be shorter than the joint count.
            if (p == null) continue;
            parts.Add(new Dictionary
            {
                ["joint"] = p.Joint.ToString(),
                ["modifier"] = SerializeModifier(p.Modifier),
            });
        }

        // Whatever CalculateModifier returns is written as computed next to the base stats, for
        // comparison.
        var computed = w.CalculateModifier();

        return new Dictionary
        {
            ["index"] = index,
            ["fire_type"] = w.FireType.ToString(),
            ["core_type"] = w.CoreType.ToString(),
            ["base"] = SerializeModifier(w.ModifierData),
            ["parts"] = parts,
            ["computed"] = SerializeModifier(computed),
        };
    }
}
