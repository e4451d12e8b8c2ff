/*
 * A disposable view for the bottom navigation bar, built over a root element and holding a list of
 * disposable bindings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// The bottom navigation bar's view.
/// </summary>
public sealed class NavigationBarView : IDisposable
{
    private readonly List<IDisposable> _bindings = new();

    public NavigationBarView(VisualElement root)
    {
    }

    public void Dispose()
    {
    }
}
