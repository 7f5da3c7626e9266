using UnityEngine;

/// <summary>
/// Wobbles its node's local rotation around its start; wobbleDir holds the swing in degrees per
/// axis.
/// </summary>
public class AvatarEar : MonoBehaviour
{
    private const float WobbleSpeed = 6f;

    [SerializeField]
    private Vector3 wobbleDir;

    private Vector3 startAngles;
    private float counter = 0;

    void Start()
    {
        startAngles = transform.localEulerAngles;
    }

    void Update()
    {
        counter += Time.deltaTime;
        transform.localEulerAngles = startAngles + wobbleDir * Mathf.Sin(counter * WobbleSpeed);
    }

    public Vector3 GetWobbleDir()
    {
        return wobbleDir;
    }

    public void SetWobbleDir(Vector3 wobbleDir)
    {
        this.wobbleDir = wobbleDir;
    }
}
