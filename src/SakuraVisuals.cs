using UnityEngine;

namespace HomesteadPack
{
    /// <summary>
    /// On a planted sakura: shows one of its five levels at a uniform scale within the piece's
    /// range, both picked from the tree's position so every player sees the same tree, and lets the
    /// shown level's petals fall while the local player is within EffectRange. SakuraPieces.Assemble
    /// fills the fields on the prefab; the prefab itself never runs this.
    /// </summary>
    internal sealed class SakuraVisuals : MonoBehaviour
    {
        public GameObject[] Variants;
        public ParticleSystem[] PetalSystems;
        public float ScaleMin, ScaleMax, PetalRate;

        private int _variant;

        // Start rather than Awake, so the piece already stands at its placed position.
        private void Start()
        {
            Vector3 p = transform.position;
            // Positions are hashed on a centimetre grid, so tiny float differences between
            // players cannot change the pick.
            uint seed = (uint)Mathf.RoundToInt(p.x * 100f) * 73856093u
                        ^ (uint)Mathf.RoundToInt(p.y * 100f) * 19349663u
                        ^ (uint)Mathf.RoundToInt(p.z * 100f) * 83492791u;
            seed = (seed ^ (seed >> 13)) * 1274126177u;
            _variant = (int)(seed % (uint)Variants.Length);
            for (int i = 0; i < Variants.Length; i++)
                Variants[i].SetActive(i == _variant);
            // The scale takes other bits of the same seed than the variant.
            float t = ((seed >> 8) & 0xFFFF) / 65535f;
            transform.localScale = Vector3.one * Mathf.Lerp(ScaleMin, ScaleMax, t);
        }

        private void Update()
        {
            // Headless runs and pieces without a petal template have no systems.
            ParticleSystem ps = PetalSystems[_variant];
            if (ps == null)
                return;
            Player player = Player.m_localPlayer;
            bool fall = HomesteadPlugin.SakuraPetals.Value && HomesteadPlugin.SakuraPetalRate.Value > 0f
                        && player != null
                        && Vector3.Distance(player.transform.position, transform.position) <= HomesteadPlugin.SakuraEffectRange.Value;
            if (fall)
            {
                var em = ps.emission;
                em.rateOverTime = PetalRate * HomesteadPlugin.SakuraPetalRate.Value;
                if (!ps.isPlaying) ps.Play();
            }
            else if (ps.isPlaying)
            {
                ps.Stop();
            }
        }
    }
}
