/*
 * Builds the post-effects editing screen on top of a cloned template: chrome, a feature sidebar,
 * one submenu button per effect, and an editor for each of the four effects (color, bloom,
 * distortion, vignette), built in code from sliders, toggles, reset buttons and HSV color pickers.
 * State comes in through Render, which writes every control while _suppressEvents is raised. The
 * toggles and the Emit methods check that flag, so setting controls from state does not echo back
 * as user edits. User edits go out through one Emit method per effect, which reads all of that
 * effect's controls into a fresh state object and raises the matching event. Dispose detaches from
 * the layout store and releases the bindings and navigation bar the view owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Layout;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Localization;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

/// <summary>
/// The element is itself the screen root, because the template is cloned into it. Whoever creates
/// it must call Dispose, or the layout store subscription stays alive.
/// </summary>
public sealed class PostEffectsBuilderView : VisualElement, IDisposable
{
    /// <summary>
    /// Created at the end of the constructor, once every feature button has been looked up. Render
    /// feeds it the per-feature counts from the view state.
    /// </summary>
    readonly FeatureBarDots _featureBarDots;
    readonly Button _featureLogo;
    readonly Button _featurePerson;
    readonly Button _featureGear;
    readonly Button _featureLocation;
    readonly Button _featureEnvironment;
    readonly Button _featurePostfx;
    readonly VisualElement _featureGroupCharacter;
    readonly VisualElement _featureGroupSet;
    readonly VisualElement _featureGroupPostfx;
    readonly VisualElement _featureDividerLogo;
    readonly VisualElement _featureDividerCharacterSet;
    readonly VisualElement _featureDividerSetPostfx;
    readonly Label _headerTitle;
    readonly Label _headerLibrary;
    readonly Label _editTitle;
    readonly LayoutStore _layoutStore;
    /// <summary>
    /// Set only by SetCampaignBuildTheme. While true, the library label stays visible even when the
    /// layout store hides the primary navigation.
    /// </summary>
    bool _forceLibraryVisible;
    readonly VisualElement _editContent;
    readonly Button _saveBtn;
    readonly Button _screenshotBtn;
    readonly HsvColorPicker _colorFilterPicker;
    readonly StepperSliderElement _colorIntensity;
    readonly StepperSliderElement _colorContrast;
    readonly StepperSliderElement _colorExposure;
    readonly StepperSliderElement _colorSaturation;
    readonly Toggle _colorTonemapping;
    readonly StepperSliderElement _bloomIntensity;
    readonly StepperSliderElement _bloomThreshold;
    readonly HsvColorPicker _bloomTintPicker;
    readonly StepperSliderElement _bloomScatter;
    readonly StepperSliderElement _bloomDirt;
    readonly StepperSliderElement _distortionIntensity;
    readonly StepperSliderElement _distortionX;
    readonly StepperSliderElement _distortionY;
    readonly StepperSliderElement _distortionScale;
    readonly StepperSliderElement _distortionBlur;
    readonly Toggle _distortionFollowFace;
    readonly VisualElement _distortionXRow;
    readonly VisualElement _distortionYRow;
    readonly StepperSliderElement _vignetteIntensity;
    readonly StepperSliderElement _vignetteSmoothness;
    readonly Toggle _vignetteRounded;
    readonly HsvColorPicker _vignetteColorPicker;
    /// <summary>
    /// True only inside Render's try block. Toggle callbacks and every Emit method return early
    /// while it is set.
    /// </summary>
    bool _suppressEvents;
    readonly NavigationBarView _navigationBar;
    readonly HoverTooltip _tooltip;
    readonly LanguageStore _languageStore;

    /// <summary>
    /// Outgoing notifications for the screen's owner. The state events carry a complete snapshot of
    /// one effect's controls, not just the value that changed.
    /// </summary>
    public event Action<PeEffect>? EffectSelected;
    public event Action<PeFeature>? FeatureSelected;
    public event Action<ColorAdjustmentsState>? ColorChanged;
    public event Action<BloomState>? BloomChanged;
    public event Action<DistortionState>? DistortionChanged;
    public event Action<VignetteState>? VignetteChanged;
    public event Action? SaveRequested;
    public event Action? ScreenshotRequested;
    public event Action? BackRequested;

    /// <summary>
    /// Keyed by effect so Render can mark the active submenu button and editor by looping. _editors
    /// is filled by NewEditor, and _effectDots by the loop after the submenu lookup.
    /// </summary>
    readonly Dictionary<PeEffect, Button> _submenuButtons = new();
    readonly Dictionary<PeEffect, VisualElement> _effectDots = new();
    readonly Dictionary<PeEffect, VisualElement> _editors = new();
    /// <summary>
    /// Disposables handed over through AddBinding. The view owns them from then on and disposes
    /// them in Dispose.
    /// </summary>
    readonly List<IDisposable> _bindings = new();

    public PostEffectsBuilderView(VisualTreeAsset template, ScreenChromeContext chrome)
    {
        // The template must be cloned into this element before any Q lookup below; a lookup whose
        // name is absent from the template returns null.
        template.CloneTree(this);
        UxmlText.Translate(this, chrome.LanguageStore);
        style.flexGrow = 1;

        _languageStore = chrome.LanguageStore;
        // The ScreenChrome and GearLoadIndicator objects are not kept in fields. Only the
        // navigation bar is stored, because Dispose has to reach it.
        new ScreenChrome(this, ScreenId.PostEffectsBuilder, chrome);
        _navigationBar = new NavigationBarView(this);
        _tooltip = new HoverTooltip(this);
        new GearLoadIndicator(this, chrome.GearLoadStore, chrome.LanguageStore);

        _submenuButtons[PeEffect.Color] = this.Q<Button>("pe-submenu-color");
        _submenuButtons[PeEffect.Bloom] = this.Q<Button>("pe-submenu-bloom");
        _submenuButtons[PeEffect.Distortion] = this.Q<Button>("pe-submenu-distortion");
        _submenuButtons[PeEffect.Vignette] = this.Q<Button>("pe-submenu-vignette");
        // Each submenu button gets a dot; Render shows it only when that effect is in the state's
        // ActiveEffects.
        foreach (var (effect, button) in _submenuButtons)
            _effectDots[effect] = EquippedDot.AddTo(button);

        var featureSidebar = this.Q<VisualElement>("pe-feature-sidebar");
        featureSidebar.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
        _featureLogo = this.Q<Button>("pe-feature-logo");
        _featurePerson = this.Q<Button>("pe-feature-person");
        _featureGear = this.Q<Button>("pe-feature-gear");
        _featureLocation = this.Q<Button>("pe-feature-location");
        _featureEnvironment = this.Q<Button>("pe-feature-environment");
        _featurePostfx = this.Q<Button>("pe-feature-postfx");
        _featureGroupCharacter = this.Q<VisualElement>("pe-feature-group-character");
        _featureGroupSet = this.Q<VisualElement>("pe-feature-group-set");
        _featureGroupPostfx = this.Q<VisualElement>("pe-feature-group-postfx");
        _featureDividerLogo = this.Q<VisualElement>("pe-feature-divider-logo");
        _featureDividerCharacterSet = this.Q<VisualElement>("pe-feature-divider-character-set");
        _featureDividerSetPostfx = this.Q<VisualElement>("pe-feature-divider-set-postfx");
        // The logo button is left out, so only the five feature buttons get a non-pickable frame
        // overlay. Because the overlay ignores picking, clicks pass through it to the button.
        foreach (var feature in new[] { _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx })
        {
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("feature-frame");
            feature.Add(frame);
        }

        _headerTitle = this.Q<Label>("pe-header-title");
        _headerLibrary = this.Q<Label>("pe-header-library");
        _editTitle = this.Q<Label>("pe-edit-title");
        _editContent = this.Q<VisualElement>("pe-edit-content");

        _layoutStore = chrome.LayoutStore;
        // Subscribed here and removed in Dispose. The immediate call sets the label's initial
        // visibility without waiting for a layout change.
        _layoutStore.Changed += ApplyLibraryVisibility;
        ApplyLibraryVisibility();

        var editPanel = this.Q<VisualElement>("pe-edit-panel");
        editPanel.style.backgroundImage = new StyleBackground(PanelGradient.EditPanel());

        _saveBtn = this.Q<Button>("pe-preview-proceed");
        _screenshotBtn = this.Q<Button>("pe-preview-screenshot");

        // Color
        var colorEl = NewEditor(PeEffect.Color);
        // Each editor holds a sliders box followed by a picker box, in that order, and controls
        // appear in the order they are added. Every callback ignores its argument and calls
        // EmitColor, which rereads all color controls.
        var colorBox = SlidersBox(colorEl);
        _colorIntensity = AddSlider(colorBox, _languageStore.Translate("Intensity"), -3f, 3f, _ => EmitColor());
        _colorContrast = AddSlider(colorBox, _languageStore.Translate("Contrast"), -100f, 100f, _ => EmitColor());
        _colorExposure = AddSlider(colorBox, _languageStore.Translate("Exposure"), -3f, 3f, _ => EmitColor());
        _colorSaturation = AddSlider(colorBox, _languageStore.Translate("Saturation"), -100f, 100f, _ => EmitColor());
        _colorTonemapping = AddToggle(colorBox, _languageStore.Translate("Tonemapping"), _ => EmitColor());
        // The reset button is added after the sliders, so it sits at the bottom of the sliders
        // box.
        AddSliderReset(colorBox, ResetColorSliders);
        _colorFilterPicker = new HsvColorPicker { MaxSavedColors = 15, MatchRightColumnHeightToSvBox = true };
        // The defaults give the picker its fallback color; the reset buttons never change the
        // picker.
        _colorFilterPicker.DefaultColor = ColorAdjustmentsState.Default.ColorFilter;
        _colorFilterPicker.ColorChanged += _ => EmitColor();
        AddPickerBox(colorEl, _colorFilterPicker);

        // Bloom
        var bloomEl = NewEditor(PeEffect.Bloom);
        var bloomBox = SlidersBox(bloomEl);
        _bloomIntensity = AddSlider(bloomBox, _languageStore.Translate("Intensity"), 0f, 10f, _ => EmitBloom());
        _bloomThreshold = AddSlider(bloomBox, _languageStore.Translate("Threshold"), 0f, 2f, _ => EmitBloom());
        _bloomScatter = AddSlider(bloomBox, _languageStore.Translate("Scatter"), 0f, 1f, _ => EmitBloom());
        _bloomDirt = AddSlider(bloomBox, _languageStore.Translate("Dirt Intensity"), 0f, 10f, _ => EmitBloom());
        AddSliderReset(bloomBox, ResetBloomSliders);
        _bloomTintPicker = new HsvColorPicker { MaxSavedColors = 15, MatchRightColumnHeightToSvBox = true };
        _bloomTintPicker.DefaultColor = BloomState.Default.Tint;
        _bloomTintPicker.ColorChanged += _ => EmitBloom();
        AddPickerBox(bloomEl, _bloomTintPicker);

        // Distortion
        var distortionEl = NewEditor(PeEffect.Distortion);
        var distortionBox = SlidersBox(distortionEl);
        _distortionIntensity = AddSlider(distortionBox, _languageStore.Translate("Intensity"), -1f, 1f, _ => EmitDistortion());
        // The X and Y labels are not translated. These 0 to 1 sliders show the center offset
        // shifted by 0.5: Render adds 0.5 and EmitDistortion subtracts it, so a stored offset of
        // -0.5 to 0.5 spans the whole slider.
        _distortionX = AddSlider(distortionBox, "X", 0f, 1f, _ => EmitDistortion());
        _distortionY = AddSlider(distortionBox, "Y", 0f, 1f, _ => EmitDistortion());
        _distortionFollowFace = AddToggle(distortionBox, _languageStore.Translate("Follow Face"), _ => EmitDistortion());
        _distortionScale = AddSlider(distortionBox, _languageStore.Translate("Scale"), 0.01f, 5f, _ => EmitDistortion());
        _distortionBlur = AddSlider(distortionBox, _languageStore.Translate("Blur"), 1f, 300f, _ => EmitDistortion());
        AddSliderReset(distortionBox, ResetDistortionSliders);
        // AddSlider places each slider inside its own row, so parent is that row; the gap class
        // separates Scale and Blur from the controls above.
        _distortionScale.parent.AddToClassList("pe-edit-row--group-gap");
        // The X and Y rows are kept so Render can disable them while Follow Face is on.
        _distortionXRow = _distortionX.parent;
        _distortionYRow = _distortionY.parent;

        // Vignette
        var vignetteEl = NewEditor(PeEffect.Vignette);
        var vignetteBox = SlidersBox(vignetteEl);
        _vignetteIntensity = AddSlider(vignetteBox, _languageStore.Translate("Intensity"), 0f, 1f, _ => EmitVignette());
        _vignetteSmoothness = AddSlider(vignetteBox, _languageStore.Translate("Smoothness"), 0.01f, 1f, _ => EmitVignette());
        _vignetteRounded = AddToggle(vignetteBox, _languageStore.Translate("Rounded"), _ => EmitVignette());
        AddSliderReset(vignetteBox, ResetVignetteSliders);
        _vignetteColorPicker = new HsvColorPicker { MaxSavedColors = 15, MatchRightColumnHeightToSvBox = true };
        _vignetteColorPicker.DefaultColor = VignetteState.Default.Color;
        _vignetteColorPicker.ColorChanged += _ => EmitVignette();
        AddPickerBox(vignetteEl, _vignetteColorPicker);

        // A foreach loop variable is fresh on each pass in C#, so each lambda raises the effect
        // belonging to its own button.
        foreach (var (effect, button) in _submenuButtons)
        {
            button.clicked += () => EffectSelected?.Invoke(effect);
        }
        // The logo button stands for the whole set (PeFeature.Everything), while the others each
        // select one feature.
        _featureLogo.clicked += () => FeatureSelected?.Invoke(PeFeature.Everything);
        _featurePerson.clicked += () => FeatureSelected?.Invoke(PeFeature.Person);
        _featureGear.clicked += () => FeatureSelected?.Invoke(PeFeature.Gear);
        _featureLocation.clicked += () => FeatureSelected?.Invoke(PeFeature.Location);
        _featureEnvironment.clicked += () => FeatureSelected?.Invoke(PeFeature.Environment);
        _featurePostfx.clicked += () => FeatureSelected?.Invoke(PeFeature.PostFx);
        _featureBarDots = new FeatureBarDots(_languageStore, _tooltip, _featureLogo, _featurePerson, _featureGear,
            _featureLocation, _featureEnvironment, _featurePostfx);
        _saveBtn.clicked += () => SaveRequested?.Invoke();
        _screenshotBtn.clicked += () => ScreenshotRequested?.Invoke();
        _tooltip.Attach(_saveBtn, _languageStore.Translate("Save"));
        _tooltip.Attach(_screenshotBtn, _languageStore.Translate("Screenshot"));
        // The pickers are built in code after the template text was translated in the first step,
        // so they need their own translation pass.
        UxmlText.Translate(_colorFilterPicker, _languageStore);
        UxmlText.Translate(_bloomTintPicker, _languageStore);
        UxmlText.Translate(_vignetteColorPicker, _languageStore);
        this.Q<Button>("pe-back-btn").clicked += () => BackRequested?.Invoke();
    }

    /// <summary>
    /// Shows a group only when its flag is set. A divider appears only between two visible
    /// neighbours. Example: everything=true, character=false, set=true, postFx=true shows the logo
    /// divider and the set–postfx divider but hides the character–set divider. With set off, no
    /// divider separates character from postFx.
    /// </summary>
    public void SetFeatureGroupsVisible(bool everything, bool character, bool set, bool postFx)
    {
        SetDisplayed(_featureLogo, everything);
        SetDisplayed(_featureGroupCharacter, character);
        SetDisplayed(_featureGroupSet, set);
        SetDisplayed(_featureGroupPostfx, postFx);
        SetDisplayed(_featureDividerLogo, everything && (character || set || postFx));
        SetDisplayed(_featureDividerCharacterSet, character && set);
        SetDisplayed(_featureDividerSetPostfx, set && postFx);
    }

    /// <summary>
    /// Ignores a null element, so a name missing from the template does not throw here.
    /// </summary>
    static void SetDisplayed(VisualElement? element, bool shown)
    {
        if (element is not null)
            element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Campaign mode both toggles the theme class and forces the library label visible, then
    /// reapplies visibility at once.
    /// </summary>
    public void SetCampaignBuildTheme(bool on)
    {
        EnableInClassList("builder-campaign-mode", on);
        _forceLibraryVisible = on;
        ApplyLibraryVisibility();
    }

    void ApplyLibraryVisibility()
    {
        // Example: nav size Hidden and no forced visibility gives show=false; any other nav size,
        // or campaign mode, gives show=true.
        var show = _forceLibraryVisible || _layoutStore.PrimaryNavSize != PrimaryNavSize.Hidden;
        _headerLibrary.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void SetLibraryLabel(string text)
    {
        if (_headerLibrary is not null)
            _headerLibrary.text = text;
    }

    public void SetHeaderTitle(string title)
    {
        if (_headerTitle is not null)
            _headerTitle.text = title;
    }

    /// <summary>
    /// Active classes, title, feature dots and effect dots are updated first, without suppression,
    /// since they raise no change events. Control values are written afterwards under the flag, and
    /// the finally block lowers the flag again even if a setter throws.
    /// </summary>
    public void Render(PostEffectsBuilderViewState state)
    {
        foreach (var (effect, button) in _submenuButtons)
            button.EnableInClassList("pe-submenu-btn--active", effect == state.ActiveEffect);
        foreach (var (effect, editor) in _editors)
            editor.EnableInClassList("pe-effect-editor--active", effect == state.ActiveEffect);
        // DisplayName returns a localizable key, which is translated here on every render.
        _editTitle.text = _languageStore.Translate(DisplayName(state.ActiveEffect));
        _featureBarDots.Render(state.FeatureCounts);
        foreach (var (effect, dot) in _effectDots)
            EquippedDot.SetShown(dot, state.ActiveEffects.Contains(effect));

        _suppressEvents = true;
        try
        {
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
            // Converts the stored center offset to the slider's 0 to 1 scale. Example: an offset
            // of 0.2 puts the slider at 0.7.
            _distortionX.SetValueWithoutNotify(0.5f + state.Distortion.CenterOffsetX);
            _distortionY.SetValueWithoutNotify(0.5f + state.Distortion.CenterOffsetY);
            _distortionScale.SetValueWithoutNotify(state.Distortion.Scale);
            _distortionBlur.SetValueWithoutNotify(state.Distortion.Blur);
            _distortionFollowFace.SetValueWithoutNotify(state.Distortion.FollowFace);
            // While Follow Face is on, the manual X and Y rows are disabled.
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
    /// The element name comes from the enum name in lower case; PeEffect.Bloom gives
    /// "pe-bloom-editor". Editors are appended to the edit content in call order, and a second call
    /// for the same effect would replace its dictionary entry.
    /// </summary>
    VisualElement NewEditor(PeEffect effect)
    {
        var el = new VisualElement { name = $"pe-{effect.ToString().ToLowerInvariant()}-editor" };
        el.AddToClassList("pe-effect-editor");
        _editContent.Add(el);
        _editors[effect] = el;
        return el;
    }

    static VisualElement SlidersBox(VisualElement parent)
    {
        var box = new VisualElement();
        box.AddToClassList("pe-sliders-box");
        parent.Add(box);
        return box;
    }

    /// <summary>
    /// The button calls onReset directly on click. Its label is translated once, when the button is
    /// built.
    /// </summary>
    void AddSliderReset(VisualElement box, Action onReset)
    {
        var reset = new Button(onReset) { text = _languageStore.Translate("Reset") };
        reset.AddToClassList("pe-slider-reset");
        box.Add(reset);
    }

    static void AddPickerBox(VisualElement parent, VisualElement picker)
    {
        var box = new VisualElement();
        box.AddToClassList("pe-picker-box");
        box.Add(picker);
        parent.Add(box);
    }

    /// <summary>
    /// Builds a label-plus-slider row with the given range. The ValueChanged handler here has no
    /// suppression check, so that check is left to the Emit method each caller passes in.
    /// </summary>
    static StepperSliderElement AddSlider(VisualElement parent, string label, float low, float high, Action<float> onChange)
    {
        var row = new VisualElement();
        row.AddToClassList("pe-edit-row");
        var l = new Label(label);
        l.AddToClassList("pe-edit-row-label");
        row.Add(l);
        var slider = new StepperSliderElement();
        slider.SetRange(low, high);
        slider.ValueChanged += v => onChange(v);
        row.Add(slider);
        parent.Add(row);
        return slider;
    }

    /// <summary>
    /// Unlike AddSlider, the suppression check sits in the toggle's own callback, so toggle changes
    /// made during Render never reach onChange.
    /// </summary>
    Toggle AddToggle(VisualElement parent, string label, Action<bool> onChange)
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
    /// Reads every color control, the picker included, so one slider move sends the complete color
    /// state.
    /// </summary>
    void EmitColor()
    {
        if (_suppressEvents) return;
        ColorChanged?.Invoke(new ColorAdjustmentsState
        {
            ColorFilter = _colorFilterPicker.CurrentColor,
            Intensity = _colorIntensity.Value,
            Contrast = _colorContrast.Value,
            Exposure = _colorExposure.Value,
            Saturation = _colorSaturation.Value,
            Tonemapping = _colorTonemapping.value,
        });
    }

    /// <summary>
    /// Same pattern as EmitColor, reading the four bloom sliders and the tint picker.
    /// </summary>
    void EmitBloom()
    {
        if (_suppressEvents) return;
        BloomChanged?.Invoke(new BloomState
        {
            Intensity = _bloomIntensity.Value,
            Threshold = _bloomThreshold.Value,
            Tint = _bloomTintPicker.CurrentColor,
            Scatter = _bloomScatter.Value,
            DirtIntensity = _bloomDirt.Value,
        });
    }

    /// <summary>
    /// Converts the sliders back to a centered offset. Example: X at 0.75 gives CenterOffsetX 0.25,
    /// and Y at 0 gives -0.5.
    /// </summary>
    void EmitDistortion()
    {
        if (_suppressEvents) return;
        DistortionChanged?.Invoke(new DistortionState
        {
            Intensity = _distortionIntensity.Value,
            CenterOffsetX = _distortionX.Value - 0.5f,
            CenterOffsetY = _distortionY.Value - 0.5f,
            Scale = _distortionScale.Value,
            Blur = _distortionBlur.Value,
            FollowFace = _distortionFollowFace.value,
        });
    }

    /// <summary>
    /// Builds the vignette state from both sliders, the Rounded toggle and the picker color.
    /// </summary>
    void EmitVignette()
    {
        if (_suppressEvents) return;
        VignetteChanged?.Invoke(new VignetteState
        {
            Intensity = _vignetteIntensity.Value,
            Smoothness = _vignetteSmoothness.Value,
            Rounded = _vignetteRounded.value,
            Color = _vignetteColorPicker.CurrentColor,
        });
    }

    /// <summary>
    /// Sets every slider and the toggle silently, then emits once, so listeners get a single event
    /// instead of one per control. The color filter picker keeps its current color, which goes into
    /// the emitted state.
    /// </summary>
    void ResetColorSliders()
    {
        var defaults = ColorAdjustmentsState.Default;
        _colorIntensity.SetValueWithoutNotify(defaults.Intensity);
        _colorContrast.SetValueWithoutNotify(defaults.Contrast);
        _colorExposure.SetValueWithoutNotify(defaults.Exposure);
        _colorSaturation.SetValueWithoutNotify(defaults.Saturation);
        _colorTonemapping.SetValueWithoutNotify(defaults.Tonemapping);
        EmitColor();
    }

    /// <summary>
    /// Same as the color reset, leaving the tint picker unchanged.
    /// </summary>
    void ResetBloomSliders()
    {
        var defaults = BloomState.Default;
        _bloomIntensity.SetValueWithoutNotify(defaults.Intensity);
        _bloomThreshold.SetValueWithoutNotify(defaults.Threshold);
        _bloomScatter.SetValueWithoutNotify(defaults.Scatter);
        _bloomDirt.SetValueWithoutNotify(defaults.DirtIntensity);
        EmitBloom();
    }

    /// <summary>
    /// Restores the center sliders on the same shifted scale Render uses, and also restores the
    /// Follow Face toggle, before emitting once.
    /// </summary>
    void ResetDistortionSliders()
    {
        var defaults = DistortionState.Default;
        _distortionIntensity.SetValueWithoutNotify(defaults.Intensity);
        _distortionX.SetValueWithoutNotify(0.5f + defaults.CenterOffsetX);
        _distortionY.SetValueWithoutNotify(0.5f + defaults.CenterOffsetY);
        _distortionScale.SetValueWithoutNotify(defaults.Scale);
        _distortionBlur.SetValueWithoutNotify(defaults.Blur);
        _distortionFollowFace.SetValueWithoutNotify(defaults.FollowFace);
        EmitDistortion();
    }

    /// <summary>
    /// Restores both sliders and the Rounded toggle; the vignette color picker keeps its current
    /// value.
    /// </summary>
    void ResetVignetteSliders()
    {
        var defaults = VignetteState.Default;
        _vignetteIntensity.SetValueWithoutNotify(defaults.Intensity);
        _vignetteSmoothness.SetValueWithoutNotify(defaults.Smoothness);
        _vignetteRounded.SetValueWithoutNotify(defaults.Rounded);
        EmitVignette();
    }

    /// <summary>
    /// Maps each known effect to a localizable key. Any other value falls back to its enum name,
    /// which is still passed to Translate in Render.
    /// </summary>
    static string DisplayName(PeEffect effect) => effect switch
    {
        PeEffect.Color => Localizable.Text(nameof(PeEffect.Color)),
        PeEffect.Bloom => Localizable.Text(nameof(PeEffect.Bloom)),
        PeEffect.Distortion => Localizable.Text(nameof(PeEffect.Distortion)),
        PeEffect.Vignette => Localizable.Text(nameof(PeEffect.Vignette)),
        _ => effect.ToString(),
    };

    /// <summary>
    /// The view takes over the binding and disposes it in Dispose.
    /// </summary>
    public void AddBinding(IDisposable binding) => _bindings.Add(binding);

    /// <summary>
    /// Removes the layout subscription first, so a layout change can no longer reach this view. It
    /// then disposes and clears the bindings, so a second call finds none left, and disposes the
    /// navigation bar.
    /// </summary>
    public void Dispose()
    {
        _layoutStore.Changed -= ApplyLibraryVisibility;
        foreach (var binding in _bindings)
            binding.Dispose();
        _bindings.Clear();
        _navigationBar.Dispose();
    }
}
