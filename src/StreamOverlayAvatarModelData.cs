using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Layout of a loaded avatar model, kept as JSON beside it. StreamOverlayAvatarOrganizer treats
/// zero positions and a badge scale of 1 as unset.
/// </summary>
[Serializable]
public class StreamOverlayAvatarModelData
{
    public Vector3 pos;
    public Vector3 rot;
    // Loading multiplies by 1.25, so 0.8 gives the model unit scale.
    public float scale = 0.8f;
    public List<NodeData> nodes = new List<NodeData>();

    public bool hasNeck;
    public AvatarNeckData neckData;
    public bool isSwinging;
    public AvatarTranslationData swingData;
    public bool isFloating;
    public AvatarTranslationData floatData;

    public Vector3 namePos;
    public Vector3 speachPos;
    public Vector3 pooPos;

    public Vector3 followerBadgePos;
    public Vector3 followerBadgeRot;
    public float followerBadgeScale = 1f;
    public Vector3 subscriberBadgePos;
    public Vector3 subscriberBadgeRot;
    public float subscriberBadgeScale = 1f;
    public Vector3 bitBadgePos;
    public Vector3 bitBadgeRot;
    public float bitBadgeScale = 1f;

    public bool useBoxCol;
    public Vector3 boxColPos;
    public Vector3 boxColSize;

    public string zipURL;

    /// <summary>
    /// A node of an OBJ model's hierarchy: parent is its parent's path below the model root, empty
    /// or null directly under the root.
    /// </summary>
    [Serializable]
    public class NodeData
    {
        public string name;
        public string parent;
        public List<string> childNames = new List<string>();
        public Vector3 pos;

        public bool isSwinging;
        public AvatarTranslationData swingData;
        public bool hasNeck;
        public AvatarNeckData neckData;
        public bool hasEar;
        public AvatarEarData earData;

        public NodeData()
        {
        }

        public NodeData(string name, Vector3 pos)
        {
            this.name = name;
            this.pos = pos;
        }
    }

    [Serializable]
    public class AvatarNeckData
    {
        public float signRotX;
        public float signRotY;
        public bool flipXZ;

        public AvatarNeckData()
        {
        }

        public AvatarNeckData(float signRotX, float signRotY, bool flipXZ)
        {
            this.signRotX = signRotX;
            this.signRotY = signRotY;
            this.flipXZ = flipXZ;
        }
    }

    /// <summary>
    /// Maximum per axis (degrees for a swing, units for floating) and speed per axis.
    /// </summary>
    [Serializable]
    public class AvatarTranslationData
    {
        public float valueMaxX;
        public float valueMaxY;
        public float speedX;
        public float speedY;

        public AvatarTranslationData()
        {
        }

        public AvatarTranslationData(float valueMaxX, float valueMaxY, float speedX, float speedY)
        {
            this.valueMaxX = valueMaxX;
            this.valueMaxY = valueMaxY;
            this.speedX = speedX;
            this.speedY = speedY;
        }
    }

    [Serializable]
    public class AvatarEarData
    {
        public Vector3 wobbleDir;

        public AvatarEarData()
        {
        }

        public AvatarEarData(Vector3 wobbleDir)
        {
            this.wobbleDir = wobbleDir;
        }
    }
}
