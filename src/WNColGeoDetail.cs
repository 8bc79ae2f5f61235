/*
 * Unity component holding one serialized showDetails toggle, on by default.
 */
using UnityEngine;

public class WNColGeoDetail : MonoBehaviour
{
    public bool showDetails = true;
}
