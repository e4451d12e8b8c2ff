using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

public static partial class TextureRoles
{
    /// <summary>
    /// A texture name's role and stem. The role is read from the last words, past any trailing
    /// qualifiers, run together when they name one (as "base_color"); the stem is the words before
    /// them, joined by "_". A name with no role word is <see cref="TextureRole.Other"/>, and its stem
    /// is the whole name without trailing qualifiers.
    /// </summary>
    private static (TextureRole role, string stem) Split(string name)
    {
        var words = Words(name);

        for (var end = words.Count; end > 0; end--)
        {
            // The longest run of words ending here that names a role, as "occlusion_roughness_metallic".
            for (var start = Math.Max(0, end - 3); start < end; start++)
            {
                if (RoleWords.TryGetValue(string.Concat(words.GetRange(start, end - start)), out var role))
                {
                    return (role, string.Join("_", words.GetRange(0, start)));
                }
            }

            if (!Qualifiers.Contains(words[end - 1]))
            {
                break;
            }
        }

        var last = words.Count;
        while (last > 0 && Qualifiers.Contains(words[last - 1]))
        {
            last--;
        }

        return (TextureRole.Other, string.Join("_", words.GetRange(0, last)));
    }
}
