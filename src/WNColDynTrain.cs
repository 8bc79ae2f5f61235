/*
 * Unity component holding train visual and path toggles, visuals on.
 */
using UnityEngine;

public class WNColDynTrain : MonoBehaviour
{
    public bool showTrainVisuals = true;
    public bool showTrainPaths = false;
}
