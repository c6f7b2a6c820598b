/*
 * Contract for UI panels that are handed their UIController through Init.
 */
using Godot;
public interface IUIPanel
{
	public void Init(UIController controller);
}
