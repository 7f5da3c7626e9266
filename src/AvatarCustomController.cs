using UnityEngine;

/// <summary>
/// Avatar of a native prefab or a loaded OBJ model: SetColor tints every renderer below it.
/// </summary>
public class AvatarCustomController : AvatarInterface
{
    private void Awake()
    {
        // Inactive renderers count too: the controller may be added above a model that is not
        // yet active.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            RegisterMaterial(renderer);
        }
    }
}
