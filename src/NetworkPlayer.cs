/*
 * Synchronizes one viewer avatar over MLAPI. The server alone writes the look values (collider
 * center and size, scale, name, avatar type, color), which pure clients receive through callbacks
 * registered in Awake. Collider and scale changes go to local transforms through
 * TransformNetworkVariablesToData, while name, type and color go to delegates set by other code.
 * The owner writes velocity and animation, and other sides forward them through their own
 * delegates. On a client, setAvatarDelegate and setColorDelegate must be assigned before Start,
 * which calls them unguarded.
 */
using MLAPI;
using MLAPI.NetworkVariable;
using System;
using UnityEngine;

public class NetworkPlayer : NetworkBehaviour
{
    public Transform avatar;
    public BoxCollider boxCollider;


    private NetworkVariable<Vector3> colliderCenter = new NetworkVariable<Vector3>(Vector3.zero);
    private NetworkVariable<Vector3> colliderSize = new NetworkVariable<Vector3>(Vector3.zero);
    private NetworkVariable<float> scale = new NetworkVariable<float>(1);

    private NetworkVariable<string> displayName = new NetworkVariable<string>("NoName");
    private NetworkVariable<string> avatarType = new NetworkVariable<string>("_DUMMY");

    private NetworkVariable<Color> color = new NetworkVariable<Color>(Color.white);

    /// <summary>
    /// Written by the owner and received by the other sides through VelocityChanged and
    /// AnimationChanged.
    /// </summary>
    private NetworkVariable<Vector3> velocity = new NetworkVariable<Vector3>(Vector3.zero);
    private NetworkVariable<uint> animationClip = new NetworkVariable<uint>(0);

    /// <summary>
    /// Local only, never synced; it decides whether TransformNetworkVariablesToData treats the
    /// avatar as the "_DUMMY" placeholder box.
    /// </summary>
    private String actualAvatarType = "_DUMMY";

    public void SetVariables()
    {
        // Collider data is only sent by the server; scale is always sent when an avatar is set.
        if (boxCollider != null && IsServer)
        {
            colliderCenter.Value = boxCollider.center;
            colliderSize.Value = boxCollider.size;
        }

        if (avatar != null)
        {
            Debug.Log("Server set scale for " + name + " to " + avatar.localScale.y);
            // Only the Y component is sent, so the avatar is treated as uniformly scaled.
            scale.Value = avatar.localScale.y;
        }
    }

    [ContextMenu("Data To Transform Network Variables")]
    public void DataToNetworkVariables()
    {
        SetVariables();
    }

    [ContextMenu("Transform Network Variables To Data")]
    public void TransformNetworkVariablesToData()
    {
        // Pure clients rebuild local transforms from the synced values; the server or host side
        // instead copies the avatar's scale onto the collider's transform.
        if (IsClient && !IsServer)
        {
            if (boxCollider != null && "_DUMMY".Equals(actualAvatarType))
            {
                boxCollider.center = colliderCenter.Value;
                boxCollider.size = colliderSize.Value;
            }

            if (avatar != null)
            {
                Vector3 targetScale = Vector3.one * scale.Value;

                // The placeholder is stretched to fill the collider: with scale 0.3, size (1, 2,
                // 1) and center (0, 1, 0), it gets local scale (0.3, 0.6, 0.3) and position (0,
                // 0.3, 0). A loaded avatar takes only the uniform scale, and the collider keeps
                // its own shape.
                if ("_DUMMY".Equals(actualAvatarType))
                {
                    avatar.localScale = Vector3.Scale(targetScale, colliderSize.Value);
                    avatar.localPosition = Vector3.Scale(colliderCenter.Value, targetScale);
                }
                else
                {
                    avatar.localScale = Vector3.one * scale.Value;
                }
                // The collider's object takes the uniform scale in both cases, so the collider
                // size is scaled with it.
                boxCollider.transform.localScale = targetScale;
            }
        }
        else
        {
            boxCollider.transform.localScale = avatar.localScale;
        }
    }

    /// <summary>
    /// Cached in Awake; Update, the velocity and animation setters and their callbacks use it for
    /// ownership checks.
    /// </summary>
    private NetworkObject networkObject;

    /// <summary>
    /// These delegate fields are filled by other code and called from the change callbacks and
    /// Start.
    /// </summary>
    public delegate void SetNameDelegate(string displayName);
    public SetNameDelegate setNameDelegate;

    public delegate void SetAvatarDelegate(string avatarType);
    public SetAvatarDelegate setAvatarDelegate;

    public delegate void SetColorDelegate(Color color);
    public SetColorDelegate setColorDelegate;

    public delegate void OnMovedDelegate(Transform transform);
    public OnMovedDelegate onMovedDelegate;

    public delegate void OnRotatedDelegate(Transform transform);
    public OnRotatedDelegate onRotatedDelegate;

    public delegate void OnRequestAvatarDelegate(Transform transform);
    public OnRequestAvatarDelegate onRequestAvatarDelegate;

    public delegate void OnVelocityReceivedDelegate(Vector3 velocity);
    public OnVelocityReceivedDelegate onVelocityReceivedDelegate;
    
    public delegate void OnAnimationReceivedDelegate(uint animationClip);
    public OnAnimationReceivedDelegate onAnimationReceivedDelegate;

    private Rigidbody viewerRigidbody;

    public void Awake()
    {
        // Only pure clients listen for look changes; the server writes them and needs no
        // callbacks.
        if (IsClient && !IsServer)
        {
            colliderCenter.OnValueChanged += ColliderCenterChanged;
            colliderSize.OnValueChanged += ColliderSizeChanged;
            scale.OnValueChanged += ScaleChanged;

            displayName.OnValueChanged += NameChanged;
            avatarType.OnValueChanged += AvatarTypeChanged;

            color.OnValueChanged += ColorChanged;

            viewerRigidbody = GetComponent<Rigidbody>();
        }
        else
        {
            // When the local NetworkManager is a connected client, the Rigidbody comes from the
            // parent transform instead of this object.
            if (!NetworkManager.Singleton.IsConnectedClient)
            {
                viewerRigidbody = GetComponent<Rigidbody>();
            }
            else
            {
                viewerRigidbody = transform.parent.GetComponent<Rigidbody>();
            }
        }


        // Server-only look values match the IsServer guards in SetName, SetAvatar and SetColor.
        // The owner-only velocity and animation below match the IsOwner guards in their setters.
        colliderCenter.Settings.WritePermission = NetworkVariablePermission.ServerOnly;
        colliderSize.Settings.WritePermission = NetworkVariablePermission.ServerOnly;
        scale.Settings.WritePermission = NetworkVariablePermission.ServerOnly;

        displayName.Settings.WritePermission = NetworkVariablePermission.ServerOnly;
        avatarType.Settings.WritePermission = NetworkVariablePermission.ServerOnly;

        color.Settings.WritePermission = NetworkVariablePermission.ServerOnly;

        // Velocity and animation callbacks are added on every side; the owner checks in each stop
        // the owner's own changes.
        velocity.OnValueChanged += VelocityChanged;
        velocity.Settings.WritePermission = NetworkVariablePermission.OwnerOnly;

        animationClip.OnValueChanged += AnimationChanged;
        animationClip.Settings.WritePermission = NetworkVariablePermission.OwnerOnly;

        networkObject = GetComponent<NetworkObject>();

        SetIsOwned();
    }

    public void Start()
    {
        if (IsClient && !IsServer)
        {
            TransformNetworkVariablesToData();

            // Applies the values present at start; the change callbacks cover later updates.
            setAvatarDelegate(avatarType.Value);
            setColorDelegate(color.Value);
        }
    }

    public void Update()
    {
        if (IsServer)
        {
            // Server-owned players stay at their parent's origin. For other players, any non-zero
            // local position or rotation is reported every frame to the delegates, when they are
            // assigned.
            if (networkObject.IsOwnedByServer)
            {
                transform.localPosition = Vector3.zero;
                return;
            }

            if (!Vector3.zero.Equals(transform.localPosition) && onMovedDelegate != null)
            {
                onMovedDelegate(transform);
            }
            if (!Vector3.zero.Equals(transform.localEulerAngles) && onRotatedDelegate != null)
            {
                onRotatedDelegate(transform);
            }
        }
    }

    private void SetIsOwned()
    {
    }

    public string GetName()
    {
        return displayName.Value;
    }

    /// <summary>
    /// The look setters return quietly off the server, which alone holds write permission.
    /// </summary>
    public void SetName(string displayName)
    {
        if (!IsServer)
        {
            return;
        }

        this.displayName.Value = displayName;
    }

    public void SetAvatar(string avatarType)
    {
        if (!IsServer)
        {
            return;
        }

        this.avatarType.Value = avatarType;
    }

    public void SetActualAvatar(string avatarType)
    {
        // Changing it does not re-run TransformNetworkVariablesToData, so the new mode applies at
        // the next call.
        actualAvatarType = avatarType;
    }

    public void SetColor(Color color)
    {
        if (!IsServer)
        {
            return;
        }

        this.color.Value = color;
    }

    public void SetVelocity(Vector3 velocity)
    {
        // Non-owners return quietly, matching the owner-only write permission.
        if (!networkObject.IsOwner)
        {
            return;
        }

        this.velocity.Value = velocity;
    }

    public void SetAnimation(uint animationClip)
    {
        if (!networkObject.IsOwner)
        {
            return;
        }

        this.animationClip.Value = animationClip;
    }

    private void ColliderCenterChanged(Vector3 prevColliderCenter, Vector3 newColliderCenter)
    {
        // Equal old and new values are ignored; collider and scale changes all re-run the whole
        // transform update.
        if (prevColliderCenter.Equals(newColliderCenter))
        {
            return;
        }

        Debug.Log("colliderCenter went from " + prevColliderCenter.ToString() + " to " + newColliderCenter.ToString());
        TransformNetworkVariablesToData();
    }

    private void ColliderSizeChanged(Vector3 prevColliderSize, Vector3 newColliderSize)
    {
        if (prevColliderSize.Equals(newColliderSize))
        {
            return;
        }

        Debug.Log("colliderSize went from " + prevColliderSize.ToString() + " to " + newColliderSize.ToString());
        TransformNetworkVariablesToData();
    }

    private void ScaleChanged(float prevScale, float newScale)
    {
        if (prevScale.Equals(newScale))
        {
            return;
        }

        Debug.Log("scale went from " + prevScale.ToString() + " to " + newScale.ToString());
        TransformNetworkVariablesToData();
    }

    private void NameChanged(string prevName, string newName)
    {
        if (prevName.Equals(newName))
        {
            return;
        }

        Debug.Log("displayName went from " + prevName + " to " + newName);
        // Called without a null check, so setNameDelegate must be assigned before the first name
        // change reaches a client.
        setNameDelegate(newName);
    }

    private void AvatarTypeChanged(string prevAvatarType, string newAvatarType)
    {
        if(prevAvatarType.Equals(newAvatarType))
        {
            return;
        }

        Debug.Log("avatarType went from " + prevAvatarType + " to " + newAvatarType);
        setAvatarDelegate(newAvatarType);
    }

    private void ColorChanged(Color prevColor, Color newColor)
    {
        if (prevColor.Equals(newColor))
        {
            return;
        }

        Debug.Log("avatarType went from " + prevColor.ToString() + " to " + newColor.ToString());
        setColorDelegate(newColor);
    }

    private void VelocityChanged(Vector3 prevVelocity, Vector3 newVelocity)
    {
        if (networkObject.IsOwner)
        {
            return;
        }

        if (prevVelocity.Equals(newVelocity))
        {
            return;
        }

        Debug.Log("velocity went from " + prevVelocity.ToString() + " to " + newVelocity.ToString());
        onVelocityReceivedDelegate(newVelocity);
    }

    private void AnimationChanged(uint prevAnimation, uint newAnimation)
    {
        // The owner ignores its own change and logs it. Enum.GetName gives null for a number with
        // no AnimationType member, which prints as empty text.
        if (networkObject.IsOwner)
        {
            Debug.Log("Tried to set animationClip to " + Enum.GetName(typeof(AnimationType), newAnimation) + " without permission.");
            return;
        }

        Debug.Log("animationClip went from " + Enum.GetName(typeof(AnimationType), prevAnimation) + " to " + Enum.GetName(typeof(AnimationType), newAnimation));
        onAnimationReceivedDelegate(newAnimation);
    }

    public string GetActualAvatarType()
    {
        return actualAvatarType;
    }
}
