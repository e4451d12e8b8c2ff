using VelvoVo.ZenneLor.Contracts.Slots;
using System.Linq;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Capture
{
    /// <summary>
    /// Single source of truth for the AR render-layer NAMES (Project Settings →
    /// Tags and Layers) and the aspect→mask mapping. Every renderer that must
    /// agree on layers resolves its layer IDs through this class instead of
    /// hard-coding indices.
    /// </summary>
    public static class CaptureLayers
    {
        private const string Subject = "Subject";
        private const string CameraPlane = "CameraPlane";
        private const string Person = "Person";
        private const string Equipment = "Equipment";
        private const string Location = "Location";
        private const string Effects = "Effects";

        /// <summary>
        /// The layer names, fixed order:
        /// Subject, CameraPlane, Person, Equipment, Location, Effects.
        /// </summary>
        private static readonly string[] Names =
        {
            Subject, CameraPlane,
            Person, Equipment, Location, Effects,
        };

        /// <summary>True only when all these layers exist in this project's
        /// Tags and Layers.</summary>
        public static bool AllDefined => Names.All(name => LayerMask.NameToLayer(name) >= 0);

        /// <summary>Bitmask over all these layers (undefined names drop out).</summary>
        public static int AllMask => LayerMask.GetMask(Names);

        /// <summary>
        /// The layer for a slot aspect — the family's one layer; -1 for
        /// non-family components, which fall through every consumer as untouched.
        /// </summary>
        public static int ForFamily(SlotAspect family) => family switch
        {
            SlotAspect.Person => LayerMask.NameToLayer(Person),
            SlotAspect.Equipment => LayerMask.NameToLayer(Equipment),
            SlotAspect.Location => LayerMask.NameToLayer(Location),
            SlotAspect.Environment => LayerMask.NameToLayer(Effects),
            _ => -1,
        };

        /// <summary>
        /// Bitmask for a scope: one bit per known family among the scope's
        /// members (<see cref="SlotRegistry.ComponentsOf"/>), the Subject layer
        /// when a person is included, and the camera plane's layer for the
        /// Uniform and Presentation scopes. Unknown members drop out.
        /// </summary>
        public static int MaskFor(SlotAspect scope)
        {
            var members = SlotRegistry.ComponentsOf(scope);
            int mask = 0;
            foreach (var member in members)
            {
                int layer = ForFamily(member);
                if (layer >= 0) mask |= 1 << layer;
            }
            if (members.Contains(SlotAspect.Person))
                mask |= LayerMask.GetMask(Subject); // avatar renderers
            if (scope == SlotAspect.Scene || scope == SlotAspect.All)
                mask |= LayerMask.GetMask(CameraPlane); // the live feed joins the photo
            return mask;
        }
    }
}
