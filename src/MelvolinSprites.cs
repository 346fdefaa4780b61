/*
 * Builds and caches the mod's platform sprites from images embedded in the assembly. Load decodes
 * each PNG through Unity's ImageConversion, resamples the chosen crop into a new RGBA texture, and
 * registers a sprite by name; atlas shapes are also masked to their silhouette. Get, Ball and the
 * wood cutters read that cache, so Load must run first, and Release destroys every texture and
 * sprite created here. Sprites use their texture width as pixels per unit, so each one is one
 * world unit wide.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BelteVo
{
public static class MelvolinSprites
{
 static readonly Dictionary<string,Sprite> Sprites=new Dictionary<string,Sprite>();
 static readonly List<Texture2D> Textures=new List<Texture2D>();
 /// <summary>
 /// Sprites that share another sprite's texture; kept so Release can destroy them.
 /// </summary>
 static readonly List<Sprite> Pieces=new List<Sprite>();
 /// <summary>
 /// Per-column height of the cloud's top edge as a fraction of the sprite height, filled while the
 /// cloud image loads.
 /// </summary>
 static float[] CloudProfile;
 static Sprite woodBall;

 /// <summary>
 /// Each surface kind maps to a cached sprite, except the default, which builds a round wood sprite
 /// from the crate art once and reuses it.
 /// </summary>
 public static Sprite Ball(SurfaceKind kind)
 {
  switch(kind)
  {
   case SurfaceKind.Ice:return Get("melvolin_circle");
   case SurfaceKind.Sand:return Get("areia_circle");
   case SurfaceKind.Volcanic:return Get("vulcanica_circle");
   case SurfaceKind.Bubble:return Get("bolha_circle");
   case SurfaceKind.Cloud:return Get("nuvem");
   case SurfaceKind.RootGrass:return Get("raizes_circle");
   default:
   if(woodBall!=null)return woodBall;
   var source=Get("madeira_caixote");
   float radius=Mathf.Min(source.rect.width,source.rect.height);
   woodBall=Sprite.Create(source.texture,source.rect,new Vector2(.5f,.5f),source.pixelsPerUnit);
   const int segments=48;
   var vertices=new Vector2[segments+1];
   var triangles=new ushort[segments*3];
   // OverrideGeometry takes pixel positions inside the sprite rect, so the fan is centred on the
   // rect. 0.49 rather than 0.5 keeps the edge vertices just inside it.
   float visibleRadius=radius*.49f;
   vertices[0]=new Vector2(source.rect.width*.5f,source.rect.height*.5f);
   for(int i=0;i<segments;i++)
   {
    // Triangle i joins the centre with rim vertices i+1 and the next one; for i=47, (48%48)+1
    // gives 1, which closes the fan.
    float angle=i*Mathf.PI*2f/segments;
    vertices[i+1]=vertices[0]+new Vector2(Mathf.Cos(angle)*visibleRadius,Mathf.Sin(angle)*visibleRadius);
    triangles[i*3]=0;triangles[i*3+1]=(ushort)(i+1);triangles[i*3+2]=(ushort)((i+1)%segments+1);
   }
 woodBall.OverrideGeometry(vertices,triangles);
   woodBall.name="MELVOLIN native wood boulder";
   Pieces.Add(woodBall);
   return woodBall;
  }
 }

 /// <summary>
 /// u runs from 0 to 1 across the sprite: with 512 columns, u=0.5 reads column 256, and values
 /// outside the range clamp to the end columns; with no profile the whole height counts as top.
 /// </summary>
 public static float CloudTopAt(float u)
 {
  return CloudProfile==null||CloudProfile.Length==0?1f:CloudProfile[Math.Max(0,Math.Min(CloudProfile.Length-1,(int)(u*CloudProfile.Length)))];
 }

 /// <summary>
 /// Names are made canonical first; root names come from RootArt, and any other name missing from
 /// the cache throws KeyNotFoundException.
 /// </summary>
 public static Sprite Get(string name)
 {
  name=WoodRules.CanonicalModel(name);
  if(name!=null&&name.StartsWith("raizes_",StringComparison.Ordinal))
   return RootArt.Get(name).Sprite;
  return Sprites[name];
 }

 public static float BodyFraction(string name)
 {
  return name=="areia_rounded_square"?.8896104f:1f;
 }

 /// <summary>
 /// Each atlas array holds four numbers per shape, in the order circle, rectangle, square,
 /// rounded_square: left, top, width and height of its crop in the atlas.
 /// </summary>
 public static void Load()
 {
  LoadAtlas("Ice","melvolin",new[]{136,31,474,463,724,161,725,288,171,540,422,417,862,541,439,416});
  LoadAtlas("Sand","areia",new[]{174,48,456,446,699,135,700,318,224,530,419,425,825,499,429,462});
  LoadAtlas("Lava","vulcanica",new[]{127,19,499,481,695,110,747,323,178,518,487,454,857,505,473,466});
  LoadAtlas("Bubble","bolha",new[]{159,88,393,382,655,168,769,239,207,560,404,372,876,556,397,379});
  LoadSprite("Cloud.png","nuvem",62,201,1650,499,512,155);
  LoadSprite("WoodCrate.png","madeira_caixote",125,126,1004,991,512,512);
  LoadSprite("WoodPlank.png","madeira_tabua",60,284,2052,155,512,44);
  var cloud=Get("nuvem");
  // A second sprite over the same cloud texture under its own name.
  Sprites.Add("_nuvem_front",Sprite.Create(cloud.texture,cloud.rect,new Vector2(.5f,.5f),cloud.pixelsPerUnit));
 }

 static void LoadSprite(string resource,string name,int left,int top,int width,int height,int outputWidth,int outputHeight)
 {
  // Crops are given from the image's top edge, while texture rows start at the bottom, so
  // sourceTop flips them: in a 1000-pixel-tall image, top 100 and height 200 give sourceTop 700.
  using(var stream=typeof(MelvolinSprites).Assembly.GetManifestResourceStream("BelteVo."+resource))
  {
   if(stream==null)throw new System.IO.FileNotFoundException("Sprite embutido ausente: "+resource);
   byte[] bytes;
   using(var mem=new System.IO.MemoryStream()){stream.CopyTo(mem);bytes=mem.ToArray();}
   var raw=new Texture2D(2,2,TextureFormat.RGBA32,false);
   try
   {
    object ok=Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",true).GetMethod("LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)}).Invoke(null,new object[]{raw,bytes,false});
    if(!(bool)ok)throw new System.IO.InvalidDataException(resource);
    if(left+width>raw.width||top+height>raw.height)throw new System.IO.InvalidDataException("Recorte invalido: "+resource);
    var pixels=raw.GetPixels32();
    var output=new Color32[outputWidth*outputHeight];
    int sourceTop=raw.height-top-height;
    for(int y=0;y<outputHeight;y++)for(int x=0;x<outputWidth;x++)
    {
     // Nearest-neighbour sampling; rows and columns scale by integer division.
     var sample=pixels[(sourceTop+y*height/outputHeight)*raw.width+left+x*width/outputWidth];
     output[y*outputWidth+x]=sample;
    }
    var texture=new Texture2D(outputWidth,outputHeight,TextureFormat.RGBA32,false)
    {name=name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
    texture.SetPixels32(output);texture.Apply(false,false);Textures.Add(texture);
    if(name=="nuvem")
    {
     // Scanning each column down from the top, the first row that has three opaque pixels stacked
     // (alpha 128 or more) sets the edge; a column with none stays 0.
     CloudProfile=new float[outputWidth];
     for(int x=0;x<outputWidth;x++)
      for(int y=outputHeight-1;y>=2;y--)
       if(output[y*outputWidth+x].a>=128&&output[(y-1)*outputWidth+x].a>=128
        &&output[(y-2)*outputWidth+x].a>=128){CloudProfile[x]=(y+1f)/outputHeight;break;}
    }
    var sprite=Sprite.Create(texture,new Rect(0,0,outputWidth,outputHeight),new Vector2(.5f,.5f),outputWidth);
    sprite.name=name;Sprites.Add(name,sprite);
   }
   finally{UnityEngine.Object.Destroy(raw);}
  }
 }

 /// <summary>
 /// Cuts cell (x,y) of a columns by rows grid from the source rect: a 512-pixel-wide rect with
 /// columns 4 and x 1 starts 128 pixels in and is 128 wide.
 /// </summary>
 public static Sprite WoodPiece(Sprite source,int x,int y,int columns,int rows)
 {
  var r=source.rect;
  var s=Sprite.Create(source.texture,new Rect(r.x+r.width*x/columns,r.y+r.height*y/rows,r.width/columns,r.height/rows),new Vector2(.5f,.5f),source.pixelsPerUnit);
  Pieces.Add(s);
  return s;
 }

 /// <summary>
 /// Like WoodPiece, but the region spans width by height grid cells.
 /// </summary>
 public static Sprite WoodRegion(Sprite source,int x,int y,int width,int height,
  int columns,int rows)
 {
  var r=source.rect;
  var sprite=Sprite.Create(source.texture,new Rect(r.x+r.width*x/columns,
   r.y+r.height*y/rows,r.width*width/columns,r.height*height/rows),
   new Vector2(.5f,.5f),source.pixelsPerUnit);
  Pieces.Add(sprite);
  return sprite;
 }

 static void LoadAtlas(string resource,string prefix,int[] regions)
 {
  string resourceName="BelteVo."+resource+".png";
  using(var stream=typeof(MelvolinSprites).Assembly.GetManifestResourceStream(resourceName))
  {
   if(stream==null)throw new System.IO.FileNotFoundException("Imagem embutida ausente: "+resource);
   byte[] bytes;
   using(var mem=new System.IO.MemoryStream()){stream.CopyTo(mem);bytes=mem.ToArray();}
   var raw=new Texture2D(2,2,TextureFormat.RGBA32,false);
   try
   {
    var load=Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",true).GetMethod("LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)});
    if(load==null||!(bool)load.Invoke(null,new object[]{raw,bytes,false}))throw new System.IO.InvalidDataException("Imagem nao decodificada: "+resource);
    // The atlas must be exactly 1536 by 1024 pixels, or the load fails.
    if(raw.width!=1536||raw.height!=1024)throw new System.IO.InvalidDataException("Atlas com tamanho inesperado: "+resource);
    var pixels=raw.GetPixels32();
    string[] names={"circle","rectangle","square","rounded_square"};
    for(int n=0;n<names.Length;n++)
     Add(prefix+"_"+names[n],pixels,raw.width,raw.height,regions[n*4],regions[n*4+1],regions[n*4+2],regions[n*4+3]);
   }
   finally{UnityEngine.Object.Destroy(raw);}
  }
 }

 /// <summary>
 /// u and v are 0 to 1 across the sprite; circles keep the inscribed disc.
 /// </summary>
 public static bool InSilhouette(string name,float u,float v)
 {
  if(u<0||u>1||v<0||v>1)return false;
  if(name.EndsWith("_circle",StringComparison.Ordinal))
  {
   float x=u*2f-1,y=v*2f-1;
   return x*x+y*y<=1f;
  }
  if(name.EndsWith("_rounded_square",StringComparison.Ordinal))
  {
   if(name=="areia_rounded_square")
   {
    float bodyFraction=BodyFraction(name);
    // The strip of the sand rounded square above its body fraction is always kept, and v below it
    // is stretched back to 0..1 so the corners fit the body.
    if(v>=bodyFraction)return true;
    v/=bodyFraction;
   }
   // A square with half-width 0.39 and corner radius 0.11: u=v=0.95 gives dx=dy=0.06 and 0.0072,
   // inside; u=v=1 gives 0.11 each and 0.0242, outside.
   float dx=Math.Max(0,Math.Abs(u-.5f)-.39f),dy=Math.Max(0,Math.Abs(v-.5f)-.39f);
   return dx*dx+dy*dy<=.0121f;
  }
  return true;
 }

 static void Add(string name,Color32[] atlas,int atlasWidth,int atlasHeight,int left,int top,int width,int height)
 {
  int outputWidth=512;
  int outputHeight=name.EndsWith("_rectangle",StringComparison.Ordinal)?208:512;
  if(name=="areia_rounded_square")
   outputHeight=(int)(512f/BodyFraction(name));
  var pixels=new Color32[outputWidth*outputHeight];
  int sourceTop=atlasHeight-top-height;
  for(int y=0;y<outputHeight;y++)
   for(int x=0;x<outputWidth;x++)
   {
    int sx=left+Math.Min(width-1,x*width/outputWidth);
    int sy=sourceTop+Math.Min(height-1,y*height/outputHeight);
    var c=atlas[sy*atlasWidth+sx];
    float u=(x+.5f)/outputWidth,v=(y+.5f)/outputHeight;
    // Nearly transparent pixels and those outside the shape become fully transparent.
    if(c.a<8||!InSilhouette(name,u,v))c.a=0;
    pixels[y*outputWidth+x]=c;
   }
  var texture=new Texture2D(outputWidth,outputHeight,TextureFormat.RGBA32,false)
  {
   name=name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp
  };
  texture.SetPixels32(pixels);texture.Apply(false,false);Textures.Add(texture);
  var sprite=Sprite.Create(texture,new Rect(0,0,outputWidth,outputHeight),
   new Vector2(.5f,.5f),outputWidth);
  // Adding a name that is already cached throws, so a second Load needs a Release first.
  sprite.name=name;Sprites.Add(name,sprite);
 }

 public static void Release()
 {
  foreach(var sprite in Sprites.Values) UnityEngine.Object.Destroy(sprite);
  foreach(var texture in Textures) UnityEngine.Object.Destroy(texture);
  foreach(var sprite in Pieces) UnityEngine.Object.Destroy(sprite);
  Pieces.Clear();Sprites.Clear();Textures.Clear();CloudProfile=null;woodBall=null;
 }
}
}
