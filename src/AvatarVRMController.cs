using UnityEngine;

/// <summary>
/// Avatar of a loaded VRM model: SetColor tints every renderer below it, and the model's Animator
/// takes the controller it is given.
/// </summary>
public class AvatarVRMController : AvatarInterface
{
    private void Awake()
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            RegisterMaterial(renderer);
        }
    }

    public void SetAnimatorController(RuntimeAnimatorController animatorController)
    {
        GetComponentInChildren<Animator>().runtimeAnimatorController = animatorController;
    }
}
