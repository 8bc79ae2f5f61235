using UnityEngine;

// Runtime zone component for LOD distance and streaming
public class WNZone : MonoBehaviour
{
    /// <summary>
    /// Three distances cover LOD 0 to 2; the fourth gizmo colour is for the range beyond the last
    /// distance.
    /// </summary>
    public static readonly int LOD_MAX_COUNT = 3; // Max 3 LOD distances (0-2)

    // Zone gizmo colors for selected state
    public static readonly Color GIZMO_COLOR_LOD0 = new Color(0.3f, 0.8f, 1f, 0.25f);
    public static readonly Color GIZMO_COLOR_LOD1 = new Color(0.3f, 1f, 0.3f, 0.25f);
    public static readonly Color GIZMO_COLOR_LOD2 = new Color(1f, 0.8f, 0.3f, 0.25f);
    public static readonly Color GIZMO_COLOR_LOD3 = new Color(1f, 0.4f, 0.3f, 0.25f);

    // Stream flag color tint
    public static readonly Color COLLECTION_COLOR_PRESENT = new Color(0.3f, 1f, 0.3f, 1f);
    public static readonly Color COLLECTION_COLOR_NONE = new Color(0.5f, 0.5f, 0.5f, 1f);
}
