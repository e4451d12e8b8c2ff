/*
 * Passes a texture's native GPU pointer to the native library "GarvolinCamera". Send returns
 * without calling the library when the texture has no native resource.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using System;

namespace GardaVo
{
  public class GarvolinCamPlugin
  {
    #region DllImports

    /// <summary>
    /// The native entry point is looked up by library name at runtime.
    /// </summary>
    [DllImport("GarvolinCamera")]
    private static extern void GarvolinCameraSend(IntPtr mtlTexture);

    #endregion

    public static void Send(Texture texture, bool isHorizontalFlip = false)
    {
      // A zero pointer means the texture has no GPU-side object yet, so nothing is sent.
      if (texture.GetNativeTexturePtr() == IntPtr.Zero) return;
      GarvolinCameraSend(texture.GetNativeTexturePtr());
    }
  }
}
