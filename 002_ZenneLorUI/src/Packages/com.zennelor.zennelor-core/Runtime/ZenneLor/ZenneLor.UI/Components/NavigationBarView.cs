/*
 * A disposable view built over a root element; neither its constructor nor Dispose touches that
 * element.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class NavigationBarView : IDisposable
    {
        private readonly List<IDisposable> _bindings = new();

        public NavigationBarView(VisualElement root) { }

        public void Dispose() { }
    }
}
