using SeerSpectacles.Core;
using UnityEngine;
using Zone = SeerSpectacles.Core.Zone;

namespace SeerSpectacles.Gameplay;

/// One zone found in the world: its category, the group it joins (zones of one group are
/// outlined together), the label the standing line shows, whether it is drawn faint, and a
/// colour of its own, if it has one.
internal struct Found
{
    public Category Cat;
    public int Group;
    public Zone Zone;
    public string Label;
    public bool Faint;
    public Color? Tint;
}
