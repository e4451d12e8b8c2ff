using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// The equipped dot over each group on the feature bar, with the hover
    /// tooltip that reports how many the dot stands for.
    /// </summary>
    public sealed class FeatureBarDots
    {
        private readonly VisualElement _logoDot;
        private readonly VisualElement _personDot;
        private readonly VisualElement _equipmentDot;
        private readonly VisualElement _locationDot;
        private readonly VisualElement _environmentDot;
        private readonly VisualElement _postFxDot;
        private readonly LanguageStore _languageStore;

        private FeatureBarCounts _counts = FeatureBarCounts.None;

        public FeatureBarDots(
            LanguageStore languageStore,
            HoverTooltip tooltip,
            VisualElement logo,
            VisualElement person,
            VisualElement equipment,
            VisualElement location,
            VisualElement environment,
            VisualElement postFx)
        {
            _languageStore = languageStore;

            _logoDot = EquippedDot.AddTo(logo);
            _personDot = EquippedDot.AddTo(person);
            _equipmentDot = EquippedDot.AddTo(equipment);
            _locationDot = EquippedDot.AddTo(location);
            _environmentDot = EquippedDot.AddTo(environment);
            _postFxDot = EquippedDot.AddTo(postFx);

            tooltip.Attach(logo, Count(languageStore.Translate("Everything Equipped"), c => c.Total));
            tooltip.Attach(person, Count(languageStore.Translate("Person"), c => c.Person));
            tooltip.Attach(equipment, Count(languageStore.Translate("Equipment"), c => c.Equipment));
            tooltip.Attach(location, Count(languageStore.Translate("Location"), c => c.Location));
            tooltip.Attach(environment, Count(languageStore.Translate("Effects"), c => c.Environment));
            tooltip.Attach(postFx, () => EquippedDot.WithEffectCount(languageStore, languageStore.Translate("PostFX"), _counts.PostFx));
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

        /// <summary>The tooltip reads the counts at show time rather than
        /// capturing them, because it is attached once and Render runs whenever
        /// the counts change — capturing would leave it reporting the first
        /// number it saw, forever.</summary>
        private Func<string> Count(string label, Func<FeatureBarCounts, int> select)
        {
            return () => EquippedDot.WithItemCount(_languageStore, label, select(_counts));
        }
    }
}
