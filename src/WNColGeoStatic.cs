/*
 * Unity component holding static collision and visual toggles, visuals on.
 */
using UnityEngine;

public class WNColGeoStatic : MonoBehaviour
{
    public bool showStaticsCollision = false;
    public bool showStaticsVisuals = true;
}
