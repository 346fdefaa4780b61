/*
 * Reports whether F8 was pressed this frame. It finds the input API by reflection on the first
 * call and keeps the result as a delegate. The Input System keyboard is tried first, and the
 * legacy Input.GetKeyDown only when that type does not resolve. Any exception turns the reader off
 * for good.
 */
using System;

namespace BelteVo
{
    public sealed class OptionalTestInput
    {
        private readonly Func<string,Type> resolve;
        private Func<bool> read;
        private bool initialized, disabled;
        /// <summary>
        /// The default resolver looks types up by assembly-qualified name and gives null, not an
        /// exception, when a type is absent.
        /// </summary>
        public OptionalTestInput(Func<string,Type> resolver=null){resolve=resolver??(name=>Type.GetType(name,false));}
        public bool Pressed()
        {
            if(disabled)return false;
            try{if(!initialized){initialized=true;Initialize();}return read!=null&&read();}
            catch(Exception){disabled=true;read=null;return false;}
        }
        private void Initialize()
        {
            var keyboard=resolve("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
            if(keyboard!=null)
            {
                var current=keyboard.GetProperty("current");var key=keyboard.GetProperty("f8Key");var pressed=key?.PropertyType.GetProperty("wasPressedThisFrame");
                // If the Keyboard type resolves but a member is missing, no reader is set, so
                // Pressed keeps returning false.
                if(current==null||key==null||pressed==null)return;
                read=()=>{var value=current.GetValue(null,null);if(value==null)return false;var button=key.GetValue(value,null);return button!=null&&(bool)pressed.GetValue(button,null);};return;
            }
            var input=resolve("UnityEngine.Input, UnityEngine.InputLegacyModule");
            var method=input?.GetMethod("GetKeyDown",new[]{typeof(string)});
            if(method!=null)read=()=>(bool)method.Invoke(null,new object[]{"f8"});
        }
    }
}
