/*
 * Bobs the object straight up from its start position by up to height units, at a rate set by
 * speed.
 */
using UnityEngine;

namespace DissolveExample
{
    public class Follow : MonoBehaviour
    {
        [Range(0,5)]
        public float speed;
        public float height;
        Vector3 pos;
        void Start()
        {
            pos = transform.position;
        }
        void Update()
        {
            var d = Mathf.PingPong(Time.time*speed, height);
            transform.position = pos + d * Vector3.up;
        }
    } 
}
