/*
 * Creates toasts and removes them in two steps. The static methods find the one object tagged
 * "Toaster", create each toast from toastPrefab under it, and add it to toasts. RemoveToast puts a
 * toast in toastsToRemove. Update then shrinks each queued toast, and DestroyToast removes it from
 * both lists and destroys it once its height drops below 10. Past six toasts, the oldest one not
 * already leaving is queued for removal.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Toaster is the handler for toast messages. It instantiates new toasts and will remove old ones.
/// </summary>
public class Toaster : MonoBehaviour
{
    /// <summary>
    /// The toasts list still counts shrinking toasts. So each creation beyond six queues one more
    /// of the oldest remaining ones.
    /// </summary>
    private const byte MAX_TOAST_NUMBER = 6;

    /// <summary>
    /// The prefab for instantiating one toast.
    /// </summary>
    public GameObject toastPrefab;
    private List<Toast> toasts = new List<Toast>();
    /// <summary>
    /// A toast appears here at most once, because RemoveToast checks before adding.
    /// </summary>
    private List<Toast> toastsToRemove = new List<Toast>();

    private void Update()
    {
        // Destroying is deferred until after the loop, because DestroyToast removes entries from
        // toastsToRemove while it is being enumerated.
        List<Toast> removedToasts = new List<Toast>();
        foreach (Toast toast in toastsToRemove)
        {
            LayoutElement layoutImage = toast.transform.GetChild(0).GetComponent<LayoutElement>();
            LayoutElement layoutText = toast.transform.GetChild(1).GetChild(0).GetComponent<LayoutElement>();

            // For example, a toast at height 96 shrinks at 96 per second and drops below 10 in
            // about 0.9 seconds.
            layoutImage.preferredHeight -= global::Toast.ANIMATION_SPEED * Time.deltaTime;
            layoutText.preferredHeight = layoutImage.preferredHeight;
            if (layoutImage.preferredHeight < 10)
            {
                removedToasts.Add(toast);
            }
        }
        foreach (Toast toast in removedToasts)
        {
            DestroyToast(toast);
        }
    }
    /// <summary>
    /// textKey is both the displayed text and part of the GameObject's name.
    /// </summary>
    public static void Toast(string textKey)
    {
        Toast t = CreateToast(textKey);
        if (t != null)
        {
            t.SetToast(textKey);
        }
    }
    public static void Toast(Sprite sprite, string textKey)
    {
        Toast t = CreateToast(textKey);
        if (t != null)
        {
            t.SetToast(sprite, textKey);
        }
    }
    /// <summary>
    /// Static so a toast can call it on its own. It ignores a toast already queued, does nothing if
    /// no tagged object exists, and sets grown so Grow stops fighting the shrink.
    /// </summary>
    public static void RemoveToast(Toast toast)
    {
        GameObject toaster = GameObject.FindWithTag("Toaster");
        if (toaster != null)
        {
            Toaster t = toaster.GetComponent<Toaster>();
            if (t != null && !t.toastsToRemove.Contains(toast))
            {
                t.toastsToRemove.Add(toast);
                toast.grown = true;
            }
        }
    }
    /// <summary>
    /// Destroys the given Toast.
    /// </summary>
    /// <param name="toast"></param>
    public void DestroyToast(Toast toast)
    {
        // Removing the toast from both lists keeps RemoveOldestToast and Localize from reaching a
        // destroyed object.
        toasts.Remove(toast);
        toastsToRemove.Remove(toast);
        GameObject.Destroy(toast.gameObject);
    }

    private static Toast CreateToast(string name)
    {
        GameObject toaster = GameObject.FindWithTag("Toaster");
        Toaster t = toaster.GetComponent<Toaster>();
        if (t != null)
        {
            Toast toast = GameObject.Instantiate(t.toastPrefab).GetComponent<Toast>();
            toast.name = "Toast (" + name + ")";
            // SetParent keeps the world position by default, so scale, rotation and local position
            // are reset afterwards.
            toast.transform.SetParent(t.transform);

            //Reset transform
            RectTransform trans = toast.GetComponent<RectTransform>();
            trans.localScale = Vector3.one;
            trans.localRotation = Quaternion.identity;
            trans.localPosition = new Vector3(0, 0, 0);

            t.toasts.Add(toast);

            // The new toast is counted first, so with six shown, the seventh pushes the oldest
            // out.
            if (t.toasts.Count > MAX_TOAST_NUMBER)
            {
                t.RemoveOldestToast();
            }
            return toast;
        }
        return null;
    }

    /// <summary>
    /// Walks from the front, oldest first, and queues the first toast that isn't already shrinking.
    /// If all are shrinking, nothing is queued.
    /// </summary>
    public void RemoveOldestToast()
    {
        int index = 0;
        while(index < toasts.Count)
        {
            Toast toast = toasts[index++];
            if (!toastsToRemove.Contains(toast))
            {
                RemoveToast(toast);
                break;
            }
        }
    }

    public void Localize()
    {
        foreach(Toast toast in toasts)
        {
            toast.Localize();
        }
    }
}
