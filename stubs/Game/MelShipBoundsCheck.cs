// Stand-in for the optional pocket-room library (MelShipBoundsCheck): plain working replacement for running the plug-in outside the game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Extra volumes that count as inside the ship for build mode; other mods add their room's colliders here.</summary>
public static class MelShipBoundsCheck
{
    public static List<Collider> roomBounds = new List<Collider>();
}
