/*
 * Base component for avatars. Subclasses register their materials and assign anchor transforms for
 * the name, speech bubble, badges and poo spawn point. Other code reads those anchors, sets the
 * color, stores the nearest point of interest and calls the virtual hooks. Coloring is the one
 * asynchronous path: SetColor restarts a coroutine that tints registered materials one per frame
 * and marks the avatar ready when it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class AvatarInterface : MonoBehaviour
{
    [SerializeField]
    protected Transform nameHolder;
    [SerializeField]
    protected Transform speachBubbleHolder;
    [SerializeField]
    protected Transform followerBadgeHolder;
    [SerializeField]
    protected Transform subscriberBadgeHolder;
    [SerializeField]
    protected Transform bitBadgeHolder;
    [SerializeField]
    protected Transform pooSpawn;

    public string avatarType;
    public string zipURL;
    public float defaultScale = 0.3f;

    /// <summary>
    /// Set true only at the end of a completed color pass, so it stays false until the first
    /// SetColor has gone through every registered material.
    /// </summary>
    public bool isAvatarReady = false;
    private Vector2 poi;
    private Vector2 poiPupils;
    private bool poiWithPupils = false;

    /// <summary>
    /// Filled by subclasses through RegisterMaterial; the order of this list decides each
    /// material's hue step in SetColorCoroutine.
    /// </summary>
    protected List<Material> materials = new List<Material>();

    /// <summary>
    /// One-based material positions after which the hue is not advanced; null means the hue
    /// advances after every material.
    /// </summary>
    protected List<int> noColorShiftAfterMaterialIndex;

    protected void RegisterMaterial(GameObject gameObject)
    {
        RegisterMaterial(gameObject.transform);
    }

    protected void RegisterMaterial(Transform transform)
    {
        // Renderer.material gives this renderer its own material instance, so tinting it leaves
        // other objects sharing the asset unchanged.
        materials.Add(
            transform
                .GetComponent<Renderer>()
                .material
        );
    }

    protected void RegisterMaterial(Renderer renderer)
    {
        materials.Add(
            renderer.material
        );
    }

    Coroutine setColorCoroutine;
    public void SetColor(Color color)
    {
        // Stopping the running pass means the latest color wins; the new pass starts again from
        // the first material.
        if (setColorCoroutine != null)
        {
            StopCoroutine(setColorCoroutine);
        }
        setColorCoroutine = StartCoroutine(SetColorCoroutine(color));
    }

    private IEnumerator SetColorCoroutine(Color color)
    {
        float hue, saturation, value;
        Color.RGBToHSV(
            color,
            out hue,
            out saturation,
            out value
        );

        int matIndex = 1;
        foreach (Material material in materials)
        {
            material.color = Color.HSVToRGB(
                hue,
                saturation,
                value
            );

            // The step grows with the position, so hues drift faster along the list: starting at
            // hue 0.50, materials 1 to 4 get 0.50, 0.51, 0.53 and 0.56. A listed position keeps
            // the next material on the same hue.
            if (noColorShiftAfterMaterialIndex == null || !noColorShiftAfterMaterialIndex.Contains(matIndex))
            {
                hue += 0.01f * matIndex;
                // One subtraction brings the hue back into range, for example 1.03 becomes 0.03.
                if (hue > 1)
                {
                    hue--;
                }
            }

            matIndex++;

            yield return 0;
        }
        setColorCoroutine = null;
        isAvatarReady = true;
    }

    /// <summary>
    /// Empty hooks; subclasses override the ones their avatar supports.
    /// </summary>
    public virtual void AdjustToScale(float scale)
    {

    }

    public virtual void ReactToDrag(bool enableDrag)
    {

    }

    /// <summary>
    /// Returns false unless a subclass handles the follow; subscriptions work the same way.
    /// </summary>
    public virtual bool OnFollow(string viewerName, string displayName)
    {
        return false;
    }

    public virtual bool OnSubscription(string viewerName, string displayName)
    {
        return false;
    }

    public Vector3 GetMenuPosition()
    {
        if (nameHolder == null)
        {
            return transform.position;
        }
        return nameHolder.position;
    }

    ////////////////////////////////////////////////////////////////////////////////////////
    /// getter and setter
    ///
    public Transform GetBadgeHolder(StreamOverlayBadgeType type)
    {
        // Follow and streamer badges share the follower anchor, and any other type gets the avatar
        // root. A listed type whose anchor is unset returns null, not the root.
        switch (type)
        {
            case StreamOverlayBadgeType.FOLLOW:
            case StreamOverlayBadgeType.STREAMER:
                return followerBadgeHolder;
            case StreamOverlayBadgeType.SUBSCRIBER:
                return subscriberBadgeHolder;
            case StreamOverlayBadgeType.BITS:
                return bitBadgeHolder;
        }
        return transform;
    }

    public void SetBadgeHolder(StreamOverlayBadgeType type, Transform holder)
    {
        switch (type)
        {
            case StreamOverlayBadgeType.FOLLOW:
            case StreamOverlayBadgeType.STREAMER:
                followerBadgeHolder = holder;
                break;
            case StreamOverlayBadgeType.SUBSCRIBER:
                subscriberBadgeHolder = holder;
                break;
            case StreamOverlayBadgeType.BITS:
                bitBadgeHolder = holder;
                break;
        }
    }

    public Vector3 GetPooSpawn()
    {
        if (pooSpawn == null)
        {
            return transform.position;
        }
        return pooSpawn.position;
    }

    public Transform GetNameHolder()
    {
        return nameHolder;
    }

    public void SetNameHolder(Transform holder)
    {
        nameHolder = holder;
    }

    public Transform GetSpeachBubbleHolder()
    {
        // Unlike the name and badge getters, this falls back to the avatar root instead of
        // returning null.
        if (speachBubbleHolder == null)
        {
            return transform;
        }
        return speachBubbleHolder;
    }

    public void SetSpeachBubbleHolder(Transform holder)
    {
        speachBubbleHolder = holder;
    }

    public Transform GetFollowerBadgeHolder()
    {
        return followerBadgeHolder;
    }

    public void SetFollowerBadgeHolder(Transform holder)
    {
        followerBadgeHolder = holder;
    }

    public Transform GetSubscriberBadgeHolder()
    {
        return subscriberBadgeHolder;
    }

    public void SetSubscriberBadgeHolder(Transform holder)
    {
        subscriberBadgeHolder = holder;
    }

    public Transform GetBitBadgeHolder()
    {
        return bitBadgeHolder;
    }

    public void SetBitBadgeHolder(Transform holder)
    {
        bitBadgeHolder = holder;
    }

    public Transform GetPooSpawnHolder()
    {
        return pooSpawn;
    }

    public void SetPooSpawnHolder(Transform holder)
    {
        pooSpawn = holder;
    }


    /// <summary>
    /// Only stores the values for reads through the three getters below; nothing here acts on them.
    /// </summary>
    public void SetNearestPOI(Vector2 poi, Vector2 poiPupils, bool withPupils)
    {
        this.poi = poi;
        this.poiPupils = poiPupils;
        this.poiWithPupils = withPupils;
    }

    public Vector2 GetNearestPOI()
    {
        return poi;
    }

    public Vector2 GetNearestPOIForPupils()
    {
        return poiPupils;
    }

    public bool IsPOIWithPupils()
    {
        return poiWithPupils;
    }

    /// <summary>
    /// The base avatar does not jump and returns 0.
    /// </summary>
    public virtual float Jump()
    {
        return 0;
    }
}
