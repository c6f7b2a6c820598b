// Stands in for Godot's 3D viewport parts: Camera3D, the viewport's current camera, SubViewport with its texture, and World3D.
using System.Collections.Generic;

namespace Godot;

public partial class Viewport
{
    private World3D _world3D;
    private Camera3D _camera3D;

    internal World3D World => _world3D ??= new World3D();

    public Camera3D GetCamera3D()
    {
        if (_camera3D != null && IsInstanceValid(_camera3D) && _camera3D.IsInsideTree() && _camera3D.GetViewport() == this)
        {
            return _camera3D;
        }
        Camera3D first = null, wanted = null;
        FindCameras(this, ref first, ref wanted);
        _camera3D = wanted ?? first;
        if (_camera3D != null)
        {
            _camera3D.WantsCurrent = true;
        }
        return _camera3D;
    }

    internal void SetCamera3D(Camera3D camera) => _camera3D = camera;

    private static void FindCameras(Node node, ref Camera3D first, ref Camera3D wanted)
    {
        for (int i = 0; i < node.GetChildCount() && wanted == null; i++)
        {
            var child = node.GetChild(i);
            if (child is Camera3D cam)
            {
                first ??= cam;
                if (cam.WantsCurrent)
                {
                    wanted = cam;
                }
            }
            if (child is not Viewport)
            {
                FindCameras(child, ref first, ref wanted);
            }
        }
    }
}

public partial class Camera3D : Node3D
{
    internal bool WantsCurrent;

    public float Fov { get; set; } = 75;

    internal override void OnEnterTreeInternal()
    {
        var vp = GetViewport();
        if (vp != null && (WantsCurrent || vp.GetCamera3D() == null))
        {
            MakeCurrent();
        }
    }

    internal override void OnExitTreeInternal()
    {
        var vp = GetViewport();
        if (vp != null && vp.GetCamera3D() == this)
        {
            vp.SetCamera3D(null);
        }
    }

    public bool Current
    {
        get => IsInsideTree() ? GetViewport()?.GetCamera3D() == this : WantsCurrent;
        set
        {
            if (value)
            {
                MakeCurrent();
                return;
            }
            WantsCurrent = false;
            var vp = IsInsideTree() ? GetViewport() : null;
            if (vp != null && vp.GetCamera3D() == this)
            {
                vp.SetCamera3D(null);
            }
        }
    }

    public void MakeCurrent()
    {
        var vp = IsInsideTree() ? GetViewport() : null;
        var old = vp?.GetCamera3D();
        if (old != null)
        {
            old.WantsCurrent = false;
        }
        WantsCurrent = true;
        vp?.SetCamera3D(this);
    }
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }

    private ViewportTexture _texture;

    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;

    public ViewportTexture GetTexture()
    {
        if (_texture == null || _texture.Viewport != this)
        {
            _texture = new ViewportTexture { Viewport = this };
        }
        return _texture;
    }
}

public partial class World3D : Resource
{
    private static ulong _nextMap = 1UL << 62;

    internal readonly List<CollisionObject3D> Objects = new();

    /// <summary>
    /// Built once per world and bound to it here; in Godot the direct space state is fetched from
    /// the physics server for the world's space.
    /// </summary>
    public PhysicsDirectSpaceState3D DirectSpaceState { get; }
    /// <summary>
    /// Each World3D takes the next value of a shared static counter as its navigation map; Godot
    /// gets this RID from the navigation server.
    /// </summary>
    public Rid NavigationMap { get; } = new Rid(_nextMap++);

    public World3D()
    {
        DirectSpaceState = new PhysicsDirectSpaceState3D(this);
    }
}
