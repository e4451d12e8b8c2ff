/*
 * Builds a UI Toolkit colour picker that keeps its colour as hue, saturation, value and alpha
 * floats in the 0–1 range and derives RGB from them when needed. Pointer drags on the box and
 * strips, typed hex or percent text, the Reset button and saved-swatch clicks all pass through
 * SetHsva. SetHsva clamps the values, redraws the textures that depend on them, moves the thumbs,
 * rewrites the text fields and, for user edits, raises ColorChanged. SetColor and LoadColor take
 * the same path with events off, so a caller setting a colour is not notified of its own change.
 * Thumb positions need resolved sizes, so they are refreshed again whenever the box or a strip is
 * laid out.
 */
#nullable enable
using System;
using VelvoVo.ZenneLor.Contracts.Equipment;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// HSV colour picker with a saturation/value box, hue and alpha strips,
    /// hex and alpha text fields, a reset button and a row of saved colours.
    ///
    /// Layout:
    ///
    ///   SV column:    saturation (horizontal) / brightness (vertical) box + crosshair thumb,
    ///                 Reset button below
    ///   Right column: Hue strip   0–360° coloured strip + draggable thumb
    ///                 Alpha strip checkerboard-backed alpha strip + thumb
    ///                 # A2B3C4 | 80 %
    ///                 Saved colors: + Add, swatch row
    /// </summary>
    public sealed class HsvColorPicker : VisualElement
    {
        // ── Child elements ────────────────────────────────────────────────────
        private readonly VisualElement _svBox;
        /// <summary>
        /// Kept as a field so the SV box geometry callback can set its height to the box side when
        /// MatchRightColumnHeightToSvBox is true.
        /// </summary>
        private readonly VisualElement _rightCol;
        private readonly VisualElement _svThumb;
        private readonly VisualElement _hueTrack;
        private readonly VisualElement _hueThumb;
        private readonly VisualElement _alphaTrack;
        private readonly VisualElement _alphaThumb;
        /// <summary>
        /// Despite its name, this is the Reset button, which restores _defaultColor.
        /// </summary>
        private readonly Button _swatch;
        /// <summary>
        /// Shows six hex digits without the '#', which is a separate label. A maxLength of 8 still
        /// admits a pasted '#' and surrounding spaces, which TryParseHex strips.
        /// </summary>
        private readonly TextField _hexField;
        /// <summary>
        /// Holds alpha as a whole percent, so 0.8 shows as 80.
        /// </summary>
        private readonly TextField _alphaField;

        // Pre-computed track textures
        private Texture2D? _hueTexture;
        /// <summary>
        /// Redrawn whenever the hue changes, because each pixel is the current hue at one
        /// saturation and value.
        /// </summary>
        private Texture2D? _svTexture;
        /// <summary>
        /// Depends on hue, saturation and value, so it is redrawn on every state change.
        /// </summary>
        private Texture2D? _alphaTexture;

        // ── State ─────────────────────────────────────────────────────────────
        private float _hue;
        private float _saturation = 1f;
        private float _value = 1f;
        private float _alpha = 1f;
        /// <summary>
        /// True while RefreshFields writes the text fields, so handlers that react to field input
        /// ignore those writes instead of feeding them back into SetHsva.
        /// </summary>
        private bool _suppressEvents;
        private VisualElement _savedSwatchRow = null!;
        private Button? _defaultSwatch;

        /// <summary>
        /// User-saved colours in insertion order. Once MaxSavedColors is reached, the oldest is
        /// dropped first.
        /// </summary>
        private readonly System.Collections.Generic.List<Rgba> _savedColors = new();
        /// <summary>
        /// Matches _savedColors index for index and is rebuilt with it, so RefreshSwatch can
        /// repaint the button of the swatch being edited.
        /// </summary>
        private readonly System.Collections.Generic.List<Button> _userSwatchButtons = new();
        private Rgba _defaultColor            = new Rgba(1f, 1f, 1f, 1f);
        /// <summary>
        /// Index in _savedColors of the swatch being edited, or -1 for none. While it is set, every
        /// fired change overwrites that saved colour.
        /// </summary>
        private int  _editingColorIndex       = -1;

        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>Maximum number of custom color swatches. Default 10.</summary>
        public int MaxSavedColors { get; set; } = 10;

        /// <summary>
        /// Raised after user edits, Reset and swatch clicks, but not by SetColor or LoadColor.
        /// </summary>
        public event Action<Rgba>? ColorChanged;

        /// <summary>The colour restored by the Reset button.</summary>
        public Rgba DefaultColor
        {
            get => _defaultColor;
            set => _defaultColor = value;
        }

        /// <summary>When true, the right column height is kept equal to the SV box side length.</summary>
        public bool MatchRightColumnHeightToSvBox { get; set; }

        public HsvColorPicker()
        {
            // The element tree is built first, then the textures are drawn, then input is wired.
            // The text fields are filled here, but the thumbs wait for layout because resolved
            // sizes are still zero.
            AddToClassList("garvolin-hsv-picker");

            // ── SV Box ────────────────────────────────────────────────────────
            _svBox    = new VisualElement { name = "garvolin-hsv-sv-box" };
            _svBox.AddToClassList("garvolin-hsv-sv-box");
            // height is set to match width after layout (geometry changed callback)

            _svThumb  = new VisualElement { name = "garvolin-hsv-sv-thumb" }; // thumb: small control dot on SV box
            _svThumb.AddToClassList("garvolin-hsv-sv-thumb");
            // Ignoring picks lets a press on the thumb reach the SV box, whose handlers do the
            // dragging.
            _svThumb.pickingMode = PickingMode.Ignore;
            _svBox.Add(_svThumb);

            // ── Hue Track ─────────────────────────────────────────────────────
            _hueTrack = new VisualElement { name = "garvolin-hsv-hue-track" };
            _hueTrack.AddToClassList("garvolin-hsv-track");
            _hueTrack.AddToClassList("garvolin-hsv-track--hue");
            _hueThumb = new VisualElement { name = "garvolin-hsv-hue-thumb" };
            _hueThumb.AddToClassList("garvolin-hsv-thumb-1d");
            _hueThumb.pickingMode = PickingMode.Ignore;
            _hueTrack.Add(_hueThumb);

            // ── Alpha Track ───────────────────────────────────────────────────
            _alphaTrack = new VisualElement { name = "garvolin-hsv-alpha-track" };
            _alphaTrack.AddToClassList("garvolin-hsv-track");
            _alphaTrack.AddToClassList("garvolin-hsv-track--alpha");
            _alphaThumb = new VisualElement { name = "garvolin-hsv-alpha-thumb" };
            _alphaThumb.AddToClassList("garvolin-hsv-thumb-1d");
            _alphaThumb.pickingMode = PickingMode.Ignore;
            _alphaTrack.Add(_alphaThumb);

            // ── Text fields ───────────────────────────────────────────────────
            var fields = new VisualElement();
            fields.AddToClassList("garvolin-hsv-fields");

            var hexIndicator = new VisualElement();
            hexIndicator.AddToClassList("garvolin-hsv-field");
            hexIndicator.AddToClassList("garvolin-hsv-field--hex");
            var hexPrefix = new Label("#") { pickingMode = PickingMode.Ignore };
            hexPrefix.AddToClassList("garvolin-hsv-field-prefix");
            _hexField = new TextField { name = "garvolin-hsv-hex", maxLength = 8 };
            _hexField.AddToClassList("garvolin-hsv-field-input");
            hexIndicator.Add(hexPrefix);
            hexIndicator.Add(_hexField);

            var alphaIndicator = new VisualElement();
            alphaIndicator.AddToClassList("garvolin-hsv-field");
            alphaIndicator.AddToClassList("garvolin-hsv-field--alpha");
            _alphaField = new TextField { name = "garvolin-hsv-alpha",  maxLength = 4 };
            _alphaField.AddToClassList("garvolin-hsv-field-input");
            var alphaSuffix = new Label("%") { pickingMode = PickingMode.Ignore };
            alphaSuffix.AddToClassList("garvolin-hsv-field-suffix");
            alphaIndicator.Add(_alphaField);
            alphaIndicator.Add(alphaSuffix);

            fields.Add(hexIndicator);
            fields.Add(alphaIndicator);

            // ── Reset button ───────────────────────────────────────────────────
            _swatch = new Button { name = "garvolin-hsv-reset-btn" };
            _swatch.text = "Reset";
            _swatch.AddToClassList("garvolin-hsv-reset-btn");
            // SetColor never raises events, so the default colour is announced here explicitly.
            // This happens even when SetColor returned early because the colour already matched.
            _swatch.clicked += () =>
            {
                SetColor(_defaultColor);
                ColorChanged?.Invoke(_defaultColor);
            };

            var svCol = new VisualElement();
            svCol.AddToClassList("garvolin-hsv-sv-col");
            svCol.Add(_svBox);
            svCol.Add(_swatch);

            _rightCol = new VisualElement();
            _rightCol.AddToClassList("garvolin-hsv-right-col");
            _rightCol.Add(_hueTrack);
            _rightCol.Add(_alphaTrack);
            _rightCol.Add(fields);

            Add(svCol);

            // ── Saved colours ─────────────────────────────────────────────────
            var savedHeader = new VisualElement();
            savedHeader.AddToClassList("garvolin-hsv-saved-header");

            var savedLabel = new Label("Saved colors:");
            savedLabel.AddToClassList("garvolin-hsv-saved-label");

            var addButton = new Button(OnAddSavedColor) { text = "+ Add" };
            addButton.AddToClassList("garvolin-hsv-saved-add-btn");

            savedHeader.Add(savedLabel);
            savedHeader.Add(addButton);

            _savedSwatchRow = new VisualElement();
            _savedSwatchRow.AddToClassList("garvolin-hsv-saved-row");

            _rightCol.Add(savedHeader);
            _rightCol.Add(_savedSwatchRow);

            Add(_rightCol);

            // ── Build textures ────────────────────────────────────────────────
            BuildHueTexture();
            RebuildSvTexture();
            RebuildAlphaTexture();
            ApplySvBackground();
            ApplyHueBackground();
            ApplyAlphaBackground();

            // ── Pointer events ────────────────────────────────────────────────
            WireSvBox();
            // Each strip maps the pointer's horizontal fraction to one component and keeps the
            // other three. For example, a press at 25% of the hue strip sets hue 0.25 (90°).
            WireTrack(_hueTrack,   x => SetHsva(x,         _saturation, _value, _alpha, fire: true));
            WireTrack(_alphaTrack, x => SetHsva(_hue,     _saturation, _value, x,      fire: true));

            // ── Text field events ─────────────────────────────────────────────
            _hexField.RegisterCallback<BlurEvent>(_ => ApplyHexInput());
            _hexField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                    ApplyHexInput();
            });
            _alphaField.RegisterCallback<BlurEvent>(_ => ApplyAlphaInput());
            _alphaField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                    ApplyAlphaInput();
            });
            // Unlike hex, alpha is also applied on every edit: typing '5' then '50' sets alpha
            // 0.05 then 0.5. Text that does not parse, such as an empty field, is ignored here and
            // reset on blur or Enter.
            _alphaField.RegisterValueChangedCallback(evt =>
            {
                if (_suppressEvents) return;
                if (float.TryParse(evt.newValue,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var raw))
                {
                    // Out-of-range input is clamped, so '150' gives full opacity and '-20' gives
                    // zero.
                    var a = Mathf.Clamp01(raw / 100f);
                    SetHsva(_hue, _saturation, _value, a, fire: true);
                }
            });

            // ── Initial layout ────────────────────────────────────────────────
            _svBox.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Setting height to width keeps the box square. The height change raises this
                // event again, but with the same width the second pass changes nothing.
                var w = _svBox.resolvedStyle.width;
                if (w > 0f)
                {
                    _svBox.style.height = w;
                    if (MatchRightColumnHeightToSvBox)
                        _rightCol.style.height = w;
                }
                // Runs even when the width is zero, because RefreshThumbs skips any part that has
                // no size yet.
                RefreshThumbs();
            });

            // The strip thumbs are placed from the strip widths, which are unknown until layout.
            _hueTrack.RegisterCallback<GeometryChangedEvent>(_ => RefreshThumbs());
            _alphaTrack.RegisterCallback<GeometryChangedEvent>(_ => RefreshThumbs());

            RefreshFields();
            RefreshSwatch();
            RebuildSavedSwatches();
        }

        // ── Public API ────────────────────────────────────────────────────────

        public void LoadColor(Rgba defaultColor, Rgba currentColor)
        {
            // Clearing the editing index detaches the picker from any selected swatch, so later
            // edits do not overwrite it, and the rebuild removes its highlight. The saved colours
            // themselves are kept.
            _defaultColor         = defaultColor;
            _editingColorIndex    = -1;
            SetColor(currentColor);
            RebuildSavedSwatches();
        }

        /// <summary>
        /// Compares against the RGB rebuilt from the current HSV rather than the stored hue. A grey
        /// equal to the current colour therefore keeps the current hue instead of snapping to hue
        /// 0.
        /// </summary>
        public void SetColor(Rgba color)
        {
            // Check whether color is actually different before re-converting
            HsvToRgb(_hue, _saturation, _value,
                     out var cr, out var cg, out var cb);
            // A matching colour returns without refreshing anything. Any other colour is converted
            // and applied with fire false, so ColorChanged is not raised and no saved swatch is
            // written.
            if (Mathf.Approximately(cr, color.R) &&
                Mathf.Approximately(cg, color.G) &&
                Mathf.Approximately(cb, color.B) &&
                Mathf.Approximately(_alpha, color.A))
                return;

            // For greys, RGBToHSV yields hue 0 and saturation 0, so the hue thumb moves to red.
            RgbToHsv(color.R, color.G, color.B, out var h, out var s, out var v);
            SetHsva(h, s, v, color.A, fire: false);
        }

        /// <summary>
        /// Rebuilt from HSV on every read, so after the round trip the RGB may differ slightly from
        /// what was passed to SetColor.
        /// </summary>
        public Rgba CurrentColor
        {
            get
            {
                HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
                return new Rgba(r, g, b, _alpha);
            }
        }

        // ── Internal state setter ─────────────────────────────────────────────

        private void SetHsva(float h, float s, float v, float a, bool fire)
        {
            // Measured against the raw argument, before clamping.
            var hueChanged = !Mathf.Approximately(_hue, h);

            _hue        = Mathf.Clamp01(h);
            _saturation = Mathf.Clamp01(s);
            _value      = Mathf.Clamp01(v);
            _alpha      = Mathf.Clamp01(a);

            // The SV box depends only on hue, so its 128×128 redraw is skipped when only
            // saturation, value or alpha move. The alpha strip blends toward the full current
            // colour, so it is redrawn on every call.
            if (hueChanged) { RebuildSvTexture(); ApplySvBackground(); }
            RebuildAlphaTexture();
            ApplyAlphaBackground();
            RefreshThumbs();
            RefreshFields();
            RefreshSwatch();

            // Only fired edits write back to the selected saved colour. The range check keeps an
            // out-of-range index from writing.
            if (fire && _editingColorIndex >= 0 && _editingColorIndex < _savedColors.Count)
                _savedColors[_editingColorIndex] = CurrentColor;

            // _suppressEvents is true only inside RefreshFields, so this blocks events only for
            // changes that arrive while the fields are being written.
            if (fire && !_suppressEvents)
                ColorChanged?.Invoke(CurrentColor);
        }

        // ── Texture builders ──────────────────────────────────────────────────

        private void BuildHueTexture()
        {
            // Created once and reused. Column i holds hue i/359 at full saturation and value, so
            // columns 0 and 359 are both red.
            _hueTexture ??= new Texture2D(360, 1, TextureFormat.RGBA32, false)
            {
                wrapMode   = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[360];
            for (var i = 0; i < 360; i++)
            {
                // Multiplying by 255 and truncating maps 1.0 to 255 and 0.5 to 127.
                HsvToRgb(i / 359f, 1f, 1f, out var r, out var g, out var b);
                pixels[i] = new Color32(
                    (byte)(r * 255), (byte)(g * 255), (byte)(b * 255), 255);
            }
            _hueTexture.SetPixels32(pixels);
            _hueTexture.Apply(updateMipmaps: false);
        }

        private void RebuildSvTexture()
        {
            _svTexture ??= new Texture2D(128, 128, TextureFormat.RGBA32, false)
            {
                wrapMode   = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[128 * 128];
            for (var y = 0; y < 128; y++)
            {
                // Row 0 is the bottom of a Unity texture, so value rises upward, which matches the
                // thumb's top = (1 − value) × height. Saturation rises from left to right.
                var v = y / 127f;
                for (var x = 0; x < 128; x++)
                {
                    var s = x / 127f;
                    HsvToRgb(_hue, s, v, out var r, out var g, out var b);
                    pixels[y * 128 + x] = new Color32(
                        (byte)(r * 255), (byte)(g * 255), (byte)(b * 255), 255);
                }
            }
            _svTexture.SetPixels32(pixels);
            _svTexture.Apply(updateMipmaps: false);
        }

        private void RebuildAlphaTexture()
        {
            _alphaTexture ??= new Texture2D(256, 16, TextureFormat.RGBA32, false)
            {
                wrapMode   = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };

            // The opaque current colour is blended over the checkerboard, so the strip's right end
            // shows the colour itself.
            HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);

            var pixels = new Color32[256 * 16];
            for (var y = 0; y < 16; y++)
            {
                for (var x = 0; x < 256; x++)
                {
                    var a = x / 255f;
                    // 8 px checkerboard of light/mid-grey squares, blended with the current colour by alpha
                    var bgN = ((x / 8 + y / 8) & 1) == 0 ? 0.85f : 0.60f; // light and mid backdrop greys
                    pixels[y * 256 + x] = new Color32(
                        (byte)((bgN * (1f - a) + r * a) * 255),
                        (byte)((bgN * (1f - a) + g * a) * 255),
                        (byte)((bgN * (1f - a) + b * a) * 255),
                        255);
                }
            }
            _alphaTexture.SetPixels32(pixels);
            _alphaTexture.Apply(updateMipmaps: false);
        }

        /// <summary>
        /// Called again after each SV redraw in SetHsva. The same Texture2D instance is reused
        /// every time.
        /// </summary>
        private void ApplySvBackground()
            => _svBox.style.backgroundImage = new StyleBackground(_svTexture);

        private void ApplyHueBackground()
            => _hueTrack.style.backgroundImage = new StyleBackground(_hueTexture);

        private void ApplyAlphaBackground()
            => _alphaTrack.style.backgroundImage = new StyleBackground(_alphaTexture);

        // ── Pointer wiring ────────────────────────────────────────────────────

        private void WireSvBox()
        {
            // Only the primary button starts a drag. Capturing the pointer keeps move events
            // arriving after the cursor leaves the box, and updating at the press point lets a
            // plain click pick a colour.
            _svBox.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                _svBox.CapturePointer(evt.pointerId);
                UpdateSv(evt.localPosition);
                evt.StopPropagation();
            });
            _svBox.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // Moves are ignored unless this box holds the capture, so hovering changes
                // nothing.
                if (!_svBox.HasPointerCapture(evt.pointerId)) return;
                UpdateSv(evt.localPosition);
            });
            _svBox.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_svBox.HasPointerCapture(evt.pointerId))
                    _svBox.ReleasePointer(evt.pointerId);
            });
        }

        /// <summary>
        /// Static so both strips share one implementation; the setter decides which component the
        /// fraction feeds.
        /// </summary>
        private static void WireTrack(VisualElement track, Action<float> setNormalised)
        {
            track.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                track.CapturePointer(evt.pointerId);
                ApplyTrackX(track, evt.localPosition, setNormalised);
                evt.StopPropagation();
            });
            track.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!track.HasPointerCapture(evt.pointerId)) return;
                ApplyTrackX(track, evt.localPosition, setNormalised);
            });
            track.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (track.HasPointerCapture(evt.pointerId))
                    track.ReleasePointer(evt.pointerId);
            });
        }

        private static void ApplyTrackX(VisualElement track, Vector2 local,
            Action<float> setNormalised)
        {
            // Input is skipped before layout, when the width is still zero. During a captured
            // drag, positions outside the strip clamp to 0 or 1.
            var w = track.resolvedStyle.width;
            if (w <= 0f) return;
            setNormalised(Mathf.Clamp01(local.x / w));
        }

        // ── UI refresh ────────────────────────────────────────────────────────

        private void RefreshThumbs()
        {
            // SV thumb
            var svW = _svBox.resolvedStyle.width;
            var svH = _svBox.resolvedStyle.height;
            if (svW > 0 && svH > 0)
            {
                // The offsets centre the 12 px thumb on the point. This thumb is not clamped, so
                // at the edges it overhangs the box by half its size. Example: on a 200 px box,
                // saturation 0.5 and value 0.75 give left 94 and top 44.
                _svThumb.style.left = _saturation * svW - 6f;        // 6f = half of 12px thumb
                _svThumb.style.top  = (1f - _value) * svH    - 6f;
            }

            // Hue thumb
            var hW = _hueTrack.resolvedStyle.width;
            if (hW > 0)
                _hueThumb.style.left = Mathf.Clamp(_hue * hW - 6f, 0f, hW - 12f);

            // Alpha thumb
            var aW = _alphaTrack.resolvedStyle.width;
            if (aW > 0)
                _alphaThumb.style.left = Mathf.Clamp(_alpha * aW - 6f, 0f, aW - 12f);
        }

        private void RefreshFields()
        {
            // Set around the writes so that ApplyHexInput, ApplyAlphaInput and the alpha change
            // callback skip anything raised meanwhile. The finally block clears it even if a write
            // throws.
            _suppressEvents = true;
            try
            {
                HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
                // Channels are truncated rather than rounded, so 0.999 becomes FE.
                _hexField.SetValueWithoutNotify(
                    $"{(int)(r * 255f):X2}{(int)(g * 255f):X2}{(int)(b * 255f):X2}");
                // Alpha is rounded to a whole percent, so 0.806 shows as 81.
                _alphaField.SetValueWithoutNotify(
                    $"{(int)Mathf.Round(_alpha * 100f)}");
            }
            finally { _suppressEvents = false; }
        }

        private void RefreshSwatch()
        {
            // Repaints the edited saved swatch's button, so it follows the colour live between
            // rebuilds.
            HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);

            var currentColor = new Color(r, g, b, _alpha);

            if (_defaultSwatch != null)
                _defaultSwatch.style.backgroundColor = currentColor;

            if (_editingColorIndex >= 0 && _editingColorIndex < _userSwatchButtons.Count)
                _userSwatchButtons[_editingColorIndex].style.backgroundColor = currentColor;
        }

        // ── Text input handlers ───────────────────────────────────────────────

        private void ApplyHexInput()
        {
            // Hex changes keep the current alpha, because six digits carry no alpha.
            if (_suppressEvents) return;
            if (TryParseHex(_hexField.value, out var r, out var g, out var b))
            {
                RgbToHsv(r, g, b, out var h, out var s, out var v);
                SetHsva(h, s, v, _alpha, fire: true);
            }
            else
            {
                RefreshFields(); // restore to valid state
            }
        }

        private void ApplyAlphaInput()
        {
            if (_suppressEvents) return;
            if (float.TryParse(_alphaField.value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var raw))
            {
                // Uses the same percent mapping as the change callback: "40" gives 0.4.
                SetHsva(_hue, _saturation, _value, Mathf.Clamp01(raw / 100f), fire: true);
            }
            else
            {
                // Text that does not parse is replaced with the current alpha percent.
                RefreshFields();
            }
        }

        // ── Colour math ───────────────────────────────────────────────────────

        private static bool TryParseHex(string raw,
            out float r, out float g, out float b)
        {
            // The outputs are zeroed first because out parameters must be assigned on every return
            // path.
            r = g = b = 0f;
            if (string.IsNullOrEmpty(raw)) return false;
            var hex = raw.Trim();
            // Accepts text with or without a leading '#', after trimming spaces. Only exactly six
            // hex digits pass, so three- and eight-digit forms are refused. Example: 'A2B3C4'
            // gives red 162/255 ≈ 0.635.
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length != 6) return false;
            if (!byte.TryParse(hex.Substring(0, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    null, out var rb)) return false;
            if (!byte.TryParse(hex.Substring(2, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    null, out var gb)) return false;
            if (!byte.TryParse(hex.Substring(4, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    null, out var bb)) return false;
            r = rb / 255f;
            g = gb / 255f;
            b = bb / 255f;
            return true;
        }

        private static void HsvToRgb(float h, float s, float v,
            out float r, out float g, out float b)
        {
            // Repeat wraps the hue into [0, 1), so hue 1 becomes 0, which is the same red.
            var c = Color.HSVToRGB(
                Mathf.Repeat(h, 1f), Mathf.Clamp01(s), Mathf.Clamp01(v));
            r = c.r; g = c.g; b = c.b;
        }

        private static void RgbToHsv(float r, float g, float b,
            out float h, out float s, out float v)
        {
            Color.RGBToHSV(new Color(r, g, b), out h, out s, out v);
        }

        // ── Saved colour swatches ─────────────────────────────────────────────

        private void OnAddSavedColor()
        {
            // When the list is full, the oldest colour is dropped, the new one is appended, and
            // the editing index shifts down to keep pointing at the same colour. Example: with max
            // 10 and editing 3, the index becomes 2. If the edited swatch was the one dropped, the
            // index becomes -1.
            if (_savedColors.Count >= MaxSavedColors)
            {
                _savedColors.RemoveAt(0);
                _savedColors.Add(CurrentColor);
                if (_editingColorIndex >= 0)
                    _editingColorIndex--;
            }
            else
            {
                _savedColors.Add(CurrentColor);
            }
            RebuildSavedSwatches();
        }

        private void RebuildSavedSwatches()
        {
            // Recreates every button from _savedColors, so button indices always match list
            // indices, and marks the edited one with the selected class.
            _savedSwatchRow.Clear();
            _userSwatchButtons.Clear();
            _defaultSwatch = null;

            for (var i = 0; i < _savedColors.Count; i++)
            {
                var swatchButton = new Button();
                swatchButton.AddToClassList("garvolin-hsv-saved-swatch");
                // Copied on each iteration so every click handler keeps its own index instead of
                // the loop's final value.
                var capturedIndex = i;
                var sc = _savedColors[i];
                swatchButton.style.backgroundColor = new Color(sc.R, sc.G, sc.B, sc.A);
                if (i == _editingColorIndex)
                    swatchButton.AddToClassList("garvolin-hsv-saved-swatch--selected");
                swatchButton.clicked += () =>
                {
                    // Clicking a swatch makes it the edit target. SetColor does not fire, so the
                    // event is raised here, and the row is then rebuilt to move the highlight.
                    _editingColorIndex = capturedIndex;
                    SetColor(_savedColors[capturedIndex]);
                    ColorChanged?.Invoke(_savedColors[capturedIndex]);
                    RebuildSavedSwatches();
                };
                _userSwatchButtons.Add(swatchButton);
                _savedSwatchRow.Add(swatchButton);
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private void UpdateSv(Vector2 local)
        {
            // Maps the pointer to saturation across and value upward, keeping hue and alpha. For
            // example, on a 200 px box, the point (50, 40) gives saturation 0.25 and value 0.8.
            var w = _svBox.resolvedStyle.width;
            var h = _svBox.resolvedStyle.height;
            if (w <= 0f || h <= 0f) return;
            var s = Mathf.Clamp01(local.x / w);
            var v = Mathf.Clamp01(1f - local.y / h); // Y inverted: top = full brightness
            SetHsva(_hue, s, v, _alpha, fire: true);
        }

        // ── UXML Factory ──────────────────────────────────────────────────────
        public new class UxmlFactory : UxmlFactory<HsvColorPicker> { }
    }
}
