/*
 * Checks the data rules behind weapon generation: ammunition bookkeeping, how WeaponData adds up
 * modifiers and builds projectile data, that factory-made guns stay inside the ModLimits held in
 * the factory's private fields, how Crossover inherits, seeds and mutates, and what the JSON
 * exports contain. The helpers read those private fields by name through reflection and turn each
 * joint and core type into a field name, so renaming a field in WeaponFactory breaks these tests.
 * Mod, Part and Gun build small guns with known numbers, so their sums can be checked by hand.
 * Tests that need the factory resource go through LoadFactory, which calls Start before loading
 * it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Godot;
using Xunit;
using Core = WeaponData.ECoreType;
using Joint = WeaponPartData.EWeaponPartJoint;

public class DataRuleTests : TestGame
{
    private WeaponFactory LoadFactory()
    {
        Start();
        return ResourceLoader.Load<WeaponFactory>("res://resources/WeaponFactory.tres");
    }

    /// <summary>
    /// Reads a private instance field by name. GetField returns null for an unknown name, so a
    /// misspelt or renamed field fails with a NullReferenceException, not an assertion message.
    /// </summary>
    private static T Field<T>(WeaponFactory factory, string name) =>
        (T)typeof(WeaponFactory).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(factory);

    private static ModLimits PartLimits(WeaponFactory factory, Joint joint, Core core)
    {
        // Joint names begin with E, which is dropped, and any core other than machine gun and
        // shotgun counts as sniper. For example, EBarrel with kShotGun reads _limitsBarrelShotgun,
        // while the core field below spells it ShotGun.
        string part = joint.ToString().Substring(1);
        string kind = core switch { Core.kMachineGun => "Auto", Core.kShotGun => "Shotgun", _ => "Sniper" };
        return Field<ModLimits>(factory, $"_limits{part}{kind}");
    }

    private static ModLimits CoreLimits(WeaponFactory factory, Core core) =>
        Field<ModLimits>(factory, core switch { Core.kMachineGun => "_coreLimitAuto", Core.kShotGun => "_coreLimitShotGun", _ => "_coreLimitSniper" });

    /// <summary>
    /// Both ends are widened by 1e-4 to absorb float rounding: with max 2, a value of 2.00005
    /// passes and 2.001 fails.
    /// </summary>
    private static void InRange(float value, float min, float max, string what)
    {
        Assert.True(value >= min - 1e-4f && value <= max + 1e-4f, $"{what} {value} outside [{min}, {max}]");
    }

    /// <summary>
    /// Checks all seven stats; MagSize and PelletsCount are compared as floats against the limits.
    /// </summary>
    private static void InLimits(ModifierData m, ModLimits l)
    {
        Assert.NotNull(m);
        InRange(m.Damage, l.DamageMin, l.DamageMax, "Damage");
        InRange(m.ProjectileVelocity, l.ProjectileVelocityMin, l.ProjectileVelocityMax, "ProjectileVelocity");
        InRange(m.FireRate, l.FireRateMin, l.FireRateMax, "FireRate");
        InRange(m.ReloadSpeed, l.ReloadSpeedMin, l.ReloadSpeedMax, "ReloadSpeed");
        InRange(m.MagSize, l.MagSizeMin, l.MagSizeMax, "MagSize");
        InRange(m.Spread, l.SpreadMin, l.SpreadMax, "Spread");
        InRange(m.PelletsCount, l.PelletsCountMin, l.PelletsCountMax, "PelletsCount");
    }

    /// <summary>
    /// The gun's own modifier is held to the core limits, and each part's modifier to the limits
    /// for its joint under the gun's core type.
    /// </summary>
    private static void WeaponInLimits(WeaponFactory factory, WeaponData w)
    {
        InLimits(w.ModifierData, CoreLimits(factory, w.CoreType));
        foreach (var part in w.Parts)
            InLimits(part.Modifier, PartLimits(factory, part.Joint, w.CoreType));
    }

    /// <summary>
    /// Velocity copies damage, so a gun's computed velocity tracks its damage; WeaponDataRules
    /// relies on this.
    /// </summary>
    private static ModifierData Mod(float damage, uint mag = 10) =>
        new ModifierData { Damage = damage, ProjectileVelocity = damage, FireRate = 1, ReloadSpeed = 1, MagSize = mag, Spread = 0.1f, PelletsCount = 1 };

    private static WeaponPartData Part(Joint joint, params MechanicsData[] mechanics) =>
        new WeaponPartData { Joint = joint, Modifier = Mod(1), Mechanics = new Godot.Collections.Array<MechanicsData>(mechanics) };

    /// <summary>
    /// Base damage is 10 and each Part adds Mod(1), so a gun with two parts sums to damage and
    /// velocity 12.
    /// </summary>
    private static WeaponData Gun(params WeaponPartData[] parts) =>
        new WeaponData { ModifierData = Mod(10), Parts = new Godot.Collections.Array<WeaponPartData>(parts) };

    [Fact]
    public void AmmunitionRules()
    {
        // The arguments are core type, magazine and reserve, as the sums below show. Consuming 5
        // from a magazine of 2 stops at 0 instead of going negative.
        var ammo = new AmmunitionLogic();
        var type = Core.kMachineGun;
        ammo.InitWeapon(type, 2, 10);
        ammo.ConsumeFromMag(type, 5);
        Assert.Equal(0, ammo.GetMag(type));
        Assert.False(ammo.HasAmmoInMag(type));

        // Reload fills toward the size 30 only as far as the reserve allows: 12 plus all 10 in
        // reserve gives 22 and returns true. With the reserve empty it returns false and the
        // magazine stays at 20.
        ammo.InitWeapon(type, 12, 10);
        Assert.True(ammo.Reload(type, 30));
        Assert.Equal(22, ammo.GetMag(type));
        Assert.Equal(0, ammo.GetReserve(type));

        ammo.ConsumeFromMag(type, 2);
        Assert.False(ammo.Reload(type, 30));
        Assert.Equal(20, ammo.GetMag(type));
        Assert.Equal(0, ammo.GetReserve(type));

        // With 25 in the magazine only 5 are missing, so the reserve drops from 100 to 95.
        ammo.InitWeapon(type, 25, 100);
        Assert.True(ammo.Reload(type, 30));
        Assert.Equal(30, ammo.GetMag(type));
        Assert.Equal(95, ammo.GetReserve(type));

        // The sniper was never set up, so consuming from it reads as zeros. The machine gun's 30
        // stays untouched, so each core type keeps its own counts.
        ammo.ConsumeFromMag(Core.kSniper, 3);
        Assert.Equal(0, ammo.GetMag(Core.kSniper));
        Assert.Equal(0, ammo.GetReserve(Core.kSniper));
        Assert.False(ammo.HasAmmoInMag(Core.kSniper));
        Assert.Equal(30, ammo.GetMag(type));
    }

    [Fact]
    public void WeaponDataRules()
    {
        // A null part and a default part must not break the sum. The expected values match the
        // lone EMag part's Mod(1), except PelletsCount, which comes out as 2.
        var bare = new WeaponData { Parts = new() { null, new WeaponPartData(), Part(Joint.EMag) } };
        var mod = bare.CalculateModifier();
        Assert.Equal(new object[] { 1f, 1f, 1f, 1f, 10u, 0.1f, 2 },
            new object[] { mod.Damage, mod.ProjectileVelocity, mod.ReloadSpeed, mod.FireRate, mod.MagSize, mod.Spread, mod.PelletsCount });
        // With no ProjectileData set, no projectile is built.
        Assert.Null(bare.CalculateProjectileData());

        var heavy = new MechanicsData { Type = MechanicsData.EType.kHeavy, Param = 5 };
        var bounce = new MechanicsData { Type = MechanicsData.EType.kBounce, Param = 100 };
        var scene = new PackedScene();
        var baseProjectile = new ProjectileData { Projectile = scene, Damage = 3, Velocity = 50, Lifetime = 2, ScaleMul = 1.5f };
        // Heavy sits on both parts but appears once in the projectile's mechanics, barrel order
        // first. Damage traces as base 3, plus the computed modifier's 12 (10 from the gun, 1 from
        // each part), plus 2 × 5 for the two parts carrying heavy with Param 5, which makes 25.
        // Velocity is 50 plus the modifier's 12.
        var gun = Gun(Part(Joint.EBarrel, heavy, bounce), Part(Joint.EMag, heavy));
        gun.ProjectileData = baseProjectile;
        var projectile = gun.CalculateProjectileData();
        // The result is a new object: lifetime, scale and the scene reference carry over, while
        // the base projectile keeps its empty mechanics and damage 3.
        Assert.NotSame(baseProjectile, projectile);
        Assert.Equal(new[] { heavy, bounce }, projectile.Mechanics);
        Assert.Equal(3 + 12 + 2 * 5, projectile.Damage);
        Assert.Equal(50 + 12, projectile.Velocity);
        Assert.Equal(2, projectile.Lifetime);
        Assert.Equal(1.5f, projectile.ScaleMul);
        Assert.Same(scene, projectile.Projectile);
        Assert.Empty(baseProjectile.Mechanics);
        Assert.Equal(3, baseProjectile.Damage);

        Assert.Equal("shot_shotgun", WeaponData.GetShotAnimByCoreType(Core.kShotGun));
        Assert.Equal("shot_auto", WeaponData.GetShotAnimByCoreType(Core.kMachineGun));
        Assert.Equal("shot_sniper", WeaponData.GetShotAnimByCoreType(Core.kSniper));
        // A core value outside the enum gives an empty animation name.
        Assert.Equal("", WeaponData.GetShotAnimByCoreType((Core)42));
    }

    [Fact]
    public void FactoryLimits()
    {
        var factory = LoadFactory();
        // Each factory getter is paired with its preset. Core, fire type, the projectile data
        // instance, and each part's joint, model and mechanics must match in order, which leaves
        // only the modifiers free to vary within limits.
        var presets = new[] { (factory.PredefinedAutoGun, factory.GetAutoGunData()),
            (factory.PredefinedShotGun, factory.GetShotGunData()), (factory.PredefinedSniper, factory.GetSniperData()) };
        foreach (var (preset, gun) in presets)
        {
            Assert.Equal(preset.CoreType, gun.CoreType);
            Assert.Equal(preset.FireType, gun.FireType);
            Assert.Same(preset.ProjectileData, gun.ProjectileData);
            Assert.Equal(preset.Parts.Select(p => p.Joint), gun.Parts.Select(p => p.Joint));
            Assert.Equal(preset.Parts.Select(p => p.Model), gun.Parts.Select(p => p.Model));
            Assert.Equal(preset.Parts.Select(p => p.Mechanics), gun.Parts.Select(p => p.Mechanics));
            WeaponInLimits(factory, gun);
        }

        var scenes = factory.ProjectileScenes;
        var projectileLimits = Field<ModLimits>(factory, "_projectileLimits");
        var pool = Field<Godot.Collections.Array<MechanicsData>>(factory, "MechanicsPool");
        var models = Field<Godot.Collections.Array<WeaponPartData>>(factory, "PartsModels");
        // Even passes call GetRandomWeaponData and odd passes GetRandomGunData. Each gun must have
        // four parts in the order Butt, Scope, Mag, Barrel, with models taken from PartsModels for
        // the same joint and at most one mechanic per part from the pool. It must also use a scene
        // from ProjectileScenes and have a ScaleMul inside the projectile limits.
        for (int i = 0; i < 40; i++)
        {
            var random = i % 2 == 0 ? factory.GetRandomWeaponData() : factory.GetRandomGunData();
            WeaponInLimits(factory, random);
            Assert.Equal(new[] { Joint.EButt, Joint.EScope, Joint.EMag, Joint.EBarrel }, random.Parts.Select(p => p.Joint));
            Assert.All(random.Parts, p => Assert.Contains(models, m => m.Joint == p.Joint && m.Model == p.Model));
            Assert.All(random.Parts, p => Assert.True(p.Mechanics.Count <= 1 && p.Mechanics.All(pool.Contains)));
            Assert.Contains(random.ProjectileData.Projectile, scenes);
            InRange(random.ProjectileData.ScaleMul, projectileLimits.ScaleMulMin, projectileLimits.ScaleMulMax, "ScaleMul");
        }
    }

    [Fact]
    public void CrossoverRules()
    {
        var factory = LoadFactory();
        // With mutation off, the child follows the first parent's joints and order, and b's scope
        // is dropped.
        factory.MutationChance = 0;
        var butt = Part(Joint.EButt);
        var a = Gun(Part(Joint.EMag), butt, Part(Joint.EBarrel));
        var b = Gun(Part(Joint.EBarrel), Part(Joint.EScope), Part(Joint.EMag));
        var child = factory.Crossover(a, b);
        Assert.Equal(new[] { Joint.EMag, Joint.EButt, Joint.EBarrel }, child.Parts.Select(p => p.Joint));
        // The butt, found only on a, is reused as the same object. The condition reads as (in a
        // and not the butt) or (in b), so every part whose joint is on both parents must be a new
        // object.
        Assert.Same(butt, child.Parts[1]);
        Assert.DoesNotContain(child.Parts, p => a.Parts.Contains(p) && p != butt || b.Parts.Contains(p));

        // Two crossovers with the same seed must describe identically, and seed 12 must differ.
        // Describe covers fire and core type, base damage and fire rate, and each part's model
        // path, damage, magazine and mechanics count.
        factory.UseSeed = true;
        factory.Seed = 11;
        var x = factory.GetAutoGunData();
        var y = factory.GetSniperData();
        string Describe(WeaponData w) => $"{w.FireType} {w.CoreType} {w.ModifierData.Damage} {w.ModifierData.FireRate} " +
            string.Join(",", w.Parts.Select(p => $"{p.Model?.ResourcePath} {p.Modifier.Damage} {p.Modifier.MagSize} {p.Mechanics.Count}"));
        string first = Describe(factory.Crossover(x, y));
        Assert.Equal(first, Describe(factory.Crossover(x, y)));
        factory.Seed = 12;
        Assert.NotEqual(first, Describe(factory.Crossover(x, y)));

        factory.UseSeed = false;
        // Mutation always fires here: in each of ten runs, the child barrel keeps own first and
        // gains exactly one mechanic from the pool. Both parents' lists stay as they were, so the
        // child gets its own list.
        factory.MutationChance = 1;
        var pool = Field<Godot.Collections.Array<MechanicsData>>(factory, "MechanicsPool");
        var own = new MechanicsData { Type = MechanicsData.EType.kSieve };
        var pa = Gun(Part(Joint.EBarrel, own));
        var pb = Gun(Part(Joint.EBarrel, own));
        for (int i = 0; i < 10; i++)
        {
            var mechanics = factory.Crossover(pa, pb).Parts[0].Mechanics;
            Assert.Equal(2, mechanics.Count);
            Assert.Same(own, mechanics[0]);
            Assert.Contains(mechanics[1], pool);
        }
        Assert.Equal(new[] { own }, pa.Parts[0].Mechanics);
        Assert.Equal(new[] { own }, pb.Parts[0].Mechanics);

        // When a part already holds the whole pool, mutation has nothing to add and the child's
        // mechanics equal the pool.
        var full = Gun(Part(Joint.EBarrel, pool.ToArray()));
        Assert.Equal(pool, factory.Crossover(full, full).Parts[0].Mechanics);
    }

    [Fact]
    public void Exports()
    {
        var factory = LoadFactory();
        string samplesPath = Path.Combine(UserDir, "samples.json");
        // Samples are written as a JSON array. For each of the four, computed damage, mag_size,
        // pellets_count and spread must equal base plus the four parts' modifiers to three
        // decimals; for example, base damage 10 with parts 1, 2, 0.5 and 0 gives 13.5.
        factory.CHEAT_ExportSamples(4, samplesPath);
        using (var samples = JsonDocument.Parse(File.ReadAllText(samplesPath)))
        {
            var list = samples.RootElement.EnumerateArray().ToList();
            Assert.Equal(new[] { 0, 1, 2, 3 }, list.Select(s => s.GetProperty("index").GetInt32()));
            foreach (var s in list)
            {
                Assert.Contains(s.GetProperty("core_type").GetString(), new[] { "kShotGun", "kMachineGun", "kSniper" });
                Assert.Contains(s.GetProperty("fire_type").GetString(), new[] { "kSingleShot", "kAuto" });
                var parts = s.GetProperty("parts").EnumerateArray().ToList();
                Assert.Equal(new[] { "EButt", "EScope", "EMag", "EBarrel" }, parts.Select(p => p.GetProperty("joint").GetString()));
                foreach (string stat in new[] { "damage", "mag_size", "pellets_count", "spread" })
                {
                    double sum = s.GetProperty("base").GetProperty(stat).GetDouble()
                        + parts.Sum(p => p.GetProperty("modifier").GetProperty(stat).GetDouble());
                    Assert.Equal(sum, s.GetProperty("computed").GetProperty(stat).GetDouble(), 3);
                }
            }
        }

        string crossPath = Path.Combine(UserDir, "crossovers.json");
        // Eight weapons and six generations give generation counts 8, 4, 2, 1: each generation
        // halves, and the export ends once one weapon is left, before the sixth generation.
        factory.CHEAT_ExportCrossovers(8, 6, crossPath);
        using (var cross = JsonDocument.Parse(File.ReadAllText(crossPath)))
        {
            var root = cross.RootElement;
            Assert.Equal(8, root.GetProperty("initial_count").GetInt32());
            Assert.Equal(6, root.GetProperty("generations").GetInt32());
            var gens = root.GetProperty("gens").EnumerateArray().ToList();
            Assert.Equal(new[] { 8, 4, 2, 1 }, gens.Select(g => g.GetProperty("count").GetInt32()));
            for (int g = 0; g < gens.Count; g++)
            {
                Assert.Equal(g, gens[g].GetProperty("gen").GetInt32());
                var weapons = gens[g].GetProperty("weapons").EnumerateArray().ToList();
                Assert.Equal(gens[g].GetProperty("count").GetInt32(), weapons.Count);
                Assert.All(weapons, w => Assert.Equal(g, w.GetProperty("gen").GetInt32()));
                Assert.Equal(Enumerable.Range(0, weapons.Count), weapons.Select(w => w.GetProperty("index").GetInt32()));
                if (g == 0)
                {
                    // Generation 0 has no parents property.
                    Assert.All(weapons, w => Assert.False(w.TryGetProperty("parents", out _)));
                    continue;
                }
                var prev = gens[g - 1].GetProperty("weapons").EnumerateArray().ToList();
                var parents = weapons.Select(w => w.GetProperty("parents").EnumerateArray().Select(p => p.GetInt32()).ToList()).ToList();
                Assert.All(parents, pair => Assert.Equal(2, pair.Count));
                // Each child names two parents from the previous generation, and sorted together
                // the parents list each earlier index exactly once, so no weapon is paired twice.
                // Core and fire type each come from one of the child's two parents.
                Assert.Equal(Enumerable.Range(0, prev.Count), parents.SelectMany(pair => pair).OrderBy(p => p));
                for (int i = 0; i < weapons.Count; i++)
                    foreach (string key in new[] { "core_type", "fire_type" })
                        Assert.Contains(weapons[i].GetProperty(key).GetString(), parents[i].Select(p => prev[p].GetProperty(key).GetString()));
            }
        }

        // After a release start neither export writes anything; both calls are checked on one
        // shared path.
        Start(release: true);
        string releasePath = Path.Combine(UserDir, "release.json");
        factory.CHEAT_ExportSamples(2, releasePath);
        factory.CHEAT_ExportCrossovers(4, 2, releasePath);
        Assert.False(File.Exists(releasePath));
    }
}
