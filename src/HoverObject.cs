using UnityEngine;

public class HoverObject : MonoBehaviour
{
    [SerializeField]
    private Vector3 hoverDirection;
    [SerializeField]
    private float hoverSpeed;

    private Vector3 startPos;
    private float counter = 0;

    // Start is called before the first frame update
    void Start()
    {
        startPos = transform.localPosition;
    }

    // Update is called once per frame
    void Update()
    {
        counter += Time.deltaTime;
        // Oscillates around the start position by up to hoverDirection's length, in local space.
        transform.localPosition = startPos + hoverDirection * Mathf.Sin(counter * hoverSpeed);
    }
}
