using UnityEngine;

namespace Skysail
{
    // One tier: the prefab it becomes, its name and description, its sources, its recipe,
    // its gliding profile and the colours of its sail.
    internal class Tier
    {
        internal string Prefab;
        internal string Name;
        internal string Desc;
        internal string[] Sources;

        // The recipe.
        internal string Cost;
        internal string Station;
        internal int Level;

        // Gliding profile: forward speed, sinking speed, turn rate, stamina per second.
        internal float Forward;
        internal float Descent;
        internal float Turn;
        internal float Stamina;

        // Sail colours. The feather fringe takes its own colour and length.
        internal Color Hide;
        internal Color Trim;
        /// <summary>
        /// Stays black with a length of 0.3 unless a tier sets its own.
        /// </summary>
        internal Color Feather = Color.black;
        internal float FeatherLen = 0.3f;

        internal int Feathers;

        // Which vanilla cape to dress as.
        internal string CapeLook;
    }
}
