/*
 * Loads an embedded PNG atlas once, decodes it through ImageConversion.LoadImage via reflection
 * and crops twelve sprites from it. Get loads on first use. Any failure releases the sprites and
 * rethrows, leaving loaded false, so the next Get tries again.
 */
using System;
using System.IO;
using UnityEngine;

namespace BelteVo {
    public static class DesertDecorationArt {
        private static readonly Sprite[] sprites=new Sprite[12];
        private static Texture2D texture;
        private static bool loaded;
        /// <summary>
        /// Each row holds the four numbers passed, in order, with the atlas to RootArt.Crop for the
        /// sprite of the same index.
        /// </summary>
        private static readonly int[,] regions=new int[,]{
            {63,125,270,174},{416,66,342,243},{849,29,251,305},{1158,132,331,180},
            {51,370,354,232},{476,427,251,150},{795,388,356,234},{1200,367,284,253},
            {53,598,334,393},{451,723,273,268},{859,632,256,359},{1178,771,311,221}
        };
        /// <summary>
        /// The index is not range-checked; valid values are 0 to 11.
        /// </summary>
        public static Sprite Get(int index) { if(!loaded)Load();return sprites[index]; }
        public static void Load() {
            if(loaded)return;
            try {
                using(Stream resource=typeof(DesertDecorationArt).Assembly.GetManifestResourceStream("BelteVo.DesertDecor.png"))
                using(MemoryStream bytes=new MemoryStream()) {
                    if(resource==null)throw new FileNotFoundException("DesertDecor.png");resource.CopyTo(bytes);
                    texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name="MELVOLIN desert decorations atlas",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
                    // Throws if the image module type cannot be found; a false result means the
                    // bytes did not decode.
                    object loaded=Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",true).GetMethod("LoadImage",new Type[]{typeof(Texture2D),typeof(byte[]),typeof(bool)}).Invoke(null,new object[]{texture,bytes.ToArray(),false});
                    if(!(bool)loaded)throw new InvalidDataException("DesertDecor.png");
                }
                for(int i=0;i<sprites.Length;i++){sprites[i]=RootArt.Crop(texture,regions[i,0],regions[i,1],regions[i,2],regions[i,3],true);sprites[i].name="MELVOLIN desert decor "+i;}
                loaded=true;
            } catch { Release();throw; }
            finally { if(texture!=null)UnityEngine.Object.Destroy(texture);texture=null; }
        }
        public static void Release() { for(int i=0;i<sprites.Length;i++){if(sprites[i]!=null)UnityEngine.Object.Destroy(sprites[i]);sprites[i]=null;}if(texture!=null)UnityEngine.Object.Destroy(texture);texture=null;loaded=false; }
    }
}
