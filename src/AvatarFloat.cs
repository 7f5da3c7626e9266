using UnityEngine;

/// <summary>
/// Moves its node's local position around its start by up to translationMax per axis.
/// </summary>
public class AvatarFloat : MonoBehaviour
{
    [SerializeField]
    private float translationMaxX;
    [SerializeField]
    private float translationMaxY;
    [SerializeField]
    private float speedX;
    [SerializeField]
    private float speedY;

    private Vector3 startPos;
    private float counter = 0;

    void Start()
    {
        startPos = transform.localPosition;
    }

    void Update()
    {
        counter += Time.deltaTime;
        transform.localPosition = startPos + new Vector3(translationMaxX * Mathf.Sin(counter * speedX), translationMaxY * Mathf.Sin(counter * speedY), 0);
    }

    public float GetTranslationMaxX()
    {
        return translationMaxX;
    }

    public void SetTranslationMaxX(float translationMaxX)
    {
        this.translationMaxX = translationMaxX;
    }

    public float GetTranslationMaxY()
    {
        return translationMaxY;
    }

    public void SetTranslationMaxY(float translationMaxY)
    {
        this.translationMaxY = translationMaxY;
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
