/*
 * Draws a list of stored transforms as GPU instances of one mesh and material, every frame,
 * including in edit mode. Drawing stops when the list is empty or the mesh or material is unset.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class WNGeoDetail : MonoBehaviour
{
    public bool drawDetails = true;

    public List<Matrix4x4> matrices = new List<Matrix4x4>(); // Drawn with DrawMeshInstanced

    public bool isEditing = false; // When true, allow drawing/erasing of matrices

    public EditMode editMode = EditMode.VIEW;

    public Mesh drawMesh;

    public Material drawMaterial;

    public float baseRotation = 0f;

    public bool randomize = false;

    public float baseSize = 1f;

    public float randomSizeVariation = 0.1f;

    public float randomRotationVariation = 10f;

    public float removeRadius = 1f;

    public bool brushMode = true;

    public float drawBaseSize = 1f;

    public float drawBaseRotation = 0f;

    public bool drawRandomize = false;

    public float drawRandomSizeVariation = 0.1f;

    public float drawRandomRotationVariation = 10f;

    public bool drawRandomPosition = false;

    public float placementTimeBuffer = 0.25f; // Time easing to prevent accidental placement on mouse down

    public float placementRadius = 0.5f;

    [HideInInspector] public float lastPlacementTime;

    [HideInInspector] public float nextRandomRotation;

    [HideInInspector] public float nextRandomScale = 1f; // Updated when drawing

    void Update()
    {
        if (!drawDetails || drawMesh == null || drawMaterial == null || matrices.Count == 0)
        {
            return;
        }

        // DrawMeshInstanced accepts at most 1023 matrices per call. For example, 2500 matrices are
        // drawn in three batches of 1023, 1023 and 454.
        const int batchSize = 1023;
        for (int i = 0; i < matrices.Count; i += batchSize)
        {
            int count = Mathf.Min(batchSize, matrices.Count - i);
            // Only submesh 0 of drawMesh is drawn.
            Graphics.DrawMeshInstanced(drawMesh, 0, drawMaterial, matrices.GetRange(i, count).ToArray());
        }
    }
}
