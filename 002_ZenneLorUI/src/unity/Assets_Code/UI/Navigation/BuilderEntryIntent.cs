using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// One-shot handoff between a "go to builder" entry point and the destination builder's
    /// init. Screens with an imperative nav seam <see cref="Request(SlotAspect)"/>
    /// a target then route; the builder's <c>Init</c> calls <see cref="Consume"/> to pick up
    /// and clear it. Holds nothing when no entry is pending.
    /// </summary>
    public sealed class BuilderEntryIntent
    {
        public readonly struct SceneTarget
        {
            public SlotAspect Aspect { get; init; }
            public Slot? Slot { get; init; }
            public int Subslot { get; init; }
        }

        private SceneTarget? _pendingScene;
        private PeEffect?    _pendingEffect;
        private bool         _pendingEverythingEquipped;

        /// <summary>Requests a scene-editor entry targeting the tab for <paramref name="aspect"/>.</summary>
        public void Request(SlotAspect aspect)
        {
            _pendingScene = new SceneTarget { Aspect = aspect };
        }

        public void Request(SlotAspect aspect, Slot slot, int subslot)
        {
            _pendingScene = new SceneTarget { Aspect = aspect, Slot = slot, Subslot = subslot };
        }

        /// <summary>Requests a post-FX entry targeting the tab for <paramref name="effect"/>.</summary>
        public void RequestEffect(PeEffect effect)
        {
            _pendingEffect = effect;
        }

        public void RequestEverythingEquipped()
        {
            _pendingEverythingEquipped = true;
        }

        /// <summary>Returns and clears the pending scene-editor target, or null if none was requested.</summary>
        public SceneTarget? Consume()
        {
            var target = _pendingScene;
            _pendingScene = null;
            return target;
        }

        /// <summary>Returns and clears the pending post-FX target, or null if none was requested.</summary>
        public PeEffect? ConsumeEffect()
        {
            var target = _pendingEffect;
            _pendingEffect = null;
            return target;
        }

        /// <summary>Returns and clears the everything-equipped flag; builders read it in <c>Init</c>.</summary>
        public bool ConsumeEverythingEquipped()
        {
            var value = _pendingEverythingEquipped;
            _pendingEverythingEquipped = false;
            return value;
        }
    }
}
