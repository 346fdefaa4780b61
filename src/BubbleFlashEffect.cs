using UnityEngine;

namespace BelteVo
{
    // Expanding, fading flash shown when a bubble bursts.
    public sealed class BubbleFlashEffect : MonoBehaviour
    {
        private SpriteRenderer sprite;
        private float age;
        private float radius;

        public void Initialize(SpriteRenderer renderer, float extent)
        {
            sprite = renderer;
            radius = extent;
            transform.localScale = Vector3.one * radius * 0.3f;
            sprite.color = new Color(1f, 1f, 1f, 0.45f);
        }

        private void Update()
        {
            if (GameSessionHandler.GameIsPaused)
            {
                return;
            }
            age += Time.deltaTime * Mathf.Max(0f, (float)GameTime.PlayerTimeScale);
            // The flash lasts 0.32 s of player-scaled time; at 0.16 s progress is 0.5, scale is
            // radius times 1.15 and alpha 0.225.
            float progress = age / 0.32f;
            // A renderer destroyed elsewhere ends the flash early instead of throwing.
            if (progress >= 1f || sprite == null)
            {
                Destroy(gameObject);
                return;
            }
            transform.localScale = Vector3.one * (radius * 2f * (0.15f + 0.85f * progress));
            sprite.color = new Color(1f, 1f, 1f, 0.45f * (1f - progress));
        }
    }
}
