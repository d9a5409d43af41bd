namespace Settlings.Shared.Game;

// How a class looks — a rounded body with a face end, as the settler is.
// One generic shape for the whole family; which way is the face is the heading, drawn by the GL layer.
// Body is a box: its size and height above the ground | Head an elongated block the same way: its size plus its own height (the deer's lifts clear of the body) | Legs is how much the body hangs clear of the ground where the heading is clear — feet clear off, standing still — 0 while cornered.
public sealed record BeastModel( (float X, float Y, float Z) Body, (float X, float Y, float Z) Head, float Legs, (float X, float Y, float Z) Color );
