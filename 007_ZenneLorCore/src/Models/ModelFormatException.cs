using System;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// A file that will not read as an FBX model - a truncated export, or not
/// an FBX at all.
/// </summary>
public sealed class ModelFormatException : Exception {
    public ModelFormatException(string message) : base(message) { }
}
