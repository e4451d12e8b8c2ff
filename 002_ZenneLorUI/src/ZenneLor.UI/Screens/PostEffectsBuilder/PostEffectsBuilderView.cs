/*
 * Builds and drives a UI Toolkit screen for editing four post-processing effects (color
 * adjustments, bloom, distortion, vignette) next to a sidebar of feature filter buttons. The
 * constructor clones the template, looks up named elements, creates one editor panel per effect,
 * and turns button clicks into public events. Render writes a view state into every control while
 * _suppressEvents is set, so those writes do not come back out as change events. A user edit goes
 * through one of the Emit methods, which reads every control of that effect into a new state
 * object and raises the matching event. Dispose detaches from the layout store and disposes the
 * bindings handed in through AddBinding and the navigation bar.
 */
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Profiles;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.UI.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    /// <summary>
    /// A passive view: it holds no effect state of its own beyond what the controls show, and it
    /// reports every user action outward through events. The owner must call Dispose to undo the
    /// layout store subscription.
    /// </summary>
    public sealed class PostEffectsBuilderView : VisualElement, IDisposable
    {
        /// <summary>
        /// One button per effect, filled in the constructor. The Render, click-wiring and dot loops
        /// all iterate this map, so an effect missing here gets no button, no click event and no
        /// dot.
        /// </summary>
        private readonly Dictionary<PeEffect, Button> _submenuButtons = new Dictionary<PeEffect, Button>();
        private readonly FeatureBarDots            _featureBarDots;
        private readonly Button                    _featureLogo;
        private readonly Button                    _featurePerson;
        private readonly Button                    _featureGear;
        private readonly Button                    _featureLocation;
        private readonly Button                    _featureEnvironment;
        private readonly Button                    _featurePostfx;
        private readonly VisualElement             _featureGroupCharacter;
        private readonly VisualElement             _featureGroupSet;
        private readonly VisualElement             _featureGroupPostfx;
        private readonly VisualElement             _featureDividerLogo;
        private readonly VisualElement             _featureDividerCharacterSet;
        private readonly VisualElement             _featureDividerSetPostfx;
        /// <summary>
        /// Marker elements added to each submenu button. Render shows a marker when its effect is
        /// listed in the state's ActiveEffects.
        /// </summary>
        private readonly Dictionary<PeEffect, VisualElement> _effectDots = new Dictionary<PeEffect, VisualElement>();
        private readonly Label         _headerTitle;
        private readonly Label         _headerLibrary;
        private readonly Label         _editTitle;
        private readonly LayoutStore   _layoutStore;
        /// <summary>
        /// Set by SetCampaignBuildTheme. While true, the library label stays visible whatever the
        /// navigation size.
        /// </summary>
        private bool                   _forceLibraryVisible;
        /// <summary>
        /// Editor panel per effect, registered by NewEditor. Render puts the active class on the
        /// panel whose key equals the state's active effect.
        /// </summary>
        private readonly Dictionary<PeEffect, VisualElement> _editors = new Dictionary<PeEffect, VisualElement>();
        private readonly VisualElement _editContent;
        private readonly Button        _saveBtn;
        private readonly Button        _screenshotBtn;

        private readonly HsvColorPicker               _colorFilterPicker;
        private readonly StepperSliderElement         _colorIntensity, _colorContrast, _colorExposure, _colorSaturation;
        private readonly Toggle                       _colorTonemapping;
        private readonly StepperSliderElement         _bloomIntensity, _bloomThreshold, _bloomScatter, _bloomDirt;
        private readonly HsvColorPicker               _bloomTintPicker;
        private readonly StepperSliderElement         _distortionIntensity, _distortionX, _distortionY, _distortionScale, _distortionBlur;
        private readonly Toggle                       _distortionFollowFace;
        /// <summary>
        /// Rows that hold the distortion X and Y sliders, kept so Render can disable both while
        /// FollowFace is on.
        /// </summary>
        private readonly VisualElement                _distortionXRow, _distortionYRow;
        private readonly StepperSliderElement         _vignetteIntensity, _vignetteSmoothness;
        private readonly Toggle                       _vignetteRounded;
        private readonly HsvColorPicker               _vignetteColorPicker;

        /// <summary>
        /// Raised for the whole body of Render. Every Emit method and every toggle callback returns
        /// early while it is true, so pushing state into the controls does not raise ColorChanged,
        /// BloomChanged and the rest back to the owner.
        /// </summary>
        private bool _suppressEvents;

        public event Action<PeEffect>   EffectSelected;
        public event Action<PeFeature>  FeatureSelected;
        public event Action<ColorAdjustmentsState> ColorChanged;
        public event Action<BloomState>            BloomChanged;
        public event Action<DistortionState>       DistortionChanged;
        public event Action<VignetteState>         VignetteChanged;
        public event Action SaveRequested;
        public event Action ScreenshotRequested;
        public event Action BackRequested;

        /// <summary>
        /// Disposables the view takes ownership of through AddBinding. They are disposed and
        /// cleared in Dispose.
        /// </summary>
        private readonly List<IDisposable> _bindings = new List<IDisposable>();
        private readonly NavigationBarView _navigationBar;
        private readonly HoverTooltip      _tooltip;

        public PostEffectsBuilderView(VisualTreeAsset template, ScreenChromeContext chrome)
        {
            // Must run first: every Q lookup below searches the tree cloned here, and Q returns
            // null for a name the template does not contain.
            template.CloneTree(this);
            style.flexGrow = 1;
            // ScreenChrome and GearLoadIndicator attach themselves to this element and are not
            // kept in a field.
            new ScreenChrome(this, Navigation.ScreenId.PostEffectsBuilder, chrome, showTitle: true);
            _navigationBar = new NavigationBarView(this);
            _tooltip       = new HoverTooltip(this);
            new GearLoadIndicator(this, chrome.GearLoadStore);

            _submenuButtons[PeEffect.Color]      = this.Q<Button>("pe-submenu-color");
            _submenuButtons[PeEffect.Bloom]      = this.Q<Button>("pe-submenu-bloom");
            _submenuButtons[PeEffect.Distortion] = this.Q<Button>("pe-submenu-distortion");
            _submenuButtons[PeEffect.Vignette]   = this.Q<Button>("pe-submenu-vignette");
            // Each submenu button gets its own dot, keyed by the same effect, for Render to
            // toggle.
            foreach (var (effect, button) in _submenuButtons)
                _effectDots[effect] = EquippedDot.AddTo(button);

            this.Q<VisualElement>("pe-feature-sidebar").style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            _featureLogo        = this.Q<Button>("pe-feature-logo");
            _featurePerson      = this.Q<Button>("pe-feature-person");
            _featureGear        = this.Q<Button>("pe-feature-gear");
            _featureLocation    = this.Q<Button>("pe-feature-location");
            _featureEnvironment = this.Q<Button>("pe-feature-environment");
            _featurePostfx      = this.Q<Button>("pe-feature-postfx");
            _featureGroupCharacter = this.Q<VisualElement>("pe-feature-group-character");
            _featureGroupSet       = this.Q<VisualElement>("pe-feature-group-set");
            _featureGroupPostfx    = this.Q<VisualElement>("pe-feature-group-postfx");
            _featureDividerLogo         = this.Q<VisualElement>("pe-feature-divider-logo");
            _featureDividerCharacterSet = this.Q<VisualElement>("pe-feature-divider-character-set");
            _featureDividerSetPostfx    = this.Q<VisualElement>("pe-feature-divider-set-postfx");
            // The logo button is left out, so only these five buttons receive a frame overlay.
            foreach (var button in new[] { _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx })
            {
                // With PickingMode.Ignore the overlay is never the target of pointer events, so
                // clicks on it still reach the button underneath.
                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("feature-frame");
                button.Add(frame);
            }

            _headerTitle   = this.Q<Label>("pe-header-title");
            _headerLibrary = this.Q<Label>("pe-header-library");
            _editTitle     = this.Q<Label>("pe-edit-title");
            _editContent   = this.Q<VisualElement>("pe-edit-content");

            // _headerLibrary must already be looked up before this point, because
            // ApplyLibraryVisibility reads it straight away and again on every Changed event.
            _layoutStore = chrome.LayoutStore;
            _layoutStore.Changed += ApplyLibraryVisibility;
            ApplyLibraryVisibility();
            this.Q<VisualElement>("pe-edit-panel").style.backgroundImage = new StyleBackground(PanelGradient.EditPanel());

            _saveBtn       = this.Q<Button>("pe-preview-proceed");
            _screenshotBtn = this.Q<Button>("pe-preview-screenshot");

            // Each editor block follows the same order: create the panel, add the sliders box, add
            // sliders and toggles, add a Reset button, then add the color picker in its own box.
            // That order sets the order of the children on screen.
            var colorEl     = NewEditor(PeEffect.Color);
            var colorBox    = SlidersBox(colorEl);
            // The low and high bounds are passed to the slider's SetRange. Every slider in a block
            // reports through the same Emit method, which sends the whole effect state and not
            // only the changed value.
            _colorIntensity   = AddSlider(colorBox, "Intensity", -3f, 3f, _ => EmitColor());
            _colorContrast    = AddSlider(colorBox, "Contrast", -100f, 100f, _ => EmitColor());
            _colorExposure    = AddSlider(colorBox, "Exposure", -3f, 3f, _ => EmitColor());
            _colorSaturation  = AddSlider(colorBox, "Saturation", -100f, 100f, _ => EmitColor());
            _colorTonemapping = AddToggle(colorBox, "Tonemapping", _ => EmitColor());
            AddSliderReset(colorBox, ResetColorSliders);
            _colorFilterPicker = new HsvColorPicker { MaxSavedColors = 15, MatchRightColumnHeightToSvBox = true };
            // The picker is given the color from the effect's default state. The Reset button
            // below does not touch the picker's color.
            _colorFilterPicker.DefaultColor = ColorAdjustmentsState.Default.ColorFilter;
            _colorFilterPicker.ColorChanged += _ => EmitColor();
            AddPickerBox(colorEl, _colorFilterPicker);

            var bloomEl     = NewEditor(PeEffect.Bloom);
            var bloomBox    = SlidersBox(bloomEl);
            _bloomIntensity   = AddSlider(bloomBox, "Intensity", 0f, 10f, _ => EmitBloom());
            _bloomThreshold   = AddSlider(bloomBox, "Threshold", 0f, 2f, _ => EmitBloom());
            _bloomScatter     = AddSlider(bloomBox, "Scatter", 0f, 1f, _ => EmitBloom());
            _bloomDirt        = AddSlider(bloomBox, "Dirt Intensity", 0f, 10f, _ => EmitBloom());
            AddSliderReset(bloomBox, ResetBloomSliders);
            _bloomTintPicker = new HsvColorPicker { MaxSavedColors = 15, MatchRightColumnHeightToSvBox = true };
            _bloomTintPicker.DefaultColor = BloomState.Default.Tint;
            _bloomTintPicker.ColorChanged += _ => EmitBloom();
            AddPickerBox(bloomEl, _bloomTintPicker);

            var distortionEl  = NewEditor(PeEffect.Distortion);
            var distortionBox = SlidersBox(distortionEl);
            _distortionIntensity = AddSlider(distortionBox, "Intensity", -1f, 1f, _ => EmitDistortion());
            // X and Y run from 0 to 1 on screen, while the state stores an offset around the
            // center. Render adds 0.5 and EmitDistortion subtracts it, so a stored offset of 0.2
            // shows as 0.7, and a slider at 0.25 is sent as -0.25.
            _distortionX         = AddSlider(distortionBox, "X", 0f, 1f, _ => EmitDistortion());
            _distortionY         = AddSlider(distortionBox, "Y", 0f, 1f, _ => EmitDistortion());
            _distortionFollowFace = AddToggle(distortionBox, "Follow Face", _ => EmitDistortion());
            _distortionScale     = AddSlider(distortionBox, "Scale", 0.01f, 5f, _ => EmitDistortion());
            _distortionBlur      = AddSlider(distortionBox, "Blur", 1f, 300f, _ => EmitDistortion());
            AddSliderReset(distortionBox, ResetDistortionSliders);
            // parent is the row that AddSlider made, so the class goes on the whole Scale row.
            _distortionScale.parent.AddToClassList("pe-edit-row--group-gap");
            _distortionXRow = _distortionX.parent;
            _distortionYRow = _distortionY.parent;

            var vignetteEl  = NewEditor(PeEffect.Vignette);
            var vignetteBox = SlidersBox(vignetteEl);
            _vignetteIntensity  = AddSlider(vignetteBox, "Intensity", 0f, 1f, _ => EmitVignette());
            _vignetteSmoothness = AddSlider(vignetteBox, "Smoothness", 0.01f, 1f, _ => EmitVignette());
            _vignetteRounded    = AddToggle(vignetteBox, "Rounded", _ => EmitVignette());
            AddSliderReset(vignetteBox, ResetVignetteSliders);
            _vignetteColorPicker = new HsvColorPicker { MaxSavedColors = 15, MatchRightColumnHeightToSvBox = true };
            _vignetteColorPicker.DefaultColor = VignetteState.Default.Color;
            _vignetteColorPicker.ColorChanged += _ => EmitVignette();
            AddPickerBox(vignetteEl, _vignetteColorPicker);

            foreach (var (effect, button) in _submenuButtons)
            {
                var captured = effect;
                // Each button's lambda raises EffectSelected with that button's own effect.
                button.clicked += () => EffectSelected?.Invoke(captured);
            }
            // The logo maps to PeFeature.Everything. The other five buttons each map to one
            // feature.
            _featureLogo.clicked        += () => FeatureSelected?.Invoke(PeFeature.Everything);
            _featurePerson.clicked      += () => FeatureSelected?.Invoke(PeFeature.Person);
            _featureGear.clicked        += () => FeatureSelected?.Invoke(PeFeature.Gear);
            _featureLocation.clicked    += () => FeatureSelected?.Invoke(PeFeature.Location);
            _featureEnvironment.clicked += () => FeatureSelected?.Invoke(PeFeature.Environment);
            _featurePostfx.clicked      += () => FeatureSelected?.Invoke(PeFeature.PostFx);
            // Built only after all six buttons are looked up. Render later passes it the
            // per-feature counts from the state.
            _featureBarDots = new FeatureBarDots(_tooltip, _featureLogo, _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx);
            _saveBtn.clicked       += () => SaveRequested?.Invoke();
            _screenshotBtn.clicked += () => ScreenshotRequested?.Invoke();
            _tooltip.Attach(_saveBtn, "Save");
            _tooltip.Attach(_screenshotBtn, "Screenshot");

            this.Q<Button>("pe-back-btn").clicked += () => BackRequested?.Invoke();
        }

        /// <summary>
        /// Shows or hides the sidebar groups, plus each divider that sits between two shown parts.
        /// For example, everything=true, character=false, set=true, postFx=false shows the logo
        /// divider, but neither the character-set nor the set-postfx divider.
        /// </summary>
        public void SetFeatureGroupsVisible(bool everything, bool character, bool set, bool postFx)
        {
            SetDisplayed(_featureLogo,        everything);
            SetDisplayed(_featureGroupCharacter, character);
            SetDisplayed(_featureGroupSet,    set);
            SetDisplayed(_featureGroupPostfx, postFx);
            // The logo divider appears only when the logo and at least one group after it are both
            // shown.
            SetDisplayed(_featureDividerLogo,         everything && (character || set || postFx));
            SetDisplayed(_featureDividerCharacterSet, character && set);
            SetDisplayed(_featureDividerSetPostfx,    set && postFx);
        }

        /// <summary>
        /// Skips null, so a template without one of these elements still works for this call.
        /// </summary>
        private static void SetDisplayed(VisualElement element, bool shown)
        {
            if (element != null)
                element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Toggles the campaign style class and forces the library label on while that class is
        /// set. The visibility is then applied at once rather than waiting for a layout change.
        /// </summary>
        public void SetCampaignBuildTheme(bool on)
        {
            EnableInClassList("builder-campaign-mode", on);
            _forceLibraryVisible = on;
            ApplyLibraryVisibility();
        }

        private void ApplyLibraryVisibility()
        {
            // Visible when forced, or when the primary navigation size is anything other than
            // Small.
            bool visible = _forceLibraryVisible || _layoutStore.PrimaryNavSize != SideNavSize.Small;
            _headerLibrary.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void SetLibraryLabel(string text)
        {
            if (_headerLibrary != null)
                _headerLibrary.text = text;
        }

        public void SetHeaderTitle(string title)
        {
            if (_headerTitle != null)
                _headerTitle.text = title;
        }

        /// <summary>
        /// Pushes a full view state into the screen. Selection classes, the title, the feature dots
        /// and the effect dots come first; the control values come after, inside the suppression
        /// block.
        /// </summary>
        public void Render(PostEffectsBuilderViewState state)
        {
            foreach (var (effect, button) in _submenuButtons)
                button.EnableInClassList("pe-submenu-btn--active", effect == state.ActiveEffect);
            foreach (var (effect, editor) in _editors)
                editor.EnableInClassList("pe-effect-editor--active", effect == state.ActiveEffect);
            _editTitle.text = DisplayName(state.ActiveEffect);
            _featureBarDots.Render(state.FeatureCounts);
            foreach (var (effect, dot) in _effectDots)
                EquippedDot.SetShown(dot, state.ActiveEffects.Contains(effect));

            // The flag is set before the first control write and cleared in finally, so events are
            // not left muted if a setter throws.
            _suppressEvents = true;
            try
            {
                // SetColor is called inside the block, so any ColorChanged the picker raises stops
                // at the flag check in the Emit method.
                _colorFilterPicker.SetColor(state.Color.ColorFilter);
                _colorIntensity.SetValueWithoutNotify(state.Color.Intensity);
                _colorContrast.SetValueWithoutNotify(state.Color.Contrast);
                _colorExposure.SetValueWithoutNotify(state.Color.Exposure);
                _colorSaturation.SetValueWithoutNotify(state.Color.Saturation);
                _colorTonemapping.SetValueWithoutNotify(state.Color.Tonemapping);

                _bloomIntensity.SetValueWithoutNotify(state.Bloom.Intensity);
                _bloomThreshold.SetValueWithoutNotify(state.Bloom.Threshold);
                _bloomTintPicker.SetColor(state.Bloom.Tint);
                _bloomScatter.SetValueWithoutNotify(state.Bloom.Scatter);
                _bloomDirt.SetValueWithoutNotify(state.Bloom.DirtIntensity);

                _distortionIntensity.SetValueWithoutNotify(state.Distortion.Intensity);
                // This is the inverse of the minus 0.5 in EmitDistortion. A stored offset of 0
                // puts the slider at its middle value, 0.5.
                _distortionX.SetValueWithoutNotify(0.5f + state.Distortion.CenterOffsetX);
                _distortionY.SetValueWithoutNotify(0.5f + state.Distortion.CenterOffsetY);
                _distortionScale.SetValueWithoutNotify(state.Distortion.Scale);
                _distortionBlur.SetValueWithoutNotify(state.Distortion.Blur);
                _distortionFollowFace.SetValueWithoutNotify(state.Distortion.FollowFace);
                // X and Y are disabled while FollowFace is on. When the user flips the toggle, the
                // rows change only when the owner calls Render again.
                _distortionXRow.SetEnabled(!state.Distortion.FollowFace);
                _distortionYRow.SetEnabled(!state.Distortion.FollowFace);

                _vignetteIntensity.SetValueWithoutNotify(state.Vignette.Intensity);
                _vignetteSmoothness.SetValueWithoutNotify(state.Vignette.Smoothness);
                _vignetteRounded.SetValueWithoutNotify(state.Vignette.Rounded);
                _vignetteColorPicker.SetColor(state.Vignette.Color);
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>
        /// Creates an empty panel and adds it to _editContent. Its name comes from the enum value
        /// in lower case, so Bloom gives pe-bloom-editor. It also registers the panel in _editors
        /// for Render.
        /// </summary>
        private VisualElement NewEditor(PeEffect effect)
        {
            var editor = new VisualElement { name = $"pe-{effect.ToString().ToLowerInvariant()}-editor" };
            editor.AddToClassList("pe-effect-editor");
            _editContent.Add(editor);
            _editors[effect] = editor;
            return editor;
        }

        private static VisualElement SlidersBox(VisualElement parent)
        {
            var box = new VisualElement();
            box.AddToClassList("pe-sliders-box");
            parent.Add(box);
            return box;
        }

        /// <summary>
        /// The Button constructor binds onReset as the click handler.
        /// </summary>
        private static void AddSliderReset(VisualElement box, Action onReset)
        {
            var reset = new Button(onReset) { text = "Reset" };
            reset.AddToClassList("pe-slider-reset");
            box.Add(reset);
        }

        private static void AddPickerBox(VisualElement parent, VisualElement picker)
        {
            var box = new VisualElement();
            box.AddToClassList("pe-picker-box");
            box.Add(picker);
            parent.Add(box);
        }

        /// <summary>
        /// Wraps a label and a slider in a pe-edit-row and returns the slider. Callers reach that
        /// row through the slider's parent, as the distortion rows do. The handler is subscribed
        /// directly, so the _suppressEvents check takes place inside the Emit method it calls.
        /// </summary>
        private static StepperSliderElement AddSlider(VisualElement parent, string label, float low, float high, Action<float> onChange)
        {
            var row = new VisualElement();
            row.AddToClassList("pe-edit-row");
            var rowLabel = new Label(label);
            rowLabel.AddToClassList("pe-edit-row-label");
            row.Add(rowLabel);
            var slider = new StepperSliderElement();
            slider.SetRange(low, high);
            slider.ValueChanged += onChange;
            row.Add(slider);
            parent.Add(row);
            return slider;
        }

        /// <summary>
        /// This is an instance method, unlike AddSlider, because its callback checks
        /// _suppressEvents itself before forwarding the new value.
        /// </summary>
        private Toggle AddToggle(VisualElement parent, string label, Action<bool> onChange)
        {
            var toggle = new Toggle { label = label };
            toggle.AddToClassList("pe-edit-toggle");
            toggle.RegisterValueChangedCallback(evt =>
            {
                if (_suppressEvents) return;
                onChange(evt.newValue);
            });
            parent.Add(toggle);
            return toggle;
        }

        /// <summary>
        /// Builds the whole color state from the picker and all five controls. Note that
        /// Tonemapping reads the Toggle's lowercase value, while the sliders expose Value.
        /// </summary>
        private void EmitColor()
        {
            if (_suppressEvents) return;
            ColorChanged?.Invoke(new ColorAdjustmentsState
            {
                ColorFilter = _colorFilterPicker.CurrentColor,
                Intensity   = _colorIntensity.Value,
                Contrast    = _colorContrast.Value,
                Exposure    = _colorExposure.Value,
                Saturation  = _colorSaturation.Value,
                Tonemapping = _colorTonemapping.value,
            });
        }

        private void EmitBloom()
        {
            if (_suppressEvents) return;
            BloomChanged?.Invoke(new BloomState
            {
                Intensity      = _bloomIntensity.Value,
                Threshold      = _bloomThreshold.Value,
                Tint           = _bloomTintPicker.CurrentColor,
                Scatter        = _bloomScatter.Value,
                DirtIntensity  = _bloomDirt.Value,
            });
        }

        private void EmitDistortion()
        {
            if (_suppressEvents) return;
            // Converts the 0 to 1 slider positions back into offsets around the center, so X and Y
            // can only send offsets from -0.5 to 0.5.
            DistortionChanged?.Invoke(new DistortionState
            {
                Intensity      = _distortionIntensity.Value,
                CenterOffsetX  = _distortionX.Value - 0.5f,
                CenterOffsetY  = _distortionY.Value - 0.5f,
                Scale          = _distortionScale.Value,
                Blur           = _distortionBlur.Value,
                FollowFace     = _distortionFollowFace.value,
            });
        }

        private void EmitVignette()
        {
            if (_suppressEvents) return;
            VignetteChanged?.Invoke(new VignetteState
            {
                Intensity  = _vignetteIntensity.Value,
                Smoothness = _vignetteSmoothness.Value,
                Rounded    = _vignetteRounded.value,
                Color      = _vignetteColorPicker.CurrentColor,
            });
        }

        /// <summary>
        /// Writes the default values into the sliders and the toggle without notifying, then emits
        /// once. The owner gets a single ColorChanged rather than one per control, and that state
        /// still carries the picker's current color.
        /// </summary>
        private void ResetColorSliders()
        {
            var d = ColorAdjustmentsState.Default;
            _colorIntensity.SetValueWithoutNotify(d.Intensity);
            _colorContrast.SetValueWithoutNotify(d.Contrast);
            _colorExposure.SetValueWithoutNotify(d.Exposure);
            _colorSaturation.SetValueWithoutNotify(d.Saturation);
            _colorTonemapping.SetValueWithoutNotify(d.Tonemapping);
            EmitColor();
        }

        /// <summary>
        /// The bloom tint picker is left as it is. The emitted state combines the default slider
        /// values with the current tint.
        /// </summary>
        private void ResetBloomSliders()
        {
            var d = BloomState.Default;
            _bloomIntensity.SetValueWithoutNotify(d.Intensity);
            _bloomThreshold.SetValueWithoutNotify(d.Threshold);
            _bloomScatter.SetValueWithoutNotify(d.Scatter);
            _bloomDirt.SetValueWithoutNotify(d.DirtIntensity);
            EmitBloom();
        }

        private void ResetDistortionSliders()
        {
            var d = DistortionState.Default;
            _distortionIntensity.SetValueWithoutNotify(d.Intensity);
            // Uses the same plus 0.5 mapping as Render, so the default offsets land at the
            // matching slider positions.
            _distortionX.SetValueWithoutNotify(0.5f + d.CenterOffsetX);
            _distortionY.SetValueWithoutNotify(0.5f + d.CenterOffsetY);
            _distortionScale.SetValueWithoutNotify(d.Scale);
            _distortionBlur.SetValueWithoutNotify(d.Blur);
            _distortionFollowFace.SetValueWithoutNotify(d.FollowFace);
            EmitDistortion();
        }

        /// <summary>
        /// Resets the two sliders and the Rounded toggle, but not the vignette color picker, and
        /// then emits once.
        /// </summary>
        private void ResetVignetteSliders()
        {
            var d = VignetteState.Default;
            _vignetteIntensity.SetValueWithoutNotify(d.Intensity);
            _vignetteSmoothness.SetValueWithoutNotify(d.Smoothness);
            _vignetteRounded.SetValueWithoutNotify(d.Rounded);
            EmitVignette();
        }

        /// <summary>
        /// Gives the title text for the edit panel. Any enum value not listed falls back to its
        /// ToString name.
        /// </summary>
        private static string DisplayName(PeEffect effect) => effect switch
        {
            PeEffect.Color      => "Color",
            PeEffect.Bloom      => "Bloom",
            PeEffect.Distortion => "Distortion",
            PeEffect.Vignette   => "Vignette",
            _                   => effect.ToString(),
        };

        /// <summary>
        /// The view takes ownership: each binding added here is disposed in Dispose.
        /// </summary>
        public void AddBinding(IDisposable binding) => _bindings.Add(binding);

        public void Dispose()
        {
            // Removes the handler that was added in the constructor, so layout changes no longer
            // reach this view.
            _layoutStore.Changed -= ApplyLibraryVisibility;
            foreach (var b in _bindings)
                b.Dispose();
            // Clearing the list means a later Dispose call finds no bindings to dispose again.
            _bindings.Clear();
            _navigationBar.Dispose();
        }
    }
}
