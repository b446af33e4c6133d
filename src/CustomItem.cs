/*
 * A plain record with no behaviour: a prefab name, source names, a setup callback, cost, station,
 * level and the prefab.
 */
using System;
using UnityEngine;

namespace Skysail
{
    internal class CustomItem
    {
        internal string PrefabName;
        internal string[] Sources;
        internal Action<GameObject> Setup;
        internal string Cost;
        internal string Station;
        internal int Level;
        internal GameObject Prefab;
    }
}
