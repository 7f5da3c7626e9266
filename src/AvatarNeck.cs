using UnityEngine;

/// <summary>
/// Turns its node toward the avatar's nearest point of interest in the x/y plane.
/// </summary>
public class AvatarNeck : MonoBehaviour
{
    private const float MaxAngle = 40f;

    [SerializeField]
    private float signRotX = 1f;
    [SerializeField]
    private float signRotY = 1f;
    [SerializeField]
    private bool flipXZ;
    [SerializeField]
    private AvatarInterface avatar;

    private Vector3 startAngles;

    void Start()
    {
        startAngles = transform.localEulerAngles;
    }

    void Update()
    {
        Vector2 poi = avatar.GetNearestPOI();
        // Pitch follows the height difference and yaw the sideways one, as angles to a point one
        // unit ahead; the signs fit the rig's bone axes, and flipXZ serves rigs that pitch around z.
        float rotX = signRotX * Mathf.Clamp(Mathf.Atan(poi.y - transform.position.y) * Mathf.Rad2Deg, -MaxAngle, MaxAngle);
        float rotY = signRotY * Mathf.Clamp(Mathf.Atan(poi.x - transform.position.x) * Mathf.Rad2Deg, -MaxAngle, MaxAngle);
        transform.localEulerAngles = startAngles + (flipXZ ? new Vector3(0, rotY, rotX) : new Vector3(rotX, rotY, 0));
    }

    public float GetSignRotX()
    {
        return signRotX;
    }

    public void SetSignRotX(float signRotX)
    {
        this.signRotX = signRotX;
    }

    public float GetSignRotY()
    {
        return signRotY;
    }

    public void SetSignRotY(float signRotY)
    {
        this.signRotY = signRotY;
    }

    public bool GetFlipXZ()
    {
        return flipXZ;
    }

    public void SetFlipXZ(bool flipXZ)
    {
        this.flipXZ = flipXZ;
    }

    public void SetAvatar(AvatarInterface avatar)
    {
        this.avatar = avatar;
    }
}
