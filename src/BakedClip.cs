/*
 * Holds animation clips baked into flat sample arrays, with one array for each pairing of bone
 * index and position, rotation or scale component.
 */
using UnityEngine;

public enum BoneProperty
{
    PosX = 0,
    PosY = 1,
    PosZ = 2,
    RotX = 3,
    RotY = 4,
    RotZ = 5,
    /// <summary>
    /// Rotation is kept as four quaternion components, W included.
    /// </summary>
    RotW = 6,
    ScaleX = 7,
    ScaleY = 8,
    ScaleZ = 9,
}

[System.Serializable]
public struct BonePropertySamples
{
    public int boneIndex;
    public BoneProperty property;
    public float[] samples;
}

[System.Serializable]
public struct BakedClip
{
    public string clipName;
    public float length;
    public float sampleRate;
    public BonePropertySamples[] properties;
}
