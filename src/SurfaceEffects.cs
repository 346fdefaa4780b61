/*
 * Spawns short-lived sprite particles for surface events: sand grains, smoke, water drops, sparks,
 * wood chips, terrain debris, clouds and a bubble ring flash. The particle helpers funnel through
 * Emit, which lazily builds the grain and smoke sprites, caps live particles at 500 using the
 * shared Active counter, and hands motion to SurfaceParticle. Each particle advances on player
 * time scale, freezes while the game is paused, and lowers Active when destroyed. Release destroys
 * live particles, flashes and generated textures, then releases SurfaceSkin.
 */
using System;
using UnityEngine;

namespace BelteVo
{
    public static class SurfaceEffects
    {
        private static readonly System.Random Random = new System.Random();
        private static Sprite grain, smoke, ring;
        /// <summary>
        /// Live particle count, raised in Emit and lowered in SurfaceParticle.OnDestroy, never
        /// below zero.
        /// </summary>
        internal static int Active;
        private static float Range(float low, float high) { return low + (float)Random.NextDouble() * (high - low); }
        /// <summary>
        /// Builds a white square sprite whose pixels-per-unit equals its size, so it is one world
        /// unit wide and localScale sets its size directly. Soft gives a 32-pixel disc with alpha 1
        /// minus r squared, about 1 at the centre and 0 outside the inscribed circle; hard gives an
        /// opaque 2-pixel square.
        /// </summary>
        private static Sprite Make(bool soft)
        {
            int size = soft ? 32 : 2;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    float dx = (x + .5f) / size * 2f - 1f, dy = (y + .5f) / size * 2f - 1f;
                    float alpha = soft ? Mathf.Clamp01(1f - (dx * dx + dy * dy)) : 1f;
                    pixels[y*size+x] = new Color32(255,255,255,(byte)(255f*alpha));
                }
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = soft ? FilterMode.Bilinear : FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp; texture.SetPixels32(pixels); texture.Apply();
            return Sprite.Create(texture, new Rect(0,0,size,size), new Vector2(.5f,.5f), size);
        }
        private static void Emit(Vector3 position, Vector3 velocity, SpriteRenderer player, bool isSmoke, float lifetime, float size, Color color)
        {
            // At the cap, new particles are dropped rather than replacing old ones.
            if (Active >= 500) return;
            if (grain == null) grain = Make(false); if (smoke == null) smoke = Make(true);
            GameObject part = new GameObject(isSmoke ? "_VolcanicSmoke" : "_SandGrainNoCollision") { transform = { position = position, localScale = Vector3.one * size } };
            SpriteRenderer renderer = part.AddComponent<SpriteRenderer>(); renderer.sprite = isSmoke ? smoke : grain; renderer.sharedMaterial = SurfaceSkin.Material; renderer.color = color;
            // Draws two orders above the reference renderer on its sorting layer, so particles
            // show in front of it.
            if (player != null) { renderer.sortingLayerID = player.sortingLayerID; renderer.sortingOrder = player.sortingOrder + 2; }
            part.AddComponent<SurfaceParticle>().Initialize(renderer, velocity, lifetime, size, isSmoke);
            Active++;
        }
        public static void Sand(Vector3 foot, Vector3 normal, SpriteRenderer player)
        {
            // Side is the normal turned a quarter turn, so the grains spread along the surface and
            // kick outward along the normal.
            Vector3 side = new Vector3(normal.y, -normal.x, 0);
            for (int i = 0; i < 3; i++)
            {
                Vector3 push = side * Range(-1.6f,1.6f) + normal * Range(.5f,1.4f);
                Emit(foot + side*Range(-.3f,.3f), push, player, false, Range(.4f,.7f), Range(.3f,.65f), new Color(.87f, Range(.65f,.77f), .41f,.95f));
            }
        }
        public static void Smoke(Vector3 foot, SpriteRenderer player, bool cooked, int stage)
        {
            // Cooked emits 18 dense puffs; otherwise stage sets count, size and alpha. For
            // example, stage 2 emits 3 puffs of size 0.18 to 0.32 times 1.36 times 3, about 0.73
            // to 1.31, with alpha 0.53.
            for (int i = 0, count = cooked ? 18 : 1 + stage; i < count; i++)
                Emit(foot + new Vector3(Range(-.45f,.45f),.05f,0), new Vector3(Range(-.25f,.25f),Range(.8f,1.5f),0), player, true, Range(.9f,1.6f), (cooked ? Range(.35f,.65f) : Range(.18f,.32f)*(1f+stage*.18f))*3f, new Color(.4f,.39f,.38f, cooked ? .85f : .35f+stage*.09f));
        }
        public static void Water(Vector3 position, SpriteRenderer sorting)
        {
            for (int i = 0; i < 24; i++) Emit(position + new Vector3(Range(-.5f,.5f),Range(-.4f,.4f),0), new Vector3(Range(-5f,5f),Range(.5f,5f),0), sorting, false, Range(.45f,.9f), Range(.12f,.28f), new Color(.62f,.86f,1f,.8f));
        }
        /// <summary>
        /// Emits one spark per call at a random point within halfWidth of top.
        /// </summary>
        public static void Spark(Vector3 top, SpriteRenderer sorting, float halfWidth)
        {
            Emit(top + new Vector3(Range(-halfWidth,halfWidth),0,0), new Vector3(Range(-.8f,.8f),Range(1.2f,3f),0), sorting, false, Range(.35f,.65f), Range(.09f,.17f), new Color(1f,Range(.45f,.8f),.1f,1f));
        }
        public static void Wood(Vector3 point, SpriteRenderer sorting)
        { for (int i = 0; i < 12; i++) Emit(point, new Vector3(Range(-5f,5f),Range(1f,6f),0), sorting, false, Range(.5f,1f), Range(.2f,.45f), new Color(Range(.48f,.72f),Range(.28f,.42f),.15f,1f)); }

        public static void TerrainDebris(Vector3 point, SpriteRenderer sorting, int removed)
        {
            // More removed terrain gives more debris: 40 removed gives 6 + 5 = 11 pieces, and 144
            // or more reaches the cap of 24.
            int amount = Math.Min(24, 6 + removed / 8);
            for (int i = 0; i < amount; i++) Emit(point + new Vector3(Range(-.3f,.3f),Range(-.2f,.2f),0), new Vector3(Range(-4f,4f),Range(1f,5f),0), sorting, false, Range(.45f,.95f), Range(.15f,.45f), new Color(Range(.4f,.6f),Range(.36f,.52f),Range(.28f,.43f),1f));
        }

        public static void Cloud(Vector3 point, SpriteRenderer sorting)
        { for (int i=0;i<14;i++) Emit(point + new Vector3(Range(-2,2),Range(-1,1),0), new Vector3(Range(-2,2),Range(.4f,2),0), sorting, true, Range(.5f,1.1f), Range(.8f,1.7f), new Color(.9f,.9f,1f,.8f)); }

        /// <summary>
        /// The ring texture is built once. Its alpha peaks at 0.83 of the half-size in a band 0.09
        /// wide, over a faint fill that fades toward the edge. The flash sits three orders above
        /// the reference and bypasses Emit, so it is not counted in Active.
        /// </summary>
        public static void BubbleFlash(Vector3 point, SpriteRenderer sorting, float radius)
        {
            if (ring == null)
            {
                Color32[] pixels = new Color32[64*64];
                for(int y=0;y<64;y++)for(int x=0;x<64;x++){float dx=(x+.5f)/64*2-1,dy=(y+.5f)/64*2-1,d=Mathf.Sqrt(dx*dx+dy*dy);float a=Mathf.Clamp01(1-Mathf.Abs(d-.83f)/.09f)*.7f+Mathf.Clamp01(1-d)*.15f;pixels[y*64+x]=new Color32(210,246,255,(byte)(255*Mathf.Clamp01(a)));}
                Texture2D t=new Texture2D(64,64,TextureFormat.RGBA32,false);t.filterMode=FilterMode.Bilinear;t.SetPixels32(pixels);t.Apply();ring=Sprite.Create(t,new Rect(0,0,64,64),new Vector2(.5f,.5f),64);
            }
            GameObject flash=new GameObject("_BubbleTransparentRadialFlash"){transform={position=point}};
            SpriteRenderer renderer=flash.AddComponent<SpriteRenderer>();renderer.sprite=ring;renderer.sharedMaterial=SurfaceSkin.Material;
            if(sorting!=null){renderer.sortingLayerID=sorting.sortingLayerID;renderer.sortingOrder=sorting.sortingOrder+3;}
            flash.AddComponent<BubbleFlashEffect>().Initialize(renderer,radius);
        }

        /// <summary>
        /// Destroying the particles runs their OnDestroy, which brings Active back down.
        /// </summary>
        public static void Release()
        { foreach (SurfaceParticle particle in UnityEngine.Object.FindObjectsOfType<SurfaceParticle>()) UnityEngine.Object.Destroy(particle.gameObject); if (grain != null) { UnityEngine.Object.Destroy(grain.texture); UnityEngine.Object.Destroy(grain); } if (smoke != null) { UnityEngine.Object.Destroy(smoke.texture); UnityEngine.Object.Destroy(smoke); } grain = smoke = null; if(ring!=null){UnityEngine.Object.Destroy(ring.texture);UnityEngine.Object.Destroy(ring);}ring=null; foreach(BubbleFlashEffect f in UnityEngine.Object.FindObjectsOfType<BubbleFlashEffect>())UnityEngine.Object.Destroy(f.gameObject);SurfaceSkin.Release(); }
    }

    public sealed class SurfaceExplosionStamp : MonoBehaviour { public bool Dispatched; }

    /// <summary>
    /// Moves and fades one particle on its own clock. Initialize must run before the first Update,
    /// because a null renderer makes Update destroy the object.
    /// </summary>
    public sealed class SurfaceParticle : MonoBehaviour
    {
        private SpriteRenderer sprite; private Vector3 velocity; private float lifetime, age, size, alpha; private bool smoke;
        public void Initialize(SpriteRenderer renderer, Vector3 initialVelocity, float seconds, float initialSize, bool soft) { sprite=renderer;velocity=initialVelocity;lifetime=seconds;size=initialSize;smoke=soft;alpha=renderer.color.a; }
        private void Update()
        {
            if (sprite == null) { UnityEngine.Object.Destroy(gameObject); return; }
            if (GameSessionHandler.GameIsPaused) return;
            // Time scale is clamped at zero, so a negative scale never runs a particle backwards.
            float step = Time.deltaTime * Mathf.Max(0, (float)GameTime.PlayerTimeScale); age += step;
            if (age >= lifetime) { UnityEngine.Object.Destroy(gameObject); return; }
            // Grains fall with a downward acceleration of 3 units per second squared; smoke
            // instead grows from its start size to three times that by the end of its life.
            transform.position += velocity * step; if (!smoke) velocity += Vector3.down * (3f * step); else transform.localScale = Vector3.one * (size * (1f + 2f*age/lifetime));
            // Alpha falls linearly from its starting value to zero at the end of the lifetime.
            Color color = sprite.color; color.a = alpha * (1f - age/lifetime); sprite.color = color;
        }
        private void OnDestroy() { SurfaceEffects.Active = Math.Max(0, SurfaceEffects.Active - 1); }
    }
}
