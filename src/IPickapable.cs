/// <summary>
/// Marks a node that the player's pickup trigger can take.
/// </summary>
public interface IPickapable
{
}
