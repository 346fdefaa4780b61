/*
 * Gives a boulder the look and behaviour of a surface kind. Model maps a kind to a sprite model
 * name. Initialize waits until the physics shape is initialised and the sticky and surface
 * components exist. It then stores the Boulder, sets a plain white ball sprite and adds the
 * component for that kind. Until those conditions hold it returns early and can be called again;
 * once it succeeds it does nothing.
 */
using UnityEngine;

namespace BelteVo
{
    public sealed class MaterialBall : MonoBehaviour
    {
        public Boulder Ball;
        private bool ready;
        public bool Held=>Ball!=null&&!Ball.IsDestroyed&&!Ball.HasBeenDropped();
        public static string Model(SurfaceKind kind,string source)
        {source=WoodRules.CanonicalModel(source);
            // Wood and any unlisted kind keep the source model when it is madeira_tabua or solid
            // wood, and fall back to madeira_caixote otherwise.
            switch(kind){case SurfaceKind.Ice:return"melvolin_circle";case SurfaceKind.Sand:return"areia_circle";case SurfaceKind.Volcanic:return"vulcanica_circle";case SurfaceKind.Bubble:return"bolha_circle";case SurfaceKind.Cloud:return"nuvem";case SurfaceKind.RootGrass:return"raizes_circle";default:return source=="madeira_tabua"||WoodRules.Solid(source)?source:"madeira_caixote";}}
        public void Initialize()
        {
            if(ready)return;
            var body=GetComponent<DPhysicsRoundedRect>();if(body==null||!body.initHasBeenCalled)return;
            var sticky=GetComponent<StickyRoundedRectangle>();var surface=GetComponent<MelvolinSurface>();if(sticky==null||surface==null)return;
            Ball=GetComponent<Boulder>();ready=true;var renderer=sticky.GetSpriteRenderer();renderer.sprite=MelvolinSprites.Ball(surface.Kind);renderer.color=Color.white;renderer.drawMode=SpriteDrawMode.Simple;
            if(surface.Kind==SurfaceKind.Wood)(GetComponent<WoodPlatform>()??gameObject.AddComponent<WoodPlatform>()).Initialize(renderer.sprite,false);
            if(surface.Kind==SurfaceKind.Bubble)(GetComponent<BubblePlatform>()??gameObject.AddComponent<BubblePlatform>()).Initialize();
            if(surface.Kind==SurfaceKind.Cloud)(GetComponent<CloudPlatform>()??gameObject.AddComponent<CloudPlatform>()).Initialize();
            // Root grass gets a RootTerrain instead of a SurfaceSkin; every other kind gets the
            // skin.
            if(surface.Kind==SurfaceKind.RootGrass)(GetComponent<RootTerrain>()??gameObject.AddComponent<RootTerrain>()).Initialize();
            else(GetComponent<SurfaceSkin>()??gameObject.AddComponent<SurfaceSkin>()).Initialize();
        }
    }
}
