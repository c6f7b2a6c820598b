// Stands in for Godot's math types: Rid (resource id).

namespace Godot;

public readonly partial record struct Rid
{
    public readonly ulong Id;

    public Rid(ulong id) => Id = id;

    public bool IsValid => Id != 0;
}
