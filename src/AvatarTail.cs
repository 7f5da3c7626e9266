using UnityEngine;

/// <summary>
/// Swings its node's local rotation around its start by up to angleMax degrees per axis.
/// </summary>
public class AvatarTail : MonoBehaviour
{
    [SerializeField]
    private float angleMaxX;
    [SerializeField]
    private float angleMaxY;
    [SerializeField]
    private float speedX;
    [SerializeField]
    private float speedY;

    private Vector3 startAngles;
    private float counter = 0;

    void Start()
    {
        startAngles = transform.localEulerAngles;
    }

    void Update()
    {
        counter += Time.deltaTime;
        transform.localEulerAngles = startAngles + new Vector3(angleMaxX * Mathf.Sin(counter * speedX), angleMaxY * Mathf.Sin(counter * speedY), 0);
    }

    public float GetAngleMaxX()
    {
        return angleMaxX;
    }

    public void SetAngleMaxX(float angleMaxX)
    {
        this.angleMaxX = angleMaxX;
    }

    public float GetAngleMaxY()
    {
        return angleMaxY;
    }

    public void SetAngleMaxY(float angleMaxY)
    {
        this.angleMaxY = angleMaxY;
    }

    public float GetSpeedX()
    {
        return speedX;
    }

    public void SetSpeedX(float speedX)
    {
        this.speedX = speedX;
    }

    public float GetSpeedY()
    {
        return speedY;
    }

    public void SetSpeedY(float speedY)
    {
        this.speedY = speedY;
    }
}
