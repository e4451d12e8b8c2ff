using System;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap
{
    /// <summary>
    /// One stable screen key paired with its contract template asset — the serialized
    /// element type consumed by <see cref="GeneratedContractScreens"/>. Empty per-slot
    /// templates are dropped by the bootstrap, which keeps a clear startup diagnostic
    /// instead of a broken screen.
    /// </summary>
    [Serializable]
    public struct ScreenEntry
    {
        public ScreenId Id;
        public VisualTreeAsset Template;
    }
}
