using UnityEngine;

namespace SeerSpectacles.Visual;

/// How one group's ribbon is drawn: its colour, the width of the line on the ground, the
/// height of the curtain above it, the strength of the glow inside the edge, how far it sits
/// above the ground and how opaque it is.
internal struct RibbonStyle
{
    public Color Colour;
    public float Width;
    public float Curtain;
    public float Glow;
    public float Lift;
    public float Alpha;
}
