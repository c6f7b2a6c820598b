// Stands in for Godot's Node3D: a local transform, global transforms through Node3D parents, and visibility.
namespace Godot;

public partial class Node3D : Node
{
    public const int NotificationVisibilityChanged = 43;

    private Transform3D _transform = Transform3D.Identity;
    private Vector3 _rotation, _scale = Vector3.One;
    private bool _partsValid = true;
    private bool _visible = true;

    public Transform3D Transform
    {
        get => _transform;
        set
        {
            _transform = value;
            _partsValid = false;
        }
    }

    public Vector3 Position
    {
        get => _transform.Origin;
        set => _transform.Origin = value;
    }

    public Basis Basis
    {
        get => _transform.Basis;
        set => Transform = new Transform3D(value, _transform.Origin);
    }

    public Vector3 Rotation
    {
        get
        {
            UpdateParts();
            return _rotation;
        }
        set
        {
            UpdateParts();
            _rotation = value;
            Compose();
        }
    }

    public Vector3 Scale
    {
        get
        {
            UpdateParts();
            return _scale;
        }
        set
        {
            UpdateParts();
            _scale = value;
            Compose();
        }
    }

    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D p ? p.GlobalTransform * _transform : _transform;
        set => Transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => Position = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set => Basis = GetParent() is Node3D p ? p.GlobalTransform.Basis.Inverse() * value : value;
    }

    public Vector3 GlobalRotation
    {
        get => GlobalBasis.Orthonormalized().GetEuler();
        set => GlobalBasis = Basis.FromEuler(value);
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value)
            {
                return;
            }
            _visible = value;
            // Every Node3D descendant is notified, hidden ones too, and no visibility_changed
            // signal is emitted. Godot skips children that are hidden and emits that signal.
            NotifyVisibility(this);
        }
    }

    public void Show() => Visible = true;

    public void Hide() => Visible = false;

    public bool IsVisibleInTree()
    {
        for (Node n = this; n is Node3D n3; n = n.GetParent())
        {
            if (!n3._visible)
            {
                return false;
            }
        }
        return true;
    }

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var scale = Scale;
        GlobalBasis = Basis.LookingAt(target - GlobalPosition, up, useModelFront);
        Scale = scale;
    }

    public void RotateY(float angle) => Basis = Basis.Rotated(Vector3.Up, angle);

    internal override object GetGlobalState() => GlobalTransform;

    internal override void SetGlobalState(object state) => GlobalTransform = (Transform3D)state;

    public World3D GetWorld3D() => IsInsideTree() ? GetTree().Root.World : null;

    private void UpdateParts()
    {
        if (_partsValid)
        {
            return;
        }
        _rotation = _transform.Basis.Orthonormalized().GetEuler();
        _scale = _transform.Basis.GetScale();
        _partsValid = true;
    }

    private void Compose()
    {
        var r = Basis.FromEuler(_rotation);
        _transform.Basis = new Basis(r.X * _scale.X, r.Y * _scale.Y, r.Z * _scale.Z);
    }

    private static void NotifyVisibility(Node node)
    {
        node._Notification(NotificationVisibilityChanged);
        for (int i = 0; i < node.GetChildCount(); i++)
        {
            if (node.GetChild(i) is Node3D child)
            {
                NotifyVisibility(child);
            }
        }
    }
}
