using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // The feature bar's dot system: one dot on each of the five tabs and on the logo, and one tooltip sentence per element naming how much is equipped. The host owns the counts and calls Render when they may have changed.
    public sealed class FeatureBarDots
    {
        private readonly VisualElement _logoDot;
        private readonly VisualElement _personDot;
        private readonly VisualElement _equipmentDot;
        private readonly VisualElement _locationDot;
        private readonly VisualElement _environmentDot;
        private readonly VisualElement _postFxDot;

        // The tooltips fire on hover, possibly after another render - they always describe the counts as they are at that moment, not as captured at attach time.
        private FeatureBarCounts _counts = FeatureBarCounts.None;

        public FeatureBarDots(
            HoverTooltip tooltip,
            VisualElement logo,
            VisualElement person,
            VisualElement equipment,
            VisualElement location,
            VisualElement environment,
            VisualElement postFx)
        {
            _logoDot = EquippedDot.AddTo(logo);
            _personDot = EquippedDot.AddTo(person);
            _equipmentDot = EquippedDot.AddTo(equipment);
            _locationDot = EquippedDot.AddTo(location);
            _environmentDot = EquippedDot.AddTo(environment);
            _postFxDot = EquippedDot.AddTo(postFx);

            tooltip.Attach(logo, Count("Everything Equipped", counts => counts.Total));
            tooltip.Attach(person, Count("Person", counts => counts.Person));
            tooltip.Attach(equipment, Count("Equipment", counts => counts.Equipment));
            tooltip.Attach(location, Count("Location", counts => counts.Location));
            tooltip.Attach(environment, Count("Effects", counts => counts.Environment));

            // Post-FX counts active effects rather than equipped items.
            tooltip.Attach(postFx, () => EquippedDot.WithEffectCount("PostFX", _counts.PostFx));
        }

        public void Render(FeatureBarCounts counts)
        {
            _counts = counts ?? FeatureBarCounts.None;
            EquippedDot.SetShown(_logoDot, _counts.Total > 0);
            EquippedDot.SetShown(_personDot, _counts.Person > 0);
            EquippedDot.SetShown(_equipmentDot, _counts.Equipment > 0);
            EquippedDot.SetShown(_locationDot, _counts.Location > 0);
            EquippedDot.SetShown(_environmentDot, _counts.Environment > 0);
            EquippedDot.SetShown(_postFxDot, _counts.PostFx > 0);
        }

        private System.Func<string> Count(string label, System.Func<FeatureBarCounts, int> select)
        {
            return () => EquippedDot.WithItemCount(label, select(_counts));
        }
    }
}
