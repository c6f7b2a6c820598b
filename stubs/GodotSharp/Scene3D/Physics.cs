// Stands in for Godot's 3D physics: collision objects and shapes (tested as world boxes), rays, areas, character and rigid bodies.
using System;
using System.Collections.Generic;
using Godot.Collections;
using Boxes = System.Collections.Generic.Dictionary<Godot.CollisionObject3D, System.Collections.Generic.List<Godot.Aabb>>;

namespace Godot;

public partial class CollisionObject3D : Node3D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    /// <summary>
    /// The RID is built from the instance id, whereas Godot's physics RID is a separate server
    /// handle.
    /// </summary>
    public Rid GetRid() => new Rid(GetInstanceId());

    internal override void OnEnterTreeInternal() => GetTree().Root.World.Objects.Add(this);

    internal override void OnExitTreeInternal() => GetTree().Root.World.Objects.Remove(this);

    internal List<Aabb> ShapeBoxes()
    {
        var boxes = new List<Aabb>();
        for (int i = 0; i < GetChildCount(); i++)
        {
            if (GetChild(i) is CollisionShape3D cs && !cs.Disabled && cs.Shape != null)
            {
                boxes.Add(cs.GlobalTransform * cs.Shape.LocalBox());
            }
        }
        return boxes;
    }
}

public partial class PhysicsBody3D : CollisionObject3D
{
}

public partial class StaticBody3D : PhysicsBody3D
{
}

public partial class CharacterBody3D : PhysicsBody3D
{
    private bool _onFloor;

    public Vector3 Velocity { get; set; }

    public bool IsOnFloor() => _onFloor;

    public bool MoveAndSlide()
    {
        var v = Velocity;
        int blocked = PhysicsStepper.Slide(this, v * (float)GetPhysicsProcessDeltaTime(), out _onFloor);
        // A blocked axis loses all of its velocity, and downward Y is cleared when on the floor.
        // Godot slides along the contact normal, uses up_direction and floor angles, and snaps to
        // floors.
        for (int a = 0; a < 3; a++)
        {
            if ((blocked & (1 << a)) != 0)
            {
                v[a] = 0;
            }
        }
        if (_onFloor && v.Y < 0)
        {
            v.Y = 0;
        }
        Velocity = v;
        return blocked != 0;
    }
}

public partial class RigidBody3D : PhysicsBody3D
{
    public Vector3 LinearVelocity { get; set; }
    public float Mass { get; set; } = 1;
    public float GravityScale { get; set; } = 1;

    public void ApplyCentralImpulse(Vector3 impulse) => LinearVelocity += impulse / Mass;

    internal void Integrate(float dt)
    {
        // Gravity is a fixed downward value rather than Godot's project and area gravity, and the
        // body has no rotation, friction or bounce.
        var v = LinearVelocity + Vector3.Down * (9.8f * GravityScale * dt);
        int blocked = PhysicsStepper.Slide(this, v * dt, out bool floor);
        for (int a = 0; a < 3; a++)
        {
            // On a floor every axis is zeroed, so the body stops dead instead of sliding on as it
            // would in Godot.
            if (floor || (blocked & (1 << a)) != 0)
            {
                v[a] = 0;
            }
        }
        LinearVelocity = v;
    }
}

public partial class Area3D : CollisionObject3D
{
    public delegate void BodyEnteredEventHandler(Node3D body);
    public delegate void BodyExitedEventHandler(Node3D body);
    public delegate void AreaEnteredEventHandler(Area3D area);
    public delegate void AreaExitedEventHandler(Area3D area);

    public new class SignalName : CollisionObject3D.SignalName
    {
        public static readonly StringName BodyEntered = "body_entered";
        public static readonly StringName BodyExited = "body_exited";
        public static readonly StringName AreaEntered = "area_entered";
        public static readonly StringName AreaExited = "area_exited";
    }

    public event BodyEnteredEventHandler BodyEntered;
    public event BodyExitedEventHandler BodyExited;
    public event AreaEnteredEventHandler AreaEntered;
    public event AreaExitedEventHandler AreaExited;

    private bool _monitoring = true;
    private List<Node3D> _bodies = new();
    private List<Area3D> _areas = new();
    private Area3D _stateOwner;

    public bool Monitorable { get; set; } = true;

    public bool Monitoring
    {
        get => _monitoring;
        set
        {
            _monitoring = value;
            if (!value)
            {
                Update(new List<Node3D>(), new List<Area3D>());
            }
        }
    }

    public Array<Node3D> GetOverlappingBodies() => new Array<Node3D>(State()._bodies);

    protected override bool RaiseSignal(StringName signal, Variant[] args)
    {
        if (signal == SignalName.BodyEntered)
        {
            BodyEntered?.Invoke(args[0].As<Node3D>());
        }
        else if (signal == SignalName.BodyExited)
        {
            BodyExited?.Invoke(args[0].As<Node3D>());
        }
        else if (signal == SignalName.AreaEntered)
        {
            AreaEntered?.Invoke(args[0].As<Area3D>());
        }
        else if (signal == SignalName.AreaExited)
        {
            AreaExited?.Invoke(args[0].As<Area3D>());
        }
        else
        {
            return base.RaiseSignal(signal, args);
        }
        return true;
    }

    internal void Detect(List<CollisionObject3D> objects, Boxes boxes)
    {
        var mine = boxes[this];
        var bodies = new List<Node3D>();
        var areas = new List<Area3D>();
        foreach (var o in mine.Count > 0 ? objects : new List<CollisionObject3D>())
        {
            if (o == this || !o.IsInsideTree() || (o.CollisionLayer & CollisionMask) == 0 || !PhysicsStepper.Touch(mine, boxes[o]))
            {
                continue;
            }
            if (o is Area3D a && a.Monitorable)
            {
                areas.Add(a);
            }
            else if (o is PhysicsBody3D)
            {
                bodies.Add(o);
            }
        }
        Update(bodies, areas);
    }

    private Area3D State()
    {
        if (_stateOwner != this)
        {
            _bodies = new();
            _areas = new();
            _stateOwner = this;
        }
        return this;
    }

    private void Update(List<Node3D> bodies, List<Area3D> areas)
    {
        State();
        var oldBodies = _bodies;
        var oldAreas = _areas;
        _bodies = bodies;
        _areas = areas;
        foreach (var b in oldBodies)
        {
            if (!bodies.Contains(b))
            {
                EmitSignal(SignalName.BodyExited, b);
            }
        }
        foreach (var a in oldAreas)
        {
            if (!areas.Contains(a))
            {
                EmitSignal(SignalName.AreaExited, a);
            }
        }
        foreach (var b in bodies)
        {
            if (!oldBodies.Contains(b))
            {
                EmitSignal(SignalName.BodyEntered, b);
            }
        }
        foreach (var a in areas)
        {
            if (!oldAreas.Contains(a))
            {
                EmitSignal(SignalName.AreaEntered, a);
            }
        }
    }
}

public partial class CollisionShape3D : Node3D
{
    public Shape3D Shape { get; set; }
    public bool Disabled { get; set; }
}

public partial class Shape3D : Resource
{
    /// <summary>
    /// A shape type without an override gives an empty box at the shape's origin instead of its
    /// real extent.
    /// </summary>
    internal virtual Aabb LocalBox() => new Aabb();
}

public partial class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = Vector3.One;

    internal override Aabb LocalBox() => new Aabb(-Size / 2, Size);
}

public partial class SphereShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;

    internal override Aabb LocalBox() => new Aabb(-Vector3.One * Radius, Vector3.One * (2 * Radius));
}

public partial class CapsuleShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;

    internal override Aabb LocalBox() =>
        new Aabb(new Vector3(-Radius, -Height / 2, -Radius), new Vector3(2 * Radius, Height, 2 * Radius));
}

public partial class PhysicsRayQueryParameters3D : RefCounted
{
    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
    public Array<Rid> Exclude { get; set; } = new Array<Rid>();
    public bool CollideWithBodies { get; set; } = true;
    public bool CollideWithAreas { get; set; }
    public bool HitFromInside { get; set; }

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue,
        Array<Rid> exclude = null) => new PhysicsRayQueryParameters3D
        {
            From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new Array<Rid>()
        };
}

public partial class PhysicsDirectSpaceState3D : GodotObject
{
    private readonly World3D _world;

    internal PhysicsDirectSpaceState3D(World3D world)
    {
        _world = world;
    }

    public Dictionary IntersectRay(PhysicsRayQueryParameters3D q)
    {
        Vector3 dir = q.To - q.From;
        float best = float.MaxValue;
        Vector3 normal = Vector3.Zero;
        CollisionObject3D hit = null;
        int shape = 0;
        foreach (var o in _world.Objects)
        {
            if ((o is Area3D ? !q.CollideWithAreas : !q.CollideWithBodies) || (o.CollisionLayer & q.CollisionMask) == 0
                || (q.Exclude != null && q.Exclude.Contains(o.GetRid())))
            {
                continue;
            }
            // shape is reported as the CollisionShape3D's index among all children, so other kinds
            // of children shift it; Godot counts shapes only.
            for (int i = 0; i < o.GetChildCount(); i++)
            {
                if (o.GetChild(i) is not CollisionShape3D { Disabled: false, Shape: not null } cs)
                {
                    continue;
                }
                // The ray is tested in the shape's own space, so a turned box is hit where it really is.
                var xf = cs.GlobalTransform;
                var inv = xf.AffineInverse();
                if (RayBox(inv * q.From, inv.Basis * dir, cs.Shape.LocalBox(), out float t, out Vector3 n) && (t > 0 || q.HitFromInside) && t < best)
                {
                    (best, normal, hit, shape) = (t, (xf.Basis * n).Normalized(), o, i);
                }
            }
        }
        if (hit == null)
        {
            return new Dictionary();
        }
        return new Dictionary
        {
            ["position"] = q.From + dir * best,
            ["normal"] = normal,
            ["collider"] = hit,
            ["collider_id"] = hit.GetInstanceId(),
            ["rid"] = hit.GetRid(),
            ["shape"] = shape
        };
    }

    // Slab test on the segment from + dir * t, t in [0, 1]; t is 0 with a zero normal when it starts inside.
    private static bool RayBox(Vector3 from, Vector3 dir, Aabb box, out float t, out Vector3 normal)
    {
        float enter = float.MinValue, exit = float.MaxValue;
        normal = Vector3.Zero;
        t = 0;
        for (int a = 0; a < 3; a++)
        {
            if (MathF.Abs(dir[a]) < 1e-12f)
            {
                if (from[a] < box.Position[a] || from[a] > box.End[a])
                {
                    return false;
                }
                continue;
            }
            float t1 = (box.Position[a] - from[a]) / dir[a], t2 = (box.End[a] - from[a]) / dir[a];
            if (MathF.Min(t1, t2) > enter)
            {
                enter = MathF.Min(t1, t2);
                normal = Vector3.Zero;
                normal[a] = dir[a] > 0 ? -1 : 1;
            }
            exit = MathF.Min(exit, MathF.Max(t1, t2));
        }
        if (enter > exit || exit < 0 || enter > 1)
        {
            return false;
        }
        if (enter <= 0)
        {
            normal = Vector3.Zero;
            return true;
        }
        t = enter;
        return true;
    }
}

internal static class PhysicsStepper
{
    private const float Eps = 1e-4f, FloorMargin = 0.01f;

    internal static void Step(SceneTree tree, double delta)
    {
        if (tree.Paused)
        {
            return;
        }
        var objects = new List<CollisionObject3D>(tree.Root.World.Objects);
        foreach (var o in objects)
        {
            if (o is RigidBody3D rb && rb.IsInsideTree())
            {
                rb.Integrate((float)delta);
            }
        }
        var boxes = new Boxes();
        foreach (var o in objects)
        {
            boxes[o] = o.ShapeBoxes();
        }
        foreach (var o in objects)
        {
            if (o is Area3D area && area.Monitoring && area.IsInsideTree())
            {
                area.Detect(objects, boxes);
            }
        }
    }

    internal static bool Touch(List<Aabb> a, List<Aabb> b)
    {
        foreach (var x in a)
        {
            foreach (var y in b)
            {
                if (x.Intersects(y))
                {
                    return true;
                }
            }
        }
        return false;
    }

    // Moves the body by motion one axis at a time (Y, X, Z), stopping at the boxes of other solid objects in its mask.
    // Returns the blocked axes as bits; floor is set when it stands on or lands on a box below.
    internal static int Slide(CollisionObject3D mover, Vector3 motion, out bool floor)
    {
        floor = false;
        var mine = mover.ShapeBoxes();
        if (mine.Count == 0 || !mover.IsInsideTree())
        {
            mover.GlobalPosition += motion;
            return 0;
        }
        var me = mine[0];
        foreach (var b in mine)
        {
            me = me.Merge(b);
        }
        var solids = new List<Aabb>();
        foreach (var o in mover.GetTree().Root.World.Objects)
        {
            if (o is not Area3D && o != mover && (o.CollisionLayer & mover.CollisionMask) != 0 && !IsUnder(o, mover))
            {
                solids.AddRange(o.ShapeBoxes());
            }
        }
        int blocked = 0;
        var moved = Vector3.Zero;
        // Each axis is clamped against the solids in turn, so the motion is not swept along its
        // diagonal, and a solid that already overlaps the mover on that axis never stops it. Godot
        // casts the whole shape and separates overlaps.
        foreach (int a in new[] { 1, 0, 2 })
        {
            float m = motion[a], allowed = m;
            if (m == 0)
            {
                continue;
            }
            foreach (var s in solids)
            {
                if (!Beside(me, s, a))
                {
                    continue;
                }
                if (m > 0 && me.End[a] <= s.Position[a] + Eps)
                {
                    allowed = MathF.Min(allowed, MathF.Max(0, s.Position[a] - me.End[a]));
                }
                else if (m < 0 && me.Position[a] >= s.End[a] - Eps)
                {
                    allowed = MathF.Max(allowed, MathF.Min(0, s.End[a] - me.Position[a]));
                }
            }
            if (allowed != m)
            {
                blocked |= 1 << a;
                floor |= a == 1 && m < 0;
            }
            var p = me.Position;
            p[a] += allowed;
            me.Position = p;
            moved[a] = allowed;
        }
        mover.GlobalPosition += moved;
        if (!floor && motion.Y <= 0)
        {
            foreach (var s in solids)
            {
                floor |= Beside(me, s, 1) && MathF.Abs(s.End.Y - me.Position.Y) <= FloorMargin;
            }
        }
        return blocked;
    }

    // True when the two boxes overlap on both axes other than skip.
    private static bool Beside(Aabb me, Aabb s, int skip)
    {
        for (int c = 0; c < 3; c++)
        {
            if (c != skip && (me.Position[c] >= s.End[c] - Eps || me.End[c] <= s.Position[c] + Eps))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsUnder(Node node, Node ancestor)
    {
        for (var n = node.GetParent(); n != null; n = n.GetParent())
        {
            if (n == ancestor)
            {
                return true;
            }
        }
        return false;
    }
}
