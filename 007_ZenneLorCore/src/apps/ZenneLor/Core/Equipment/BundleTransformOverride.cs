using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>
    /// Turns a bundle's authored default transform into a
    /// <see cref="TransformOverride"/>.
    ///
    /// <para>
    /// Kept apart from the boundary mapper on purpose: this has no Unity types and
    /// so runs under EditMode.
    /// </para>
    /// </summary>
    public static class BundleTransformOverride
    {
        /// <summary>
        /// Null unless the bundle both asks for overrides and supplies a
        /// default position. A missing axis becomes <see cref="AxisVec3.Zero"/>.
        /// </summary>
        public static TransformOverride? From(InventoryAssetBundleDto bundle)
        {
            if (bundle == null || !bundle.apply_overrides) return null;

            var dp = bundle.default_position;
            if (dp == null) return null;

            return new TransformOverride(ToAxis(dp.pos), ToAxis(dp.rot), ToAxis(dp.scale));
        }

        private static AxisVec3 ToAxis(Vec3Dto v)
        {
            if (v == null) return AxisVec3.Zero;
            return new AxisVec3(v.x, v.y, v.z);
        }
    }
}
