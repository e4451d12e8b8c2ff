/*
 * Lets the user pick a colour by dragging in a saturation/value square and along hue, alpha and
 * optional intensity strips, or by typing hex, alpha-percent and intensity text. All of these
 * inputs funnel into SetHsva or SetIntensity, which hold the HSV-plus-alpha state and the separate
 * intensity, then redraw the gradient textures, move the thumbs, rewrite the text fields and raise
 * ColorChanged. The colour passed in and reported out carries the intensity baked in: SetColor
 * splits it into a power-of-two light factor and an in-range picked colour, and CurrentColor
 * multiplies them back together. Saved colours can be added and selected, and while one is
 * selected, every firing edit writes the picked colour back into that slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>A colour picker: an HSV square plus a hue and an alpha strip.</summary>
    public sealed class HsvColorPicker : VisualElement
    {
        /// <summary>
        /// Lets the picker be created from UXML by its type name.
        /// </summary>
        public class UxmlFactory : UxmlFactory<HsvColorPicker> { }

        private readonly VisualElement _svBox;
        private readonly VisualElement _rightCol;
        private readonly VisualElement _svThumb;
        private readonly VisualElement _hueTrack;
        private readonly VisualElement _hueThumb;
        private readonly VisualElement _alphaTrack;
        private readonly VisualElement _alphaThumb;
        private readonly Button _resetButton;
        private readonly TextField _hexField;
        private readonly TextField _alphaField;
        private readonly VisualElement _intensityRow;
        private readonly VisualElement _intensityTrack;
        private readonly VisualElement _intensityThumb;
        private readonly TextField _intensityField;
        private Texture2D _hueTexture;
        private Texture2D _svTexture;
        private Texture2D _alphaTexture;
        private Texture2D _intensityTexture;

        /// <summary>
        /// The picked colour as HSV plus alpha, each kept in 0..1 by SetHsva; the defaults start
        /// the picker at opaque, fully saturated, full-value red of hue 0.
        /// </summary>
        private float _hue;
        private float _saturation = 1f;
        private float _value = 1f;
        private float _alpha = 1f;
        /// <summary>
        /// Stops above white as a log2 light factor, kept at 0 or more; it is not part of the HSV
        /// state, so square, hue, alpha and hex edits leave it as it is.
        /// </summary>
        private float _intensity;
        private bool _showIntensity;
        /// <summary>
        /// Set while RefreshFields writes the text fields, so handlers that check it return early
        /// instead of feeding refreshed text back into the state.
        /// </summary>
        private bool _suppressEvents;

        /// <summary>
        /// Picked colours without intensity, oldest first.
        /// </summary>
        private readonly List<Rgba> _savedColors = new();
        private VisualElement _savedSwatchRow;
        /// <summary>
        /// Swatch buttons in the same order as _savedColors, so after each rebuild an index into
        /// one is valid for the other.
        /// </summary>
        private readonly List<Button> _userSwatchButtons = new();
        private Button _defaultSwatch;
        private Rgba _defaultColor = new(1f, 1f, 1f, 1f);
        /// <summary>
        /// Index of the selected saved colour, or -1 for none; while it is in range, firing edits
        /// overwrite that slot.
        /// </summary>
        private int _editingColorIndex = -1;

        /// <summary>
        /// When the list is full, adding drops the oldest colour first.
        /// </summary>
        public int MaxSavedColors { get; set; } = 10;

        /// <summary>Fires when the user changes the colour.</summary>
        public event Action<Rgba> ColorChanged;

        public Rgba DefaultColor { get => _defaultColor; set => _defaultColor = value; }

        /// <summary>Shows the intensity strip: the colour's emissive intensity, the log2 of its brightest channel.</summary>
        public bool ShowIntensity
        {
            get => _showIntensity;
            set
            {
                // Showing the strip rebuilds its texture because SetHsva only redraws it while the
                // strip is visible, so it may be stale from earlier hue, saturation or value
                // changes.
                if (_showIntensity == value)
                {
                    return;
                }
                _showIntensity = value;
                _intensityRow.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                if (value)
                {
                    RebuildIntensityTexture();
                    ApplyIntensityBackground();
                }
            }
        }

        /// <summary>
        /// Upper end of the intensity strip and of typed intensity; the strip maps its 0..1
        /// position linearly onto 0..MaxIntensity, so at the default of 10 its middle is intensity
        /// 5.
        /// </summary>
        public float MaxIntensity { get; set; } = 10f;

        /// <summary>
        /// When set, the right column takes the square's side as its height each time the square's
        /// layout changes.
        /// </summary>
        public bool MatchRightColumnHeightToSvBox { get; set; }

        public HsvColorPicker()
        {
            AddToClassList("garvolin-hsv-picker");

            _svBox = new VisualElement { name = "garvolin-hsv-sv-box" };
            _svBox.AddToClassList("garvolin-hsv-sv-box");
            _svThumb = new VisualElement { name = "garvolin-hsv-sv-thumb" };
            _svThumb.AddToClassList("garvolin-hsv-sv-thumb");
            // The thumb ignores picking so pointer events reach the box beneath it and start a
            // drag there.
            _svThumb.pickingMode = PickingMode.Ignore;
            _svBox.Add(_svThumb);

            _hueTrack = new VisualElement { name = "garvolin-hsv-hue-track" };
            _hueTrack.AddToClassList("garvolin-hsv-track");
            _hueTrack.AddToClassList("garvolin-hsv-track--hue");
            _hueThumb = new VisualElement { name = "garvolin-hsv-hue-thumb" };
            _hueThumb.AddToClassList("garvolin-hsv-thumb-1d");
            _hueThumb.pickingMode = PickingMode.Ignore;
            _hueTrack.Add(_hueThumb);

            _alphaTrack = new VisualElement { name = "garvolin-hsv-alpha-track" };
            _alphaTrack.AddToClassList("garvolin-hsv-track");
            _alphaTrack.AddToClassList("garvolin-hsv-track--alpha");
            _alphaThumb = new VisualElement { name = "garvolin-hsv-alpha-thumb" };
            _alphaThumb.AddToClassList("garvolin-hsv-thumb-1d");
            _alphaThumb.pickingMode = PickingMode.Ignore;
            _alphaTrack.Add(_alphaThumb);

            var fields = new VisualElement();
            fields.AddToClassList("garvolin-hsv-fields");

            var hexRow = new VisualElement();
            hexRow.AddToClassList("garvolin-hsv-field");
            hexRow.AddToClassList("garvolin-hsv-field--hex");
            var hexPrefix = new Label("#") { pickingMode = PickingMode.Ignore };
            hexPrefix.AddToClassList("garvolin-hsv-field-prefix");
            // TryParseHex trims spaces and one leading '#' and then needs exactly six hex digits,
            // so text within this length can still be rejected.
            _hexField = new TextField { name = "garvolin-hsv-hex", maxLength = 8 };
            _hexField.AddToClassList("garvolin-hsv-field-input");
            hexRow.Add(hexPrefix);
            hexRow.Add(_hexField);

            var alphaRow = new VisualElement();
            alphaRow.AddToClassList("garvolin-hsv-field");
            alphaRow.AddToClassList("garvolin-hsv-field--alpha");
            _alphaField = new TextField { name = "garvolin-hsv-alpha", maxLength = 4 };
            _alphaField.AddToClassList("garvolin-hsv-field-input");
            var alphaSuffix = new Label("%") { pickingMode = PickingMode.Ignore };
            alphaSuffix.AddToClassList("garvolin-hsv-field-suffix");
            alphaRow.Add(_alphaField);
            alphaRow.Add(alphaSuffix);

            _resetButton = new Button { name = "garvolin-hsv-reset-btn", text = Localizable.Text("Reset") };
            _resetButton.AddToClassList("garvolin-hsv-reset-btn");
            // SetColor is silent, so the click raises ColorChanged itself; it fires with the
            // default even when the picker already showed that colour and SetColor returned early.
            _resetButton.clicked += () =>
            {
                SetColor(_defaultColor);
                ColorChanged?.Invoke(_defaultColor);
            };

            fields.Add(hexRow);
            fields.Add(alphaRow);

            var svCol = new VisualElement();
            svCol.AddToClassList("garvolin-hsv-sv-col");
            svCol.Add(_svBox);
            svCol.Add(_resetButton);

            _rightCol = new VisualElement();
            _rightCol.AddToClassList("garvolin-hsv-right-col");
            _rightCol.Add(_hueTrack);
            _rightCol.Add(_alphaTrack);
            _rightCol.Add(fields);

            var mainRow = new VisualElement();
            mainRow.AddToClassList("garvolin-hsv-main");
            mainRow.Add(svCol);

            var savedHeader = new VisualElement();
            savedHeader.AddToClassList("garvolin-hsv-saved-header");

            var savedLabel = new Label(Localizable.Text("Saved colors:"));
            savedLabel.AddToClassList("garvolin-hsv-saved-label");
            var add = new Button(OnAddSavedColor) { text = Localizable.Text("+ Add") };
            add.AddToClassList("garvolin-hsv-saved-add-btn");

            savedHeader.Add(savedLabel);
            savedHeader.Add(add);

            _savedSwatchRow = new VisualElement();
            _savedSwatchRow.AddToClassList("garvolin-hsv-saved-row");

            _rightCol.Add(savedHeader);
            _rightCol.Add(_savedSwatchRow);
            mainRow.Add(_rightCol);
            Add(mainRow);

            _intensityRow = new VisualElement { name = "garvolin-hsv-intensity" };
            _intensityRow.AddToClassList("garvolin-hsv-intensity");
            // The intensity row starts hidden; ShowIntensity toggles it.
            _intensityRow.style.display = DisplayStyle.None;

            var intensityLabel = new Label(Localizable.Text("Intensity")) { pickingMode = PickingMode.Ignore };
            intensityLabel.AddToClassList("garvolin-hsv-intensity-label");
            _intensityTrack = new VisualElement { name = "garvolin-hsv-intensity-track" };
            _intensityTrack.AddToClassList("garvolin-hsv-track");
            _intensityTrack.AddToClassList("garvolin-hsv-track--intensity");
            _intensityThumb = new VisualElement { name = "garvolin-hsv-intensity-thumb" };
            _intensityThumb.AddToClassList("garvolin-hsv-thumb-1d");
            _intensityThumb.pickingMode = PickingMode.Ignore;
            _intensityTrack.Add(_intensityThumb);

            var intensityValueRow = new VisualElement();
            intensityValueRow.AddToClassList("garvolin-hsv-field");
            intensityValueRow.AddToClassList("garvolin-hsv-field--intensity");
            _intensityField = new TextField { name = "garvolin-hsv-intensity-value", maxLength = 4 };
            _intensityField.AddToClassList("garvolin-hsv-field-input");
            intensityValueRow.Add(_intensityField);

            _intensityRow.Add(intensityLabel);
            _intensityRow.Add(_intensityTrack);
            _intensityRow.Add(intensityValueRow);
            Add(_intensityRow);

            // Textures are drawn and assigned before any handler is wired, so the first layout
            // already shows the gradients for the starting red.
            BuildHueTexture();
            RebuildSvTexture();
            RebuildAlphaTexture();
            RebuildIntensityTexture();
            ApplySvBackground();
            ApplyHueBackground();
            ApplyAlphaBackground();
            ApplyIntensityBackground();

            WireSvBox();
            // Each track reports a 0..1 position; hue and alpha use it directly, while intensity
            // scales it by MaxIntensity, which is read at drag time, so later changes to that
            // property take effect.
            WireTrack(_hueTrack, x => SetHsva(x, _saturation, _value, _alpha));
            WireTrack(_alphaTrack, x => SetHsva(_hue, _saturation, _value, x));
            WireTrack(_intensityTrack, x => SetIntensity(x * MaxIntensity));

            _hexField.RegisterCallback<BlurEvent>(_ => ApplyHexInput());
            // Hex and intensity text apply only on blur or Enter, so a half-typed value is not
            // parsed on each keystroke.
            _hexField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    ApplyHexInput();
                }
            });
            _alphaField.RegisterCallback<BlurEvent>(_ => ApplyAlphaInput());
            _alphaField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    ApplyAlphaInput();
                }
            });
            // Unlike the hex field, alpha also applies on every edit: typing 5 then 0 sets alpha
            // 0.05 then 0.5. The percent is divided by 100 and clamped, so 150 becomes 1.
            _alphaField.RegisterValueChangedCallback(evt =>
            {
                if (_suppressEvents)
                {
                    return;
                }
                if (float.TryParse(evt.newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
                {
                    SetHsva(_hue, _saturation, _value, Mathf.Clamp01(a / 100f));
                }
            });
            _intensityField.RegisterCallback<BlurEvent>(_ => ApplyIntensityInput());
            _intensityField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    ApplyIntensityInput();
                }
            });

            // Copying the resolved width into the height keeps the square square; thumbs are
            // placed in pixels from resolved sizes, so every size change of the square or a track
            // must reposition them.
            _svBox.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var side = _svBox.resolvedStyle.width;
                if (side > 0f)
                {
                    _svBox.style.height = side;
                    if (MatchRightColumnHeightToSvBox)
                    {
                        _rightCol.style.height = side;
                    }
                }
                RefreshThumbs();
            });
            _hueTrack.RegisterCallback<GeometryChangedEvent>(_ => RefreshThumbs());
            _alphaTrack.RegisterCallback<GeometryChangedEvent>(_ => RefreshThumbs());
            _intensityTrack.RegisterCallback<GeometryChangedEvent>(_ => RefreshThumbs());

            // Fills the text fields and builds the saved row, empty at first, from the starting
            // state.
            RefreshFields();
            RefreshSwatch();
            RebuildSavedSwatches();
        }

        /// <summary>Sets the default colour. The swatch below the square resets to it.</summary>
        public void LoadColor(Rgba defaultColor, Rgba currentColor)
        {
            // Clearing the selected slot first means the silent SetColor and later edits do not
            // write into a saved colour until the user selects one again.
            DefaultColor = defaultColor;
            _editingColorIndex = -1;
            SetColor(currentColor);
            RebuildSavedSwatches();
        }

        /// <summary>Shows a colour. Silent: it does not fire the event.</summary>
        public void SetColor(Rgba color)
        {
            // Comparing against the intensity-applied colour makes a repeated call with the shown
            // colour a no-op, so nothing is redrawn or recomputed.
            var current = CurrentColor;
            if (Mathf.Approximately(current.R, color.R) && Mathf.Approximately(current.G, color.G)
                && Mathf.Approximately(current.B, color.B) && Mathf.Approximately(current.A, color.A))
            {
                return;
            }
            // The incoming colour is split: if its brightest linear channel is 4, intensity is 2
            // and the picked colour is its light scaled by 2^-2 = 1/4, bringing that channel back
            // to 1.
            _intensity = IntensityOf(color);
            var picked = WithoutIntensity(color, _intensity);
            RgbToHsv(picked.R, picked.G, picked.B, out var h, out var s, out var v);
            // Passing false keeps this silent and also keeps it from overwriting a selected saved
            // colour.
            SetHsva(h, s, v, picked.A, false);
        }

        /// <summary>The colour under the square, the picked colour with its intensity applied.</summary>
        public Rgba CurrentColor => WithIntensity(PickedColor, _intensity);

        /// <summary>A colour with its intensity stripped off. The same colour for a colour that does not glow.</summary>
        public static Rgba ColorPart(Rgba color)
        {
            // For a colour within range IntensityOf gives 0, the factor is 2^0 = 1, and ScaleLight
            // returns the colour untouched.
            return WithoutIntensity(color, IntensityOf(color));
        }

        /// <summary>The colour the square and tracks pick, before the intensity is applied.</summary>
        private Rgba PickedColor
        {
            get
            {
                HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
                return new Rgba(r, g, b, _alpha);
            }
        }

        // ---- state --------------------------------------------------------

        private void SetHsva(float h, float s, float v, float a, bool fire = true)
        {
            // The hue test runs on the unclamped input before the fields change, and it gates the
            // 128x128 square rebuild; saturation, value and alpha changes leave the square's
            // texture as it is.
            var hueChanged = !Mathf.Approximately(_hue, h);
            _hue = Mathf.Clamp01(h);
            _saturation = Mathf.Clamp01(s);
            _value = Mathf.Clamp01(v);
            _alpha = Mathf.Clamp01(a);

            if (hueChanged)
            {
                RebuildSvTexture();
                ApplySvBackground();
            }
            // The alpha strip always redraws since it shows the current hue, saturation and value
            // blended over its checkerboard.
            RebuildAlphaTexture();
            ApplyAlphaBackground();
            if (_showIntensity)
            {
                RebuildIntensityTexture();
                ApplyIntensityBackground();
            }
            RefreshThumbs();
            RefreshFields();
            RefreshSwatch();

            // Only firing edits update the selected saved slot, and the slot gets the picked
            // colour without intensity.
            if (fire && _editingColorIndex >= 0 && _editingColorIndex < _savedColors.Count)
            {
                _savedColors[_editingColorIndex] = PickedColor;
            }
            // The event carries CurrentColor, so listeners see the intensity applied even when
            // only the hue moved.
            if (fire && !_suppressEvents)
            {
                ColorChanged?.Invoke(CurrentColor);
            }
        }

        private void SetIntensity(float intensity, bool fire = true)
        {
            // Negative input is floored to 0 with no upper clamp here; the track and the text
            // field keep their values within MaxIntensity themselves. Only thumbs and fields
            // refresh, since no texture depends on intensity.
            _intensity = Mathf.Max(0f, intensity);
            RefreshThumbs();
            RefreshFields();
            if (fire && !_suppressEvents)
            {
                ColorChanged?.Invoke(CurrentColor);
            }
        }

        // ---- textures -----------------------------------------------------

        private void BuildHueTexture()
        {
            if (_hueTexture == null)
            {
                _hueTexture = new Texture2D(360, 1, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }
            // Pixel i gets hue i/359, so the first and last pixels are hue 0 and 1, which HsvToRgb
            // wraps to the same red, and the strip spans the whole circle.
            var pixels = new Color32[360];
            for (var hueIndex = 0; hueIndex < 360; hueIndex++)
            {
                HsvToRgb(hueIndex / 359f, 1f, 1f, out var r, out var g, out var b);
                // Channels in 0..1 are truncated to bytes, not rounded.
                pixels[hueIndex] = new Color32((byte)(r * 255), (byte)(g * 255), (byte)(b * 255), 255);
            }
            _hueTexture.SetPixels32(pixels);
            _hueTexture.Apply(false);
        }

        private void RebuildSvTexture()
        {
            if (_svTexture == null)
            {
                _svTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }
            // Rows run in value and columns in saturation, each over 0..1 in 127 steps; Unity puts
            // texture row 0 at the bottom, so value rises upward, matching DragSv's 1 - y /
            // height.
            var pixels = new Color32[128 * 128];
            for (var y = 0; y < 128; y++)
            {
                var value = y / 127f;
                for (var x = 0; x < 128; x++)
                {
                    var saturation = x / 127f;
                    HsvToRgb(_hue, saturation, value, out var r, out var g, out var b);
                    pixels[y * 128 + x] = new Color32((byte)(r * 255), (byte)(g * 255), (byte)(b * 255), 255);
                }
            }
            _svTexture.SetPixels32(pixels);
            _svTexture.Apply(false);
        }

        private void RebuildAlphaTexture()
        {
            if (_alphaTexture == null)
            {
                _alphaTexture = new Texture2D(256, 16, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }
            // Drawn from the picked colour without intensity, so the strip never shows the glow.
            HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
            var pixels = new Color32[256 * 16];
            for (var y = 0; y < 16; y++)
            {
                for (var x = 0; x < 256; x++)
                {
                    // Column x is alpha x/255: column 0 shows only the checkerboard, column 255
                    // only the colour.
                    var alpha = x / 255f;
                    // A checkerboard under the colour, so a translucent swatch reads against either end.
                    var check = ((x / 8) + (y / 8)) % 2 == 0 ? 0.85f : 0.6f;
                    // The blend is computed here and stored opaque, so the texture itself has no
                    // transparency.
                    pixels[y * 256 + x] = new Color32(
                        (byte)((check * (1f - alpha) + r * alpha) * 255),
                        (byte)((check * (1f - alpha) + g * alpha) * 255),
                        (byte)((check * (1f - alpha) + b * alpha) * 255),
                        255);
                }
            }
            _alphaTexture.SetPixels32(pixels);
            _alphaTexture.Apply(false);
        }

        private void RebuildIntensityTexture()
        {
            if (_intensityTexture == null)
            {
                _intensityTexture = new Texture2D(256, 1, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }
            // A linear fade from the picked colour at the left to white at the right; it uses
            // neither MaxIntensity nor the light scaling of WithIntensity.
            HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
            var pixels = new Color32[256];
            for (var i = 0; i < 256; i++)
            {
                var t = i / 255f;
                pixels[i] = new Color32(
                    (byte)((r + (1f - r) * t) * 255),
                    (byte)((g + (1f - g) * t) * 255),
                    (byte)((b + (1f - b) * t) * 255),
                    255);
            }
            _intensityTexture.SetPixels32(pixels);
            _intensityTexture.Apply(false);
        }

        /// <summary>
        /// The textures are allocated once and redrawn in place; these helpers assign them as
        /// backgrounds and are called again after each redraw.
        /// </summary>
        private void ApplySvBackground() => _svBox.style.backgroundImage = new StyleBackground(_svTexture);
        private void ApplyHueBackground() => _hueTrack.style.backgroundImage = new StyleBackground(_hueTexture);
        private void ApplyAlphaBackground() => _alphaTrack.style.backgroundImage = new StyleBackground(_alphaTexture);
        private void ApplyIntensityBackground() => _intensityTrack.style.backgroundImage = new StyleBackground(_intensityTexture);

        // ---- interaction --------------------------------------------------

        private void WireSvBox()
        {
            _svBox.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the left button starts a drag; capture routes later move and up events to
                // the box even when the pointer leaves it, and stopping propagation keeps
                // ancestors from handling the press.
                if (evt.button != (int)MouseButton.LeftMouse)
                {
                    return;
                }
                _svBox.CapturePointer(evt.pointerId);
                DragSv(evt.localPosition);
                evt.StopPropagation();
            });
            // Moves without capture, such as hovering, are ignored.
            _svBox.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!_svBox.HasPointerCapture(evt.pointerId))
                {
                    return;
                }
                DragSv(evt.localPosition);
            });
            _svBox.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_svBox.HasPointerCapture(evt.pointerId))
                {
                    _svBox.ReleasePointer(evt.pointerId);
                }
            });
        }

        /// <summary>
        /// Shared drag logic for the three strips: horizontal position over resolved width, clamped
        /// to 0..1, goes to the given setter, and vertical position is ignored.
        /// </summary>
        private static void WireTrack(VisualElement track, Action<float> setNormalised)
        {
            void Drag(Vector2 local)
            {
                var width = track.resolvedStyle.width;
                // Before layout the width is not yet positive, and the drag is dropped rather than
                // divided by it.
                if (width <= 0f)
                {
                    return;
                }
                setNormalised(Mathf.Clamp01(local.x / width));
            }
            track.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse)
                {
                    return;
                }
                track.CapturePointer(evt.pointerId);
                Drag(evt.localPosition);
                evt.StopPropagation();
            });
            track.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!track.HasPointerCapture(evt.pointerId))
                {
                    return;
                }
                Drag(evt.localPosition);
            });
            track.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (track.HasPointerCapture(evt.pointerId))
                {
                    track.ReleasePointer(evt.pointerId);
                }
            });
        }

        private void DragSv(Vector2 local)
        {
            var width = _svBox.resolvedStyle.width;
            var height = _svBox.resolvedStyle.height;
            if (width <= 0f || height <= 0f)
            {
                return;
            }
            // Left to right is saturation 0..1; local y grows downward, so it is flipped to make
            // the top full value. On a 200 px square, a press at (50, 150) gives saturation 0.25
            // and value 0.25.
            var saturation = Mathf.Clamp01(local.x / width);
            var value = Mathf.Clamp01(1f - local.y / height);
            SetHsva(_hue, saturation, value, _alpha);
        }

        // ---- display ------------------------------------------------------

        private void RefreshThumbs()
        {
            var svWidth = _svBox.resolvedStyle.width;
            var svHeight = _svBox.resolvedStyle.height;
            if (svWidth > 0f && svHeight > 0f)
            {
                // The 6 px offsets centre the thumbs on their point; the square's thumb may
                // overhang its edges, while the strip thumbs are clamped between 0 and width minus
                // 12.
                _svThumb.style.left = _saturation * svWidth - 6f;
                _svThumb.style.top = (1f - _value) * svHeight - 6f;
            }

            var hueWidth = _hueTrack.resolvedStyle.width;
            if (hueWidth > 0f)
            {
                _hueThumb.style.left = Mathf.Clamp(_hue * hueWidth - 6f, 0f, hueWidth - 12f);
            }

            var alphaWidth = _alphaTrack.resolvedStyle.width;
            if (alphaWidth > 0f)
            {
                _alphaThumb.style.left = Mathf.Clamp(_alpha * alphaWidth - 6f, 0f, alphaWidth - 12f);
            }

            var intensityWidth = _intensityTrack.resolvedStyle.width;
            if (intensityWidth > 0f)
            {
                // Intensity from SetColor may exceed MaxIntensity, so the position is clamped to
                // the strip's end. At the default 10, intensity 2.5 sits a quarter along.
                var t = Mathf.Clamp01(_intensity / MaxIntensity);
                _intensityThumb.style.left = Mathf.Clamp(t * intensityWidth - 6f, 0f, intensityWidth - 12f);
            }
        }

        private void RefreshFields()
        {
            // The finally clears the flag even if formatting throws, so input handlers are not
            // left returning early.
            _suppressEvents = true;
            try
            {
                HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
                // Hex shows the picked RGB as two uppercase digits each, rounded, without alpha or
                // intensity; hue 0, saturation 1, value 0.5 gives 800000.
                _hexField.SetValueWithoutNotify(
                    $"{Mathf.RoundToInt(r * 255f):X2}{Mathf.RoundToInt(g * 255f):X2}{Mathf.RoundToInt(b * 255f):X2}");
                // Alpha shows as a whole percent, 0.456 as 46.
                _alphaField.SetValueWithoutNotify($"{(int)Mathf.Round(_alpha * 100f)}");
                _intensityField.SetValueWithoutNotify(FormatIntensity(_intensity));
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        private void RefreshSwatch()
        {
            HsvToRgb(_hue, _saturation, _value, out var r, out var g, out var b);
            var color = new Color(r, g, b, _alpha);
            if (_defaultSwatch != null)
            {
                _defaultSwatch.style.backgroundColor = color;
            }
            // The selected saved swatch follows edits live, matching the slot SetHsva writes,
            // without a full rebuild.
            if (_editingColorIndex >= 0 && _editingColorIndex < _userSwatchButtons.Count)
            {
                _userSwatchButtons[_editingColorIndex].style.backgroundColor = color;
            }
        }

        private void ApplyHexInput()
        {
            if (_suppressEvents)
            {
                return;
            }
            // A hex edit replaces hue, saturation and value but keeps alpha and intensity.
            if (TryParseHex(_hexField.value, out var r, out var g, out var b))
            {
                RgbToHsv(r, g, b, out var h, out var s, out var v);
                SetHsva(h, s, v, _alpha);
                return;
            }
            // Unparsable text is replaced with the current value.
            RefreshFields();
        }

        private void ApplyAlphaInput()
        {
            if (_suppressEvents)
            {
                return;
            }
            if (float.TryParse(_alphaField.value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
            {
                SetHsva(_hue, _saturation, _value, Mathf.Clamp01(a / 100f));
                return;
            }
            RefreshFields();
        }

        private void ApplyIntensityInput()
        {
            if (_suppressEvents)
            {
                return;
            }
            // Text unchanged from the one-decimal display is skipped: with intensity 2.34 showing
            // 2.3, a blur would otherwise snap the intensity to 2.3.
            if (_intensityField.value == FormatIntensity(_intensity))
            {
                return;
            }
            // A comma becomes a point so 2,5 reads as 2.5 under the invariant culture; the parsed
            // value is then clamped to 0..MaxIntensity.
            if (float.TryParse(_intensityField.value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                SetIntensity(Mathf.Clamp(value, 0f, MaxIntensity));
                return;
            }
            RefreshFields();
        }

        private static string FormatIntensity(float intensity) => intensity.ToString("0.0", CultureInfo.InvariantCulture);

        // ---- colour math --------------------------------------------------

        /// <summary>Accepts 6 hex digits, with or without a leading '#'.</summary>
        private static bool TryParseHex(string raw, out float r, out float g, out float b)
        {
            // The outputs stay zero on every failure path.
            r = g = b = 0f;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            var trimmed = raw.Trim();
            if (trimmed.StartsWith("#"))
            {
                trimmed = trimmed.Substring(1);
            }
            if (trimmed.Length != 6)
            {
                return false;
            }
            // Each pair parses as a byte, so #FF8000 gives r 1, g 128/255 (about 0.502) and b 0;
            // one non-hex pair fails the whole parse.
            if (!byte.TryParse(trimmed.Substring(0, 2), NumberStyles.HexNumber, null, out var rv)) return false;
            if (!byte.TryParse(trimmed.Substring(2, 2), NumberStyles.HexNumber, null, out var gv)) return false;
            if (!byte.TryParse(trimmed.Substring(4, 2), NumberStyles.HexNumber, null, out var bv)) return false;
            r = rv / 255f;
            g = gv / 255f;
            b = bv / 255f;
            return true;
        }

        private static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
        {
            // Hue wraps instead of clamping, so 1 and 0 both give red; saturation and value are
            // clamped.
            var color = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp01(s), Mathf.Clamp01(v));
            r = color.r;
            g = color.g;
            b = color.b;
        }

        private static void RgbToHsv(float r, float g, float b, out float h, out float s, out float v)
        {
            // Alpha takes no part; callers carry it separately.
            Color.RGBToHSV(new Color(r, g, b), out h, out s, out v);
        }

        /// <summary>The stops by which a colour's brightest channel passes white, as a log2. 0 for a colour within range.</summary>
        private static float IntensityOf(Rgba color)
        {
            // Brightness is judged in linear light, converting first in a gamma project. A linear
            // brightest channel of 8 gives intensity 3, while anything at or under 1 gives 0, so
            // the result is never negative.
            var linear = ToLinear(color);
            var brightest = Mathf.Max(linear.R, Mathf.Max(linear.G, linear.B));
            return brightest > 1f ? Mathf.Log(brightest, 2f) : 0f;
        }

        /// <summary>Scales a colour's light as if its brightest channel rose one stop per log2 step.</summary>
        private static Rgba WithIntensity(Rgba color, float intensity)
        {
            return ScaleLight(color, Mathf.Pow(2f, intensity));
        }

        private static Rgba WithoutIntensity(Rgba color, float intensity)
        {
            return ScaleLight(color, Mathf.Pow(2f, -intensity));
        }

        /// <summary>
        /// Multiplies linear RGB by the factor and converts back, leaving alpha as is; a factor of
        /// exactly 1 returns the input and skips the conversion round trip.
        /// </summary>
        private static Rgba ScaleLight(Rgba color, float factor)
        {
            if (factor == 1f)
            {
                return color;
            }
            var linear = ToLinear(color);
            return ToGamma(new Rgba(linear.R * factor, linear.G * factor, linear.B * factor, color.A));
        }

        private static Rgba ToLinear(Rgba color)
        {
            // In a linear colour-space project the stored values are used as they are; only a
            // gamma project converts, here and in ToGamma.
            if (QualitySettings.activeColorSpace != ColorSpace.Gamma)
            {
                return color;
            }
            return new Rgba(Mathf.GammaToLinearSpace(color.R), Mathf.GammaToLinearSpace(color.G), Mathf.GammaToLinearSpace(color.B), color.A);
        }

        private static Rgba ToGamma(Rgba color)
        {
            if (QualitySettings.activeColorSpace != ColorSpace.Gamma)
            {
                return color;
            }
            return new Rgba(Mathf.LinearToGammaSpace(color.R), Mathf.LinearToGammaSpace(color.G), Mathf.LinearToGammaSpace(color.B), color.A);
        }

        // ---- saved colours ------------------------------------------------

        private void OnAddSavedColor()
        {
            // When full, the oldest colour is dropped and the selection shifts down with the list:
            // a selected index 3 becomes 2, and a selected index 0, the dropped one, becomes -1.
            if (_savedColors.Count >= MaxSavedColors)
            {
                _savedColors.RemoveAt(0);
                // The saved value is PickedColor, without intensity.
                _savedColors.Add(PickedColor);
                _editingColorIndex = _editingColorIndex > 0 ? _editingColorIndex - 1 : -1;
            }
            else
            {
                _savedColors.Add(PickedColor);
            }
            RebuildSavedSwatches();
        }

        private void RebuildSavedSwatches()
        {
            // Rebuilding from scratch keeps _userSwatchButtons aligned with _savedColors and
            // renews every click handler's index.
            _savedSwatchRow.Clear();
            _userSwatchButtons.Clear();
            _defaultSwatch = null;
            for (var i = 0; i < _savedColors.Count; i++)
            {
                var swatch = new Button();
                swatch.AddToClassList("garvolin-hsv-saved-swatch");
                // The loop index is copied so each click handler keeps its own slot.
                var capturedIndex = i;
                var c = _savedColors[i];
                swatch.style.backgroundColor = new Color(c.R, c.G, c.B, c.A);
                if (i == _editingColorIndex)
                {
                    swatch.AddToClassList("garvolin-hsv-saved-swatch--selected");
                }
                // Selecting loads the slot with a firing SetHsva, so ColorChanged is raised and
                // the slot is written back with its HSV round-tripped value; the rebuild then
                // moves the selected class to this swatch.
                swatch.clicked += () =>
                {
                    _editingColorIndex = capturedIndex;
                    var savedColor = _savedColors[capturedIndex];
                    RgbToHsv(savedColor.R, savedColor.G, savedColor.B, out var h, out var s, out var v);
                    SetHsva(h, s, v, savedColor.A);
                    RebuildSavedSwatches();
                };
                _userSwatchButtons.Add(swatch);
                _savedSwatchRow.Add(swatch);
            }
        }
    }
}
