using System.Collections.Generic;
using UnityEngine;

namespace DissolveExample
{
    public class DissolveOffest : MonoBehaviour
    {
        List<Material> materials = new List<Material>();

        bool PingPong;
        void Start()
        {
            var renderers = GetComponents<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                materials.AddRange(renderers[i].materials);
            }
        }
        void Reset()
        {
            Start();
            SetValue(0f);
        }
        void Update()
        {
            if(Input.GetKeyDown(KeyCode.I))
            {
                PingPong = true;
            }
            if (PingPong)
            {
                // The value ping-pongs over 0 to 1.6 and is shifted by -0.5, so y ranges from -0.5
                // to 1.1. For example, at Time.time 2 the argument is 1.0, PingPong gives 1.0, and
                // y is 0.5.
                var d = Mathf.PingPong(Time.time * 0.5f, 1.6f);
                d -= 0.5f;
                SetValue(d);
            }
        }

        public void SetValue(float value)
        {
            for (int i = 0; i < materials.Count; i++)
            {
                materials[i].SetVector("_DissolveOffest", new Vector4(0.0f, value,0.0f,0.0f));
            }
        }
    } 
}
