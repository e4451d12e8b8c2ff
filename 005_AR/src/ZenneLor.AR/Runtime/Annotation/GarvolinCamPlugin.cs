/*
 * Passes a Unity texture's native GPU handle to the external GarvolinCamera library, and does
 * nothing when the texture has no native handle yet.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;

namespace GardaVo
{
    public class GarvolinCamPlugin
    {
        [DllImport ("GarvolinCamera")]
        static extern void GarvolinCameraSend(IntPtr mtlTexture);

        public static void Send(Texture texture, bool isHorizontalFlip = false){
            if (texture.GetNativeTexturePtr() == IntPtr.Zero)
            {
                return;
            }

            GarvolinCameraSend(texture.GetNativeTexturePtr());
        }
    }
}
