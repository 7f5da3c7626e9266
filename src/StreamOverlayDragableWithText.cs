using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A networked item whose text shows the name it was given.
/// </summary>
public class StreamOverlayDragableWithText : MonoBehaviour
{
    [SerializeField]
    protected Text text;

    public void Init(string viewerName, string displayName)
    {
        Debug.Log("StreamOverlayDragableWithText: Init: " + displayName + " (" + viewerName + ") for " + name);
        text.text = displayName;
    }
}
