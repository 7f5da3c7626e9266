using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A player's name tag on the name canvas; its box collider takes the size of the tag.
/// </summary>
public class NameContainer : MonoBehaviour
{
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private BoxCollider boxCollider;

    public void SetName(string displayName)
    {
        nameText.text = displayName;
    }

    public void SetPosition(Vector3 position)
    {
        transform.localPosition = position;
    }

    public void SetColliderSize(Rect rect)
    {
        boxCollider.size = new Vector3(rect.width, rect.height, boxCollider.size.z);
    }
}
