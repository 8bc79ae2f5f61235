/*
 * Unity component holding a serialized showAnimatorVisuals toggle, on by default.
 */
using UnityEngine;

public class WNColDynAnimator : MonoBehaviour
{
    public bool showAnimatorVisuals = true;
}
