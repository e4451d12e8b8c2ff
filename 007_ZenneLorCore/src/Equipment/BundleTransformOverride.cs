using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>
    /// Shared between Equip and Try-on so a bundle the registry lines up mounts identically in both —
    /// otherwise an item renders right while you try it on and wrong the moment you commit it.
    /// </summary>
    public static class BundleTransformOverride
    {
        public static TransformOverride? From(InventoryAssetBundleDto bundle)
        {
            return bundle is { apply_overrides: true } ? Registry(bundle) : null;
        }

        /// <summary>
        /// The registry alignment regardless of apply_overrides — for tools that want the pose the
        /// admin measured, even if the player-facing mount deliberately ignores it.
        /// </summary>
        public static TransformOverride? Registry(InventoryAssetBundleDto bundle)
        {
            var p = bundle?.default_position;
            if (p == null)
            {
                return null;
            }

            return new TransformOverride(
                ToAxis(p.pos),
                ToAxis(p.rot),
                ToAxis(p.scale));
        }

        private static AxisVec3 ToAxis(Vec3Dto v)
        {
            return v == null ? AxisVec3.Zero : new AxisVec3(v.x, v.y, v.z);
        }
    }
}
