using System;
using System.Collections.Generic;
using UnityEngine;

public static class StreamOverlayAvatarOrganizer
{
    private static Vector3 vrmDefaultPos;

    private static Vector3 vrmDefaultRot;

    private static List<VRMNodeData> vrmNodeData;

    private static List<string> neckPaths;

    private static float vrmDefaultHolderScale;

    private static Vector3 vrmDefaultSpeachBubblePos;

    private static Vector3 vrmDefaultPooPos;

    static StreamOverlayAvatarOrganizer()
    {
        vrmDefaultPos = new Vector3(0f, -1.566f, 0.12f);
        vrmDefaultRot = new Vector3(0f, -180f, 0f);
        List<VRMNodeData> list = new List<VRMNodeData> {
            new VRMNodeData("Root/J_Bip_C_Hips/J_Bip_C_Spine/J_Bip_C_Chest/J_Bip_C_UpperChest/", new Dictionary<StreamOverlayBadgeType, VRMNodeData.BadgeData> {
                {
                    StreamOverlayBadgeType.FOLLOW,
                    new VRMNodeData.BadgeData("J_Sec_R_Bust1/J_Sec_R_Bust2", new Vector3(-0.0224f, 0.0609f, -0.0475f), new Vector3(50.21904f, 169.3216f, 352.728f))
                },
                {
                    StreamOverlayBadgeType.SUBSCRIBER,
                    new VRMNodeData.BadgeData("J_Sec_L_Bust1/J_Sec_L_Bust2", new Vector3(-0.0058f, 0.0441f, -0.0046f), new Vector3(27.7515f, 170.4731f, 6.1015f))
                },
                {
                    StreamOverlayBadgeType.BITS,
                    new VRMNodeData.BadgeData("J_Sec_R_Bust1/J_Sec_R_Bust2", new Vector3(-0.0025f, -0.0014f, 0.013f), new Vector3(6.5753f, 202.4484f, 4.3761f))
                }
            }),
            new VRMNodeData("Armature/Hips/Spine/Chest", null),
            new VRMNodeData("Armature/Hips/lower_spine/upper_spine/", new Dictionary<StreamOverlayBadgeType, VRMNodeData.BadgeData> {
                {
                    StreamOverlayBadgeType.FOLLOW,
                    new VRMNodeData.BadgeData("BreastUpper2_R", new Vector3(-0.012f, 0.053f, -0.03f), new Vector3(23.85f, 198.46f, 0f))
                },
                {
                    StreamOverlayBadgeType.SUBSCRIBER,
                    new VRMNodeData.BadgeData("BreastUpper2_L", new Vector3(-0.0065f, 0.044f, -0.027f), new Vector3(27.75f, 170.47f, 6.1f))
                },
                {
                    StreamOverlayBadgeType.BITS,
                    new VRMNodeData.BadgeData("BreastUpper2_R", new Vector3(-0.003f, 0.014f, -0.002f), new Vector3(35.24f, 197.72f, 358.76f))
                }
            }),
            new VRMNodeData("Albedo/Perut/dada", new Dictionary<StreamOverlayBadgeType, VRMNodeData.BadgeData> {
                {
                    StreamOverlayBadgeType.FOLLOW,
                    new VRMNodeData.BadgeData("", new Vector3(0.056f, 0.165f, 0.035f), new Vector3(36f, 180f, 359f))
                },
                {
                    StreamOverlayBadgeType.SUBSCRIBER,
                    new VRMNodeData.BadgeData("", new Vector3(-0.056f, 0.165f, 0.035f), new Vector3(36f, 180f, 359f))
                },
                {
                    StreamOverlayBadgeType.BITS,
                    new VRMNodeData.BadgeData("", new Vector3(0.061f, 0.112f, 0.092f), new Vector3(42f, 180f, 359f))
                }
            }),
            new VRMNodeData("rig/Root/Bone e382bbe383b3e382bfe383bc2/Bone e382b0e383abe383bce38396/Bone e382b0e383abe383bce383962/Torso/Bone e4b88ae58d8ae8baab/Bone e4b88ae58d8ae8baab2/", new Dictionary<StreamOverlayBadgeType, VRMNodeData.BadgeData> {
                {
                    StreamOverlayBadgeType.FOLLOW,
                    new VRMNodeData.BadgeData("Bone e58fb3e883b8e4b88a/Bone e58fb3e883b8e4b88a2/Bone e58fb3e883b8e58588/Bone e58fb3e883b8e58588_end", new Vector3(-0.009f, 0.043f, -0.013f), new Vector3(36f, 180f, 360f))
                },
                {
                    StreamOverlayBadgeType.SUBSCRIBER,
                    new VRMNodeData.BadgeData("Bone e5b7a6e883b8e4b88a/Bone e5b7a6e883b8e4b88a2/Bone e5b7a6e883b8e58588/Bone e5b7a6e883b8e58588_end", new Vector3(0.01f, 0.025f, 0.006f), new Vector3(36f, 180f, 360f))
                },
                {
                    StreamOverlayBadgeType.BITS,
                    new VRMNodeData.BadgeData("Bone e58fb3e883b8e4b88a/Bone e58fb3e883b8e4b88a2/Bone e58fb3e883b8e58588/Bone e58fb3e883b8e58588_end", new Vector3(-0.001f, 0.011f, 0.012f), new Vector3(47f, 180f, 360f))
                }
            }),
            new VRMNodeData("363.!Root/13.joint_HipMaster/11.joint_Torso/12.joint_Torso2/", new Dictionary<StreamOverlayBadgeType, VRMNodeData.BadgeData> {
                {
                    StreamOverlayBadgeType.FOLLOW,
                    new VRMNodeData.BadgeData("16.!joint_migikataP", new Vector3(0.0368f, 0.009f, 0.078f), new Vector3(30f, 180f, 0f))
                },
                {
                    StreamOverlayBadgeType.SUBSCRIBER,
                    new VRMNodeData.BadgeData("34.!joint_hidarikataP", new Vector3(-0.041f, -0.003f, 0.099f), new Vector3(26f, 180f, 0f))
                },
                {
                    StreamOverlayBadgeType.BITS,
                    new VRMNodeData.BadgeData("16.!joint_migikataP", new Vector3(0.041f, -0.041f, 0.101f), new Vector3(23f, 180f, 0f))
                }
            })
        };
        vrmNodeData = list;
        neckPaths = new List<string> { "Root/J_Bip_C_Hips/J_Bip_C_Spine/J_Bip_C_Chest/J_Bip_C_UpperChest/J_Bip_C_Neck", "Armature/Hips/Spine/Chest/Neck", "pm0249_00/Origin/Waist/Spine1/Spine2/Neck1/Neck2", "Armature/Hips/lower_spine/upper_spine/Neck", "Albedo/Perut/dada/Leher", "rig/Root/Bone e382bbe383b3e382bfe383bc2/Bone e382b0e383abe383bce38396/Bone e382b0e383abe383bce383962/Torso/Neck", "363.!Root/13.joint_HipMaster/11.joint_Torso/12.joint_Torso2/14.joint_Neck" };
        vrmDefaultHolderScale = 0.05f;
        vrmDefaultSpeachBubblePos = new Vector3(0f, -0.365f, -0.027f);
        vrmDefaultPooPos = new Vector3(0f, -1.56f, 0f);
    }

    public static void SetAvatarModelData(AvatarInterface avatar, StreamOverlayAvatarModelData avatarModelData, string modelType)
    {
        if (avatarModelData == null) {
            return;
        }
        // The first child of the avatar is taken as the model root; every path below is resolved
        // relative to it.
        Transform child = avatar.transform.GetChild(0);
        child.localPosition = avatarModelData.pos;
        child.localEulerAngles = avatarModelData.rot;
        if (avatarModelData.nodes != null) {
            foreach (StreamOverlayAvatarModelData.NodeData node in avatarModelData.nodes) {
                // Nodes must be restored parents-first: IterateNodes saves them depth-first, so
                // each parent path already exists when its children are rebuilt. An unresolved
                // parent path falls back to the model root.
                Transform transform = new GameObject(node.name).transform;
                if ("".Equals(node.parent) || node.parent == null) {
                    transform.SetParent(child);
                }
                else {
                    Transform transform2 = child.Find(node.parent);
                    transform.SetParent((!transform2) ? child : transform2);
                }
                transform.localPosition = node.pos;
                // Reparents existing children by direct name under the model root only, so after
                // the first level has moved, deeper names are found only if they still sit at the
                // root. childNames must be non-null here.
                foreach (string childName in node.childNames) {
                    Transform transform3 = child.Find(childName);
                    if (transform3 != null) {
                        transform3.SetParent(transform);
                    }
                }
                if (node.isSwinging && node.swingData != null) {
                    AddSwing(node.swingData, transform);
                }
                if (node.hasNeck && node.neckData != null) {
                    AddNeck(avatar, node.neckData, transform);
                }
                if (node.hasEar && node.earData != null) {
                    AddEar(node.earData, transform);
                }
            }
        }
        if (avatarModelData.isSwinging && avatarModelData.swingData != null) {
            AddSwing(avatarModelData.swingData, child);
        }
        if (avatarModelData.hasNeck && avatarModelData.neckData != null) {
            AddNeck(avatar, avatarModelData.neckData, child);
        }
        if (avatarModelData.isFloating && avatarModelData.floatData != null) {
            AddFloating(avatarModelData.floatData, child);
        }
        avatar.defaultScale = avatarModelData.scale;
        // The 1.25 factor must match the division in GetAvatarModelData, or the scale drifts on
        // each save/load round trip: stored 0.8 gives localScale 1.0, which reads back as 0.8.
        avatar.transform.localScale = Vector3.one * 1.25f * avatar.defaultScale;
        if ("VRM".Equals(modelType)) {
            // Zero means unset, so a model saved exactly at the origin with no rotation is moved
            // to the VRM default on reload.
            if (avatarModelData.pos.Equals(Vector3.zero)) {
                child.localPosition = vrmDefaultPos;
            }
            if (avatarModelData.rot.Equals(Vector3.zero)) {
                child.localEulerAngles = vrmDefaultRot;
            }
            SetHolderForVRM(avatar, child, avatarModelData.followerBadgePos, avatarModelData.followerBadgeRot, avatarModelData.followerBadgeScale, StreamOverlayBadgeType.FOLLOW);
            SetHolderForVRM(avatar, child, avatarModelData.subscriberBadgePos, avatarModelData.subscriberBadgeRot, avatarModelData.subscriberBadgeScale, StreamOverlayBadgeType.SUBSCRIBER);
            SetHolderForVRM(avatar, child, avatarModelData.bitBadgePos, avatarModelData.bitBadgeRot, avatarModelData.bitBadgeScale, StreamOverlayBadgeType.BITS);
            // Speech bubble and effect spawn are parented to the avatar itself, not the model, so
            // they ignore the model's position and rotation offsets.
            Vector3 position = avatarModelData.speachPos.Equals(Vector3.zero) ? vrmDefaultSpeachBubblePos : avatarModelData.speachPos;
            avatar.SetSpeachBubbleHolder(CreateHolder(avatar.transform, "SpeachBubbleHolder", position));
            Vector3 position2 = avatarModelData.pooPos.Equals(Vector3.zero) ? vrmDefaultPooPos : avatarModelData.pooPos;
            avatar.SetPooSpawnHolder(CreateHolder(avatar.transform, "PooSpawn", position2));
            SetNeckForVRM(avatar, child);
        }
        else {
            avatar.SetFollowerBadgeHolder(CreateHolder(child, "FollowerBadgeHolder", avatarModelData.followerBadgePos, avatarModelData.followerBadgeRot, avatarModelData.followerBadgeScale));
            avatar.SetSubscriberBadgeHolder(CreateHolder(child, "SubscriberBadgeHolder", avatarModelData.subscriberBadgePos, avatarModelData.subscriberBadgeRot, avatarModelData.subscriberBadgeScale));
            avatar.SetBitBadgeHolder(CreateHolder(child, "BitBadgeHolder", avatarModelData.bitBadgePos, avatarModelData.bitBadgeRot, avatarModelData.bitBadgeScale));
            avatar.SetSpeachBubbleHolder(CreateHolder(avatar.transform, "SpeachBubbleHolder", avatarModelData.speachPos));
            avatar.SetPooSpawnHolder(CreateHolder(avatar.transform, "PooSpawn", avatarModelData.pooPos));
        }
        avatar.SetNameHolder(CreateHolder(avatar.transform, "NameHolder", avatarModelData.namePos));
        // The box collider replaces a mesh collider. With useBoxCol false, any existing collider
        // is left as it is.
        if (avatarModelData.useBoxCol) {
            MeshCollider component = avatar.gameObject.GetComponent<MeshCollider>();
            if (component != null) {
                UnityEngine.Object.Destroy(component);
            }
            BoxCollider boxCollider = avatar.gameObject.AddComponent(typeof(BoxCollider)) as BoxCollider;
            boxCollider.center = avatarModelData.boxColPos;
            boxCollider.size = avatarModelData.boxColSize;
        }
        avatar.zipURL = avatarModelData.zipURL;
    }

    private static void SetHolderForVRM(AvatarInterface avatar, Transform transform, Vector3 holderPos, Vector3 holderRot, float holderScale, StreamOverlayBadgeType badgeType)
    {
        Transform transform2 = null;
        VRMNodeData? vRMNodeData = null;
        // Entries are tried in list order and the first whose base path resolves wins, so a rig
        // matching two entries always gets the earlier one's badge offsets.
        foreach (VRMNodeData item in vrmNodeData) {
            string basePath = item.basePath;
            string text = "";
            // An entry with a null badge map matches on its base path alone and gives no default
            // pos or rot below.
            if (item.badgeMap != null) {
                text = item.badgeMap[badgeType].path;
            }
            // Tries the badge bone first and falls back to the base node, so a rig lacking that
            // bone still gets the entry's offsets, applied relative to the chest node instead.
            transform2 = transform.Find(basePath + text);
            if (transform2 == null) {
                transform2 = transform.Find(basePath);
            }
            if (transform2 != null) {
                vRMNodeData = item;
                break;
            }
        }
        // With no entry matching, the holder hangs off the model root and keeps whatever pos and
        // rot were saved, zero included.
        if (transform2 == null) {
            transform2 = transform;
        }
        // A zero vector counts as "not saved", so a badge deliberately placed at the node origin
        // is overwritten by the table default on every load.
        if (holderPos.Equals(Vector3.zero) && vRMNodeData.HasValue && vRMNodeData.Value.badgeMap != null) {
            holderPos = vRMNodeData.Value.badgeMap[badgeType].pos;
        }
        if (holderRot.Equals(Vector3.zero) && vRMNodeData.HasValue && vRMNodeData.Value.badgeMap != null) {
            holderRot = vRMNodeData.Value.badgeMap[badgeType].rot;
        }
        // A saved scale of exactly 1 is treated as unset and replaced by 0.05, so a badge holder
        // can never be stored at unit scale for a VRM model; any other value, including 0, is
        // kept.
        holderScale = ((holderScale != 1f) ? holderScale : vrmDefaultHolderScale);
        avatar.SetBadgeHolder(badgeType, CreateHolder(transform2, Enum.GetName(typeof(StreamOverlayBadgeType), badgeType) + "BadgeHolder", holderPos, holderRot, holderScale));
    }

    private static void SetNeckForVRM(AvatarInterface avatar, Transform transform)
    {
        Transform transform2 = null;
        foreach (string neckPath in neckPaths) {
            transform2 = transform.Find(neckPath);
            if (transform2 != null) {
                break;
            }
        }
        // Rigs whose neck matches none of the known paths get no head motion.
        if (transform2 == null) {
            return;
        }
        // The head holder is placed at the neck's world pose first and only then parented, so it
        // sits at zero local offset and inserting it doesn't move any child bone.
        GameObject gameObject = new GameObject("HeadHolder");
        gameObject.transform.position = transform2.position;
        gameObject.transform.rotation = transform2.rotation;
        // Children are copied to a list first because reparenting while enumerating the Transform
        // would change the collection being walked.
        List<Transform> children = new List<Transform>();
        foreach (Transform item in transform2) {
            children.Add(item);
        }
        foreach (Transform item in children) {
            item.SetParent(gameObject.transform);
        }
        gameObject.transform.SetParent(transform2);
        // Neck motion for VRM rigs is fixed at signs -1, -1 without XZ flip and is never read from
        // saved data.
        AddNeck(avatar, new StreamOverlayAvatarModelData.AvatarNeckData(-1f, -1f, flipXZ: false), gameObject.transform);
    }

    private static void AddNeck(AvatarInterface avatar, StreamOverlayAvatarModelData.AvatarNeckData neckData, Transform node)
    {
        AvatarNeck avatarNeck = node.gameObject.AddComponent(typeof(AvatarNeck)) as AvatarNeck;
        avatarNeck.SetSignRotX(neckData.signRotX);
        avatarNeck.SetSignRotY(neckData.signRotY);
        avatarNeck.SetFlipXZ(neckData.flipXZ);
        avatarNeck.SetAvatar(avatar);
    }

    private static void AddSwing(StreamOverlayAvatarModelData.AvatarTranslationData tailData, Transform node)
    {
        AvatarTail avatarTail = node.gameObject.AddComponent(typeof(AvatarTail)) as AvatarTail;
        avatarTail.SetAngleMaxX(tailData.valueMaxX);
        avatarTail.SetAngleMaxY(tailData.valueMaxY);
        avatarTail.SetSpeedX(tailData.speedX);
        avatarTail.SetSpeedY(tailData.speedY);
    }

    private static void AddFloating(StreamOverlayAvatarModelData.AvatarTranslationData floatData, Transform node)
    {
        AvatarFloat avatarFloat = node.gameObject.AddComponent(typeof(AvatarFloat)) as AvatarFloat;
        avatarFloat.SetTranslationMaxX(floatData.valueMaxX);
        avatarFloat.SetTranslationMaxY(floatData.valueMaxY);
        avatarFloat.SetSpeedX(floatData.speedX);
        avatarFloat.SetSpeedY(floatData.speedY);
    }

    private static void AddEar(StreamOverlayAvatarModelData.AvatarEarData earData, Transform node)
    {
        (node.gameObject.AddComponent(typeof(AvatarEar)) as AvatarEar).SetWobbleDir(earData.wobbleDir);
    }

    public static void GetAvatarModelData(AvatarInterface avatar, StreamOverlayAvatarModelData avatarModelData, string modelType)
    {
        Transform child = avatar.transform.GetChild(0);
        if (avatarModelData.nodes != null) {
            avatarModelData.nodes.Clear();
        }
        // Extra node hierarchy is captured only for "obj" models; other types keep just the
        // top-level settings, with nodes left cleared.
        if ("obj".Equals(modelType)) {
            IterateNodes(avatar, avatarModelData, child, "");
        }
        AvatarNeck component = child.gameObject.GetComponent<AvatarNeck>();
        if (component != null) {
            avatarModelData.neckData = new StreamOverlayAvatarModelData.AvatarNeckData(component.GetSignRotX(), component.GetSignRotY(), component.GetFlipXZ());
            avatarModelData.hasNeck = true;
        }
        AvatarTail component2 = child.gameObject.GetComponent<AvatarTail>();
        if (component2 != null) {
            avatarModelData.swingData = new StreamOverlayAvatarModelData.AvatarTranslationData(component2.GetAngleMaxX(), component2.GetAngleMaxY(), component2.GetSpeedX(), component2.GetSpeedY());
            avatarModelData.isSwinging = true;
        }
        AvatarFloat component3 = child.gameObject.GetComponent<AvatarFloat>();
        if (component3 != null) {
            avatarModelData.floatData = new StreamOverlayAvatarModelData.AvatarTranslationData(component3.GetTranslationMaxX(), component3.GetTranslationMaxY(), component3.GetSpeedX(), component3.GetSpeedY());
            avatarModelData.isFloating = true;
        }
        avatarModelData.pos = child.localPosition;
        avatarModelData.rot = child.localEulerAngles;
        // Inverse of the 1.25 factor applied on load; only the x axis is read, so scaling is
        // assumed to be uniform.
        avatar.defaultScale = avatar.transform.localScale.x / 1.25f;
        avatarModelData.scale = avatar.defaultScale;
        if ((bool)avatar.GetNameHolder()) {
            avatarModelData.namePos = avatar.GetNameHolder().localPosition;
        }
        if ((bool)avatar.GetSpeachBubbleHolder()) {
            avatarModelData.speachPos = avatar.GetSpeachBubbleHolder().localPosition;
        }
        Transform followerBadgeHolder = avatar.GetFollowerBadgeHolder();
        if ((bool)followerBadgeHolder) {
            avatarModelData.followerBadgePos = followerBadgeHolder.localPosition;
            avatarModelData.followerBadgeRot = followerBadgeHolder.localEulerAngles;
            avatarModelData.followerBadgeScale = followerBadgeHolder.localScale.x;
        }
        Transform subscriberBadgeHolder = avatar.GetSubscriberBadgeHolder();
        if ((bool)subscriberBadgeHolder) {
            avatarModelData.subscriberBadgePos = subscriberBadgeHolder.localPosition;
            avatarModelData.subscriberBadgeRot = subscriberBadgeHolder.localEulerAngles;
            avatarModelData.subscriberBadgeScale = subscriberBadgeHolder.localScale.x;
        }
        Transform bitBadgeHolder = avatar.GetBitBadgeHolder();
        if ((bool)bitBadgeHolder) {
            avatarModelData.bitBadgePos = bitBadgeHolder.localPosition;
            avatarModelData.bitBadgeRot = bitBadgeHolder.localEulerAngles;
            avatarModelData.bitBadgeScale = bitBadgeHolder.localScale.x;
        }
        // Unlike the other holders this is not null-checked, so an avatar must already have a
        // spawn holder before it is saved.
        avatarModelData.pooPos = avatar.GetPooSpawnHolder().localPosition;
        BoxCollider component4 = avatar.GetComponent<BoxCollider>();
        if (component4 != null) {
            avatarModelData.useBoxCol = true;
            avatarModelData.boxColPos = component4.center;
            avatarModelData.boxColSize = component4.size;
        }
        avatarModelData.zipURL = avatar.zipURL;
    }

    private static void IterateNodes(AvatarInterface avatar, StreamOverlayAvatarModelData avatarModelData, Transform transform, string _hierarchyPath)
    {
        string text = _hierarchyPath;
        foreach (Transform item in transform) {
            // Only nodes with children are stored, and badge and speech holders are skipped so
            // that loading doesn't produce duplicates of the holders it creates anyway.
            if (item.childCount <= 0 || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.FOLLOW)) || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.SUBSCRIBER)) || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.STREAMER)) || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.BITS)) || item.Equals(avatar.GetSpeachBubbleHolder())) {
                continue;
            }
            StreamOverlayAvatarModelData.NodeData nodeData = new StreamOverlayAvatarModelData.NodeData(item.name, item.localPosition);
            if (!"".Equals(text)) {
                nodeData.parent = text;
            }
            foreach (Transform item2 in item) {
                nodeData.childNames.Add(item2.name);
            }
            if (avatarModelData.nodes == null) {
                avatarModelData.nodes = new List<StreamOverlayAvatarModelData.NodeData>();
            }
            avatarModelData.nodes.Add(nodeData);
            AvatarNeck component = item.gameObject.GetComponent<AvatarNeck>();
            if (component != null) {
                nodeData.neckData = new StreamOverlayAvatarModelData.AvatarNeckData(component.GetSignRotX(), component.GetSignRotY(), component.GetFlipXZ());
                nodeData.hasNeck = true;
            }
            AvatarTail component2 = item.gameObject.GetComponent<AvatarTail>();
            if (component2 != null) {
                nodeData.swingData = new StreamOverlayAvatarModelData.AvatarTranslationData(component2.GetAngleMaxX(), component2.GetAngleMaxY(), component2.GetSpeedX(), component2.GetSpeedY());
                nodeData.isSwinging = true;
            }
            AvatarEar component3 = item.gameObject.GetComponent<AvatarEar>();
            if (component3 != null) {
                nodeData.earData = new StreamOverlayAvatarModelData.AvatarEarData(component3.GetWobbleDir());
                nodeData.hasEar = true;
            }
            // Builds the slash-separated path that Transform.Find resolves on load, e.g. "Body"
            // then "Body/Arm".
            IterateNodes(avatar, avatarModelData, item, ("".Equals(text) ? "" : (text + "/")) + item.name);
        }
    }

    private static Transform CreateHolder(Transform transform, string name)
    {
        Transform transform2 = new GameObject(name).transform;
        transform2.SetParent(transform);
        transform2.localPosition = Vector3.zero;
        transform2.localEulerAngles = Vector3.zero;
        return transform2;
    }

    private static Transform CreateHolder(Transform transform, string name, Vector3 position)
    {
        Transform transform2 = CreateHolder(transform, name);
        transform2.localPosition = position;
        return transform2;
    }

    private static Transform CreateHolder(Transform transform, string name, Vector3 position, Vector3 eulerAngles)
    {
        Transform transform2 = CreateHolder(transform, name, position);
        transform2.localEulerAngles = eulerAngles;
        return transform2;
    }

    private static Transform CreateHolder(Transform transform, string name, Vector3 position, Vector3 eulerAngles, float scale)
    {
        Transform transform2 = CreateHolder(transform, name, position, eulerAngles);
        transform2.localScale = Vector3.one * scale;
        return transform2;
    }

    private struct VRMNodeData
    {
        public string basePath;

        public Dictionary<StreamOverlayBadgeType, BadgeData> badgeMap;

        public VRMNodeData(string basePath, Dictionary<StreamOverlayBadgeType, BadgeData> badgeMap)
        {
            this.basePath = basePath;
            this.badgeMap = badgeMap;
        }

        public struct BadgeData
        {
            public string path;

            public Vector3 pos;

            public Vector3 rot;

            public BadgeData(string path, Vector3 pos, Vector3 rot)
            {
                this.path = path;
                this.pos = pos;
                this.rot = rot;
            }
        }
    }
}
