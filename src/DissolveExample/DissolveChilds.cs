/*
 * Animates a "_Dissolve" float on every material of this object's child renderers, sweeping it
 * from 0 to 1 and back over time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DissolveExample
{
    public class DissolveChilds : MonoBehaviour
    {
        List<Material> materials = new List<Material>();
        void Start()
        {
            var renderers = GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                materials.AddRange(renderers[i].materials);
            }
        }
        /// <summary>
        /// When the component is reset in the editor, this collects the materials and sets the
        /// dissolve value to 0.
        /// </summary>
        void Reset()
        {
            Start();
            SetValue(0f);
        }
        void Update()
        {
            // Time.time * 0.5 ping-pongs over 0 to 1, so one full 0→1→0 cycle takes four seconds.
            var d = Mathf.PingPong(Time.time * 0.5f, 1.0f);
            SetValue(d);
        }

        public void SetValue(float value)
        {
            for (int i = 0; i < materials.Count; i++)
            {
                materials[i].SetFloat("_Dissolve", value);
            }
        }
    } 
}
