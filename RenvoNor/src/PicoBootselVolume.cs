/*
 * Holds a mounted RPI-RP2 volume's root and identity strings for display.
 */
namespace RenvoNor;

using System.Runtime.CompilerServices;

internal sealed class PicoBootselVolume
{
 internal string Root = null!;
 internal string Identity = null!;
 internal string BoardId = null!;
 internal string PhysicalIdentity = null!;

 /// <summary>
 /// This slice throws when Identity is shorter than the prefix.
 /// </summary>
 public override string ToString() =>
 "RPI-RP2 — " + Root + " — board " + Identity["RP2040:".Length..];
}
