/*
 * This editor-exposed resource holds the audio, graphics, gameplay, localization and level
 * settings that GameManager loads from disk. It also carries a dev flag that controls whether
 * debug builds jump to the menu scene. The range hints limit only the editor's inputs, not values
 * assigned from code.
 */
using Godot;
using System;

[GlobalClass]
public partial class GameSettings : Resource
{
	/// <summary>
	/// When true, GameManager switches to MenuLevel even in debug builds.
	/// </summary>
	[ExportCategory("Dev")]
	[Export]
	public bool Simulate = false;

	[ExportCategory("Audio")]
	[Export(PropertyHint.Range, "0,1,0.01")]
	public float MasterVolume { get; set; } = 1f;
	[Export(PropertyHint.Range, "0,1,0.01")]
	public float MusicVolume { get; set; } = 0.8f;
	[Export(PropertyHint.Range, "0,1,0.01")]
	public float SFXVolume { get; set; } = 1f;
	[Export(PropertyHint.Range, "0,1,0.01")]
	public float AmbientVolume { get; set; } = 0.6f;
	[Export]
	public bool MuteAll { get; set; } = false;

	[ExportCategory("Graphics")]
	[Export]
	public bool Fullscreen { get; set; } = false;
	[Export]
	public bool VSync { get; set; } = true;
	[Export(PropertyHint.Range, "30,360")]
	public int MaxFPS { get; set; } = 144;
	[Export(PropertyHint.Range, "60,120")]
	public float FOV { get; set; } = 90f;
	/// <summary>
	/// Stored as the index into the hint list, so the default 2 means High.
	/// </summary>
	[Export(PropertyHint.Enum, "Low,Medium,High,Ultra")]
	public int ShadowQuality { get; set; } = 2;
	/// <summary>
	/// Stored as an index, so the default 1 selects FXAA.
	/// </summary>
	[Export(PropertyHint.Enum, "Disabled,FXAA,TAA")]
	public int AntiAliasing { get; set; } = 1;
	[Export(PropertyHint.Range, "0.5,2,0.1")]
    public float RenderScale { get; set; } = 1f;

	[ExportCategory("Gameplay")]
	[Export(PropertyHint.Range, "0.01,1,0.01")]
	public float MouseSensivity { get; set; } = 0.1f;
	[Export(PropertyHint.Range, "0.01,1,0.01")]
	public float ControllerSensivity { get; set; } = 0.3f;
	[Export]
	public bool InvertY { get; set; } = false;
	[Export]
	public bool ShowFPS { get; set; } = false;
	[Export]
	public bool ShowHitMarkers { get; set; } = true;

	[ExportCategory("Localization")]
	[Export(PropertyHint.Enum, "en,ru")]
	public int Language { get; set; } = 1;

	/// <summary>
	/// GameManager loads MenuLevel at startup and requires it to be set. StartLevel is not read
	/// here.
	/// </summary>
	[ExportCategory("Levels")]
	[Export]
	public PackedScene MenuLevel;
	[Export]
	public PackedScene StartLevel;
}
