using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Two-phase hand-off from the overhang card's slot Edit buttons to the builder:
    /// the shell sets a pending scene target, navigates to the scene's host screen, and
    /// the host screen consumes it once.
    /// </summary>
    public sealed class BuilderEntryIntent
    {
        /// <summary>
        ///   A builder scene reference: what the host screen must navigate to,
        ///   optionally the slot the controller should pre-select on arrival, and
        ///   whether the user is adding an extra item (only Things allows it).
        ///   <paramref name="Aspect"/> names the scene — every aspect scene is a
        ///   fixed paper doll with its own centring profile — and
        ///   <paramref name="Slot"/> is the specific crop within it (<c>null</c> =
        ///   the scene overview).
        /// </summary>
        public readonly struct SceneTarget
        {
            /// <summary>
            ///   The character area the builder should navigate to (its host screen
            ///   is chosen through <c>BuilderRouting.ScreenForAspect</c>).
            /// </summary>
            public SlotAspect Aspect { get; init; }

            /// <summary>
            /// Slot to pre-select on arrival; <c>null</c> for the Overview from the toggle.
            /// </summary>
            public Slot? Slot { get; init; }

            /// <summary>
            /// Which extra item of an extras-capable slot to open; <c>0</c> is the
            /// equipped item itself. Ignored by non-extras slots.
            /// </summary>
            public int Subslot { get; init; }

            /// <summary>
            ///   True when the user asked for a new extra item rather than an edit:
            ///   outfit rows open the slot's picker instead of loading the equipped
            ///   item. Only the Things scene can add.
            /// </summary>
            public bool Add { get; init; }
        }

        private SceneTarget? _pendingScene;

        // Post-effects hand-off — the same pattern as the character-builder one.
        // Each request fires once; the host screen consumes and resets.
        private PeEffect? _pendingEffect;
        private bool _pendingEverythingEquipped;

        /// <summary>Sets the pending scene target — navigation to the host screen follows.</summary>
        public void Request(SlotAspect aspect)
        {
            _pendingScene = new SceneTarget { Aspect = aspect };
        }

        /// <summary>Sets the pending scene target plus the slot to pre-select on arrival.</summary>
        public void Request(SlotAspect aspect, Slot slot, int subslot = 0)
        {
            _pendingScene = new SceneTarget { Aspect = aspect, Slot = slot, Subslot = subslot };
        }

        /// <summary>Sets the pending scene target with the "add a new item" intent — the host opens a slot's picker instead of its equipped item. Only the Things scene adds.</summary>
        public void RequestAdd(SlotAspect aspect, Slot? slot = null)
        {
            _pendingScene = new SceneTarget { Aspect = aspect, Slot = slot, Add = true };
        }

        /// <summary>Hands the overhang's post-effect pick over to the Post-Effects Builder.</summary>
        public void RequestEffect(PeEffect effect)
        {
            _pendingEffect = effect;
        }

        /// <summary>The Post-Effects Builder greets this arrival by equipping everything.</summary>
        public void RequestEverythingEquipped()
        {
            _pendingEverythingEquipped = true;
        }

        /// <returns>The consumed target, or null when no navigation into the builder is pending.</returns>
        public SceneTarget? Consume()
        {
            var consumed = _pendingScene;
            _pendingScene = null;
            return consumed;
        }

        /// <summary>Consumes the pending post-effect selection — consume-once, like Consume.</summary>
        public PeEffect? ConsumeEffect()
        {
            var effect = _pendingEffect;
            _pendingEffect = null;
            return effect;
        }

        /// <summary>Consumes the one-shot "equip everything" greeting.</summary>
        public bool ConsumeEverythingEquipped()
        {
            var everything = _pendingEverythingEquipped;
            _pendingEverythingEquipped = false;
            return everything;
        }
    }
}
