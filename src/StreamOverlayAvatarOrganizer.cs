/*
 * Applies saved per-model layout data to an avatar and reads it back. SetAvatarModelData positions
 * the avatar's first child, treated as the model root, and rebuilds recorded helper nodes under
 * it. It then attaches motion components and creates holder transforms for badges, speech bubble,
 * poo spawn and name. For "VRM" models it fills zero-valued settings from the static defaults and
 * finds badge parents and the neck by trying known bone paths in list order. GetAvatarModelData
 * walks the same objects and copies their current transforms and component settings back into the
 * data object, so both rely on the same model-root and 1.25 scale conventions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StreamOverlayAvatarOrganizer
{
    /// <summary>
    /// Defaults below apply only to "VRM" models, and only when the matching saved value is exactly
    /// zero (or, for holder scale, exactly 1).
    /// </summary>
    private static Vector3 vrmDefaultPos;

    private static Vector3 vrmDefaultRot;

    /// <summary>
    /// Candidate torso layouts, tried in list order by SetHolderForVRM; the first entry with a path
    /// that exists under the model root wins, so reordering changes which layout a model matches
    /// when several paths exist.
    /// </summary>
    private static List<VRMNodeData> vrmNodeData;

    /// <summary>
    /// Candidate neck bone paths for SetNeckForVRM, also tried in order, with the first hit used.
    /// </summary>
    private static List<string> neckPaths;

    /// <summary>
    /// Replaces a badge scale of exactly 1, so a saved scale of 1 cannot be kept for VRM badges:
    /// 0.5 stays 0.5, while 1 becomes 0.05.
    /// </summary>
    private static float vrmDefaultHolderScale;

    private static Vector3 vrmDefaultSpeachBubblePos;

    private static Vector3 vrmDefaultPooPos;

    static StreamOverlayAvatarOrganizer()
    {
        vrmDefaultPos = new Vector3(0f, -1.566f, 0.12f);
        vrmDefaultRot = new Vector3(0f, -180f, 0f);
        // Each entry pairs a torso base path with per-badge sub-paths and local pos/rot defaults.
        // A null map, as in the second entry, makes it a parent-only match, and an empty sub-path
        // puts the holder on the base node itself.
        vrmNodeData = new List<VRMNodeData> {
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
        neckPaths = new List<string> { "Root/J_Bip_C_Hips/J_Bip_C_Spine/J_Bip_C_Chest/J_Bip_C_UpperChest/J_Bip_C_Neck", "Armature/Hips/Spine/Chest/Neck", "pm0249_00/Origin/Waist/Spine1/Spine2/Neck1/Neck2", "Armature/Hips/lower_spine/upper_spine/Neck", "Albedo/Perut/dada/Leher", "rig/Root/Bone e382bbe383b3e382bfe383bc2/Bone e382b0e383abe383bce38396/Bone e382b0e383abe383bce383962/Torso/Neck", "363.!Root/13.joint_HipMaster/11.joint_Torso/12.joint_Torso2/14.joint_Neck" };
        vrmDefaultHolderScale = 0.05f;
        vrmDefaultSpeachBubblePos = new Vector3(0f, -0.365f, -0.027f);
        vrmDefaultPooPos = new Vector3(0f, -1.56f, 0f);
    }

    /// <summary>
    /// The avatar's first child must be the model root, and everything recorded or created is
    /// placed relative to it or to the avatar itself. Each call adds new holder objects and
    /// components rather than reusing existing ones.
    /// </summary>
    public static void SetAvatarModelData(AvatarInterface avatar, StreamOverlayAvatarModelData avatarModelData, string modelType)
    {
        // A null data object, which LoadAvatarModelData returns when no file exists, leaves the
        // avatar untouched, including its scale and collider.
        if (avatarModelData == null) {
            return;
        }
        Transform modelRoot = avatar.transform.GetChild(0);
        // Applied for every model type; the VRM branch below overwrites these when they are
        // exactly zero.
        modelRoot.localPosition = avatarModelData.pos;
        modelRoot.localEulerAngles = avatarModelData.rot;
        if (avatarModelData.nodes != null) {
            // Nodes are created in list order, and each one resolves its parent by path from the
            // model root, so a parent node must come before its descendants. IterateNodes records
            // them depth-first, which gives that order.
            foreach (StreamOverlayAvatarModelData.NodeData node in avatarModelData.nodes) {
                Transform nodeTransform = new GameObject(node.name).transform;
                // An empty or null parent means a direct child of the model root; an unresolved
                // path also falls back to the model root instead of failing.
                if ("".Equals(node.parent) || node.parent == null) {
                    nodeTransform.SetParent(modelRoot);
                }
                else {
                    Transform parent = modelRoot.Find(node.parent);
                    nodeTransform.SetParent((!parent) ? modelRoot : parent);
                }
                // Set after SetParent because that call keeps the new object's world position,
                // which would otherwise leave a parent-relative offset as the local position.
                nodeTransform.localPosition = node.pos;
                // Child names are looked up only among the model root's direct children, because
                // Find with a bare name does not search deeper, and names not found are skipped.
                // Re-parented objects keep their world pose, so they do not move visibly.
                foreach (string childName in node.childNames) {
                    Transform existingChild = modelRoot.Find(childName);
                    if (existingChild != null) {
                        existingChild.SetParent(nodeTransform);
                    }
                }
                // Per-node components are attached before the root-level ones below; ears exist
                // only on nodes, and floating exists only on the model root.
                if (node.isSwinging && node.swingData != null) {
                    AddSwing(node.swingData, nodeTransform);
                }
                if (node.hasNeck && node.neckData != null) {
                    AddNeck(avatar, node.neckData, nodeTransform);
                }
                if (node.hasEar && node.earData != null) {
                    AddEar(node.earData, nodeTransform);
                }
            }
        }
        if (avatarModelData.isSwinging && avatarModelData.swingData != null) {
            AddSwing(avatarModelData.swingData, modelRoot);
        }
        if (avatarModelData.hasNeck && avatarModelData.neckData != null) {
            AddNeck(avatar, avatarModelData.neckData, modelRoot);
        }
        if (avatarModelData.isFloating && avatarModelData.floatData != null) {
            AddFloating(avatarModelData.floatData, modelRoot);
        }
        // The stored scale excludes the fixed 1.25 factor: scale 2 gives localScale (2.5, 2.5,
        // 2.5), and GetAvatarModelData divides by 1.25 to get 2 back.
        avatar.defaultScale = avatarModelData.scale;
        avatar.transform.localScale = Vector3.one * 1.25f * avatar.defaultScale;
        // Exact, case-sensitive match; any other type, including "obj", takes the else branch.
        if ("VRM".Equals(modelType)) {
            // Vector3.Equals compares components exactly, so even a tiny non-zero offset counts as
            // a real setting and suppresses the default.
            if (avatarModelData.pos.Equals(Vector3.zero)) {
                modelRoot.localPosition = vrmDefaultPos;
            }
            if (avatarModelData.rot.Equals(Vector3.zero)) {
                modelRoot.localEulerAngles = vrmDefaultRot;
            }
            // Only FOLLOW, SUBSCRIBER and BITS holders are made, here and in the else branch; no
            // STREAMER holder is created.
            SetHolderForVRM(avatar, modelRoot, avatarModelData.followerBadgePos, avatarModelData.followerBadgeRot, avatarModelData.followerBadgeScale, StreamOverlayBadgeType.FOLLOW);
            SetHolderForVRM(avatar, modelRoot, avatarModelData.subscriberBadgePos, avatarModelData.subscriberBadgeRot, avatarModelData.subscriberBadgeScale, StreamOverlayBadgeType.SUBSCRIBER);
            SetHolderForVRM(avatar, modelRoot, avatarModelData.bitBadgePos, avatarModelData.bitBadgeRot, avatarModelData.bitBadgeScale, StreamOverlayBadgeType.BITS);
            Vector3 speachBubblePos = avatarModelData.speachPos.Equals(Vector3.zero) ? vrmDefaultSpeachBubblePos : avatarModelData.speachPos;
            // Speech bubble, poo spawn and name holders hang from the avatar transform rather than
            // the model root, so the model root's offset and rotation do not move them.
            avatar.SetSpeachBubbleHolder(CreateHolder(avatar.transform, "SpeachBubbleHolder", speachBubblePos));
            Vector3 pooSpawnPos = avatarModelData.pooPos.Equals(Vector3.zero) ? vrmDefaultPooPos : avatarModelData.pooPos;
            avatar.SetPooSpawnHolder(CreateHolder(avatar.transform, "PooSpawn", pooSpawnPos));
            // Runs after the badge holders are placed, and moves the neck's current children under
            // a new HeadHolder.
            SetNeckForVRM(avatar, modelRoot);
        }
        else {
            // Non-VRM models use the saved values as they are, including zero positions and
            // rotations, with no default substitution.
            avatar.SetFollowerBadgeHolder(CreateHolder(modelRoot, "FollowerBadgeHolder", avatarModelData.followerBadgePos, avatarModelData.followerBadgeRot, avatarModelData.followerBadgeScale));
            avatar.SetSubscriberBadgeHolder(CreateHolder(modelRoot, "SubscriberBadgeHolder", avatarModelData.subscriberBadgePos, avatarModelData.subscriberBadgeRot, avatarModelData.subscriberBadgeScale));
            avatar.SetBitBadgeHolder(CreateHolder(modelRoot, "BitBadgeHolder", avatarModelData.bitBadgePos, avatarModelData.bitBadgeRot, avatarModelData.bitBadgeScale));
            avatar.SetSpeachBubbleHolder(CreateHolder(avatar.transform, "SpeachBubbleHolder", avatarModelData.speachPos));
            avatar.SetPooSpawnHolder(CreateHolder(avatar.transform, "PooSpawn", avatarModelData.pooPos));
        }
        avatar.SetNameHolder(CreateHolder(avatar.transform, "NameHolder", avatarModelData.namePos));
        // Switching to a box collider removes the avatar's MeshCollider first. Destroy takes
        // effect at the end of the frame, so both colliders briefly coexist. Without useBoxCol,
        // existing colliders are left alone.
        if (avatarModelData.useBoxCol) {
            MeshCollider meshCollider = avatar.gameObject.GetComponent<MeshCollider>();
            if (meshCollider != null) {
                UnityEngine.Object.Destroy(meshCollider);
            }
            BoxCollider boxCollider = avatar.gameObject.AddComponent(typeof(BoxCollider)) as BoxCollider;
            boxCollider.center = avatarModelData.boxColPos;
            boxCollider.size = avatarModelData.boxColSize;
        }
        avatar.zipURL = avatarModelData.zipURL;
    }

    /// <summary>
    /// Finds a parent for one badge holder among the known torso layouts and fills a missing pos or
    /// rot from that layout. Trace: for SUBSCRIBER on a rig with
    /// Armature/Hips/lower_spine/upper_spine/BreastUpper2_L, entries one and two miss, and entry
    /// three finds the full path. If the saved pos is zero, the holder goes under BreastUpper2_L at
    /// (-0.0065, 0.044, -0.027).
    /// </summary>
    private static void SetHolderForVRM(AvatarInterface avatar, Transform modelRoot, Vector3 holderPos, Vector3 holderRot, float holderScale, StreamOverlayBadgeType badgeType)
    {
        Transform holderParent = null;
        VRMNodeData? matchedNodeData = null;
        foreach (VRMNodeData item in vrmNodeData) {
            string basePath = item.basePath;
            string badgePath = "";
            // An entry with a null badge map matches on its base path alone and gives no default
            // pos or rot below.
            if (item.badgeMap != null) {
                badgePath = item.badgeMap[badgeType].path;
            }
            // The full badge path is tried first. If only the base node exists, the holder goes on
            // the base node, but the entry still counts as matched and its defaults are still
            // used.
            holderParent = modelRoot.Find(basePath + badgePath);
            if (holderParent == null) {
                holderParent = modelRoot.Find(basePath);
            }
            if (holderParent != null) {
                matchedNodeData = item;
                break;
            }
        }
        // With no matching layout the holder sits on the model root, and saved pos/rot are kept
        // even when zero.
        if (holderParent == null) {
            holderParent = modelRoot;
        }
        // Pos and rot default independently, so a saved rotation can be kept while the position
        // comes from the table.
        if (holderPos.Equals(Vector3.zero) && matchedNodeData.HasValue && matchedNodeData.Value.badgeMap != null) {
            holderPos = matchedNodeData.Value.badgeMap[badgeType].pos;
        }
        if (holderRot.Equals(Vector3.zero) && matchedNodeData.HasValue && matchedNodeData.Value.badgeMap != null) {
            holderRot = matchedNodeData.Value.badgeMap[badgeType].rot;
        }
        holderScale = ((holderScale != 1f) ? holderScale : vrmDefaultHolderScale);
        // The name comes from the enum member name, for example "FOLLOWBadgeHolder", which differs
        // from the names used in the non-VRM branch.
        avatar.SetBadgeHolder(badgeType, CreateHolder(holderParent, Enum.GetName(typeof(StreamOverlayBadgeType), badgeType) + "BadgeHolder", holderPos, holderRot, holderScale));
    }

    /// <summary>
    /// Uses the first neck path found; if none is found, this step adds no neck component.
    /// </summary>
    private static void SetNeckForVRM(AvatarInterface avatar, Transform modelRoot)
    {
        Transform neck = null;
        foreach (string neckPath in neckPaths) {
            neck = modelRoot.Find(neckPath);
            if (neck != null) {
                break;
            }
        }
        if (neck == null) {
            return;
        }
        // HeadHolder is created unparented and copies the neck's world pose. It then takes over
        // all of the neck's children and becomes the neck's only child, so the AvatarNeck added
        // below sits on a node that carries the whole head subtree rather than on the neck bone.
        GameObject headHolder = new GameObject("HeadHolder");
        headHolder.transform.position = neck.position;
        headHolder.transform.rotation = neck.rotation;
        // Children are copied to a list first because re-parenting while enumerating the neck
        // transform would change the collection being walked.
        List<Transform> children = new List<Transform>();
        foreach (Transform item in neck) {
            children.Add(item);
        }
        foreach (Transform item in children) {
            item.SetParent(headHolder.transform);
        }
        // SetParent keeps world pose, so HeadHolder starts aligned with the neck, and the moved
        // children keep their positions.
        headHolder.transform.SetParent(neck);
        // Fixed signs -1 and -1 with no XZ flip, whatever the saved neckData holds; saved neck
        // data only reaches the model root and recorded nodes.
        AddNeck(avatar, new StreamOverlayAvatarModelData.AvatarNeckData(-1f, -1f, flipXZ: false), headHolder.transform);
    }

    /// <summary>
    /// Shared by per-node, root-level and VRM neck setup; each call adds another AvatarNeck to the
    /// node.
    /// </summary>
    private static void AddNeck(AvatarInterface avatar, StreamOverlayAvatarModelData.AvatarNeckData neckData, Transform node)
    {
        AvatarNeck avatarNeck = node.gameObject.AddComponent(typeof(AvatarNeck)) as AvatarNeck;
        avatarNeck.SetSignRotX(neckData.signRotX);
        avatarNeck.SetSignRotY(neckData.signRotY);
        avatarNeck.SetFlipXZ(neckData.flipXZ);
        avatarNeck.SetAvatar(avatar);
    }

    /// <summary>
    /// The translation data fields set the tail's angle limits here, while AddFloating reads the
    /// same fields as translation limits.
    /// </summary>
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

    /// <summary>
    /// Reverse of SetAvatarModelData: writes the avatar's current state into the given data object
    /// in place. Only "obj" models get their node list rebuilt; for other types the list is just
    /// cleared.
    /// </summary>
    public static void GetAvatarModelData(AvatarInterface avatar, StreamOverlayAvatarModelData avatarModelData, string modelType)
    {
        Transform modelRoot = avatar.transform.GetChild(0);
        if (avatarModelData.nodes != null) {
            avatarModelData.nodes.Clear();
        }
        if ("obj".Equals(modelType)) {
            IterateNodes(avatar, avatarModelData, modelRoot, "");
        }
        // Only the model root is checked, so the necks on nodes or on the VRM HeadHolder are not
        // read back. Flags are only raised here: a flag already true in the passed data stays true
        // when the component is absent.
        AvatarNeck neck = modelRoot.gameObject.GetComponent<AvatarNeck>();
        if (neck != null) {
            avatarModelData.neckData = new StreamOverlayAvatarModelData.AvatarNeckData(neck.GetSignRotX(), neck.GetSignRotY(), neck.GetFlipXZ());
            avatarModelData.hasNeck = true;
        }
        AvatarTail tail = modelRoot.gameObject.GetComponent<AvatarTail>();
        if (tail != null) {
            avatarModelData.swingData = new StreamOverlayAvatarModelData.AvatarTranslationData(tail.GetAngleMaxX(), tail.GetAngleMaxY(), tail.GetSpeedX(), tail.GetSpeedY());
            avatarModelData.isSwinging = true;
        }
        AvatarFloat floating = modelRoot.gameObject.GetComponent<AvatarFloat>();
        if (floating != null) {
            avatarModelData.floatData = new StreamOverlayAvatarModelData.AvatarTranslationData(floating.GetTranslationMaxX(), floating.GetTranslationMaxY(), floating.GetSpeedX(), floating.GetSpeedY());
            avatarModelData.isFloating = true;
        }
        // A VRM default applied at load is read back as an explicit value, so the next load no
        // longer falls back to the default.
        avatarModelData.pos = modelRoot.localPosition;
        avatarModelData.rot = modelRoot.localEulerAngles;
        // Assumes uniform scale and reverses the 1.25 factor; a localScale x of 2.5 yields 2.
        avatar.defaultScale = avatar.transform.localScale.x / 1.25f;
        avatarModelData.scale = avatar.defaultScale;
        if (avatar.GetNameHolder()) {
            avatarModelData.namePos = avatar.GetNameHolder().localPosition;
        }
        if (avatar.GetSpeachBubbleHolder()) {
            avatarModelData.speachPos = avatar.GetSpeachBubbleHolder().localPosition;
        }
        Transform followerBadgeHolder = avatar.GetFollowerBadgeHolder();
        if (followerBadgeHolder) {
            avatarModelData.followerBadgePos = followerBadgeHolder.localPosition;
            avatarModelData.followerBadgeRot = followerBadgeHolder.localEulerAngles;
            // Only the x component is stored, so a non-uniform badge scale becomes uniform on the
            // next load.
            avatarModelData.followerBadgeScale = followerBadgeHolder.localScale.x;
        }
        Transform subscriberBadgeHolder = avatar.GetSubscriberBadgeHolder();
        if (subscriberBadgeHolder) {
            avatarModelData.subscriberBadgePos = subscriberBadgeHolder.localPosition;
            avatarModelData.subscriberBadgeRot = subscriberBadgeHolder.localEulerAngles;
            avatarModelData.subscriberBadgeScale = subscriberBadgeHolder.localScale.x;
        }
        Transform bitBadgeHolder = avatar.GetBitBadgeHolder();
        if (bitBadgeHolder) {
            avatarModelData.bitBadgePos = bitBadgeHolder.localPosition;
            avatarModelData.bitBadgeRot = bitBadgeHolder.localEulerAngles;
            avatarModelData.bitBadgeScale = bitBadgeHolder.localScale.x;
        }
        avatarModelData.pooPos = avatar.GetPooSpawnHolder().localPosition;
        // useBoxCol is set only when a BoxCollider is found on the avatar object itself; colliders
        // on child objects are not considered.
        BoxCollider boxCollider = avatar.GetComponent<BoxCollider>();
        if (boxCollider != null) {
            avatarModelData.useBoxCol = true;
            avatarModelData.boxColPos = boxCollider.center;
            avatarModelData.boxColSize = boxCollider.size;
        }
        avatarModelData.zipURL = avatar.zipURL;
    }

    /// <summary>
    /// Depth-first, pre-order walk below the model root. Leaves and the badge and speech holders
    /// are skipped together with their subtrees. Every other object is recorded with its name, its
    /// local position, the slash-joined path of its parent from the model root, and its direct
    /// child names. Example: for Body, Arm and Hand, Body gets no parent and Arm gets "Body"; Hand
    /// is recorded only if it has children, with parent "Body/Arm".
    /// </summary>
    private static void IterateNodes(AvatarInterface avatar, StreamOverlayAvatarModelData avatarModelData, Transform transform, string hierarchyPath)
    {
        foreach (Transform item in transform) {
            if (item.childCount <= 0 || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.FOLLOW)) || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.SUBSCRIBER)) || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.STREAMER)) || item.Equals(avatar.GetBadgeHolder(StreamOverlayBadgeType.BITS)) || item.Equals(avatar.GetSpeachBubbleHolder())) {
                continue;
            }
            StreamOverlayAvatarModelData.NodeData nodeData = new StreamOverlayAvatarModelData.NodeData(item.name, item.localPosition);
            // Top-level nodes leave parent unset, which SetAvatarModelData reads as the model
            // root.
            if (!"".Equals(hierarchyPath)) {
                nodeData.parent = hierarchyPath;
            }
            foreach (Transform grandChild in item) {
                nodeData.childNames.Add(grandChild.name);
            }
            if (avatarModelData.nodes == null) {
                avatarModelData.nodes = new List<StreamOverlayAvatarModelData.NodeData>();
            }
            // Added before recursing, so parents come before their descendants in the list, as
            // loading requires.
            avatarModelData.nodes.Add(nodeData);
            AvatarNeck neck = item.gameObject.GetComponent<AvatarNeck>();
            if (neck != null) {
                nodeData.neckData = new StreamOverlayAvatarModelData.AvatarNeckData(neck.GetSignRotX(), neck.GetSignRotY(), neck.GetFlipXZ());
                nodeData.hasNeck = true;
            }
            AvatarTail tail = item.gameObject.GetComponent<AvatarTail>();
            if (tail != null) {
                nodeData.swingData = new StreamOverlayAvatarModelData.AvatarTranslationData(tail.GetAngleMaxX(), tail.GetAngleMaxY(), tail.GetSpeedX(), tail.GetSpeedY());
                nodeData.isSwinging = true;
            }
            AvatarEar ear = item.gameObject.GetComponent<AvatarEar>();
            if (ear != null) {
                nodeData.earData = new StreamOverlayAvatarModelData.AvatarEarData(ear.GetWobbleDir());
                nodeData.hasEar = true;
            }
            IterateNodes(avatar, avatarModelData, item, ("".Equals(hierarchyPath) ? "" : (hierarchyPath + "/")) + item.name);
        }
    }

    /// <summary>
    /// Base overload: parents the new object and zeroes its local position and rotation; the other
    /// overloads build on it in turn. SetParent keeps world scale, so the local scale ends up
    /// cancelling the parent's scale unless the five-argument overload sets it.
    /// </summary>
    private static Transform CreateHolder(Transform parent, string name)
    {
        Transform holder = new GameObject(name).transform;
        holder.SetParent(parent);
        holder.localPosition = Vector3.zero;
        holder.localEulerAngles = Vector3.zero;
        return holder;
    }

    private static Transform CreateHolder(Transform parent, string name, Vector3 position)
    {
        Transform holder = CreateHolder(parent, name);
        holder.localPosition = position;
        return holder;
    }

    private static Transform CreateHolder(Transform parent, string name, Vector3 position, Vector3 eulerAngles)
    {
        Transform holder = CreateHolder(parent, name, position);
        holder.localEulerAngles = eulerAngles;
        return holder;
    }

    private static Transform CreateHolder(Transform parent, string name, Vector3 position, Vector3 eulerAngles, float scale)
    {
        Transform holder = CreateHolder(parent, name, position, eulerAngles);
        // Replaces the compensating local scale left by SetParent with a uniform value; a scale of
        // 0.05 gives (0.05, 0.05, 0.05).
        holder.localScale = Vector3.one * scale;
        return holder;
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

            /// <summary>
            /// Local defaults used when the saved badge pos or rot is exactly zero.
            /// </summary>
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
