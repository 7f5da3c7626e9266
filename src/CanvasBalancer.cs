/*
 * Each frame, sets this object to a fixed world offset from its parent and clears its rotation.
 */
using UnityEngine;

public class CanvasBalancer : MonoBehaviour
{
    void Update()
    {
        transform.position = transform.parent.position - Vector3.forward * 0.5f + Vector3.up * 0.2f;
        transform.eulerAngles = Vector3.zero;
    }
}
