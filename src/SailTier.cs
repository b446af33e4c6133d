/*
 * Tags an item prefab with its wingcape tier for later lookup.
 */
using UnityEngine;

namespace Skysail;

internal class SailTier : MonoBehaviour
{
    public int Tier = 1;
}
