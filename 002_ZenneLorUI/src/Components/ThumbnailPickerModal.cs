/*
 * Builds a modal picker from a list of tiles and reports the user's choice, cancellation or extra
 * action through events; it never removes itself, so subscribers handle closing. Each tile is a
 * button whose preview square is kept in _squares in tile order, so SetThumbnail can later swap a
 * preview by the same index the caller used for the tiles list. Cancel can come from the Cancel
 * button, a press on the dimmed backdrop or the Escape key. Keyboard input depends on the modal
 * taking focus after it is attached, and _thumbnails is cleared when it leaves the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>What one tile shows: a name and the bytes to preview.</summary>
    public sealed class ThumbnailTileState
    {
        public string Name { get; init; }
        public byte[] Thumbnail { get; init; }
    }

    /// <summary>
    /// A near-fullscreen modal presenting a list of thumbnails to choose from,
    /// with an optional bottom-row action button.
    /// </summary>
    public sealed class ThumbnailPickerModal : VisualElement
    {
        public event Action<int> Chosen;
        public event Action Cancelled;
        public event Action ActionClicked;

        /// <summary>
        /// Holds the previews shown in the tile squares; cleared on detach.
        /// </summary>
        private readonly ThumbnailTextures _thumbnails = new ThumbnailTextures();
        /// <summary>
        /// Squares in tile order: index i is the square of tiles[i].
        /// </summary>
        private readonly List<VisualElement> _squares = new List<VisualElement>();

        public ThumbnailPickerModal(string title, IReadOnlyList<ThumbnailTileState> tiles,
                                    int selectedIndex, string cancelLabel, string actionLabel = null)
        {
            AddToClassList("popup-scrim");
            pickingMode = PickingMode.Position;
            focusable = true;

            var card = new VisualElement { name = "thumbnail-picker" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList("picker-card");
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            Add(card);

            // fill and frame layered over the gradient border
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("popup-card-fill");
            card.Add(fill);

            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            card.Add(frame);

            var titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            card.Add(titleRow);

            var titleLabel = new Label(title);
            titleLabel.AddToClassList("popup-title");
            titleLabel.AddToClassList("picker-title");
            titleRow.Add(titleLabel);

            var grid = new ScrollView(ScrollViewMode.Vertical);
            grid.AddToClassList("picker-grid");
            grid.contentContainer.AddToClassList("picker-grid__content");
            card.Add(grid);

            // If selectedIndex is outside 0..tiles.Count-1, for example -1, no tile gets the
            // selected class.
            for (int i = 0; i < tiles.Count; i++)
            {
                var tile = BuildTile(i, tiles[i]);
                tile.EnableInClassList("picker-tile--selected", i == selectedIndex);
                grid.Add(tile);
            }

            // bottom row — Cancel, then the optional action
            var bottomRow = new VisualElement();
            bottomRow.AddToClassList("popup-row");
            bottomRow.AddToClassList("popup-row--between");
            bottomRow.AddToClassList("popup-row--bottom");
            card.Add(bottomRow);

            bottomRow.Add(PopupButton.Build(cancelLabel, "picker-cancel-btn",
                                             () => Cancelled?.Invoke(), darker: true));
            if (actionLabel != null)
            {
                bottomRow.Add(PopupButton.Build(actionLabel, "picker-action-btn",
                                                 () => ActionClicked?.Invoke(), darker: false));
            }

            // The check passes only for presses on the backdrop itself; presses inside the card
            // target the card or its children, so they do not cancel.
            RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target == this) Cancelled?.Invoke();
            });

            // Escape only arrives here when this element or a child has focus, which the attach
            // handler below requests.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode != KeyCode.Escape) return;
                Cancelled?.Invoke();
                // Stopping propagation keeps ancestors from handling the same Escape a second
                // time.
                evt.StopPropagation();
            });

            // Focus is queued on the scheduler instead of being called inside the attach callback.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() => Focus()));
            RegisterCallback<DetachFromPanelEvent>(_ => _thumbnails.Clear());
        }

        /// <summary>
        /// The index must match a tile's position in the constructor's list; anything outside
        /// 0.._squares.Count-1 throws from the list indexer.
        /// </summary>
        public void SetThumbnail(int index, byte[] png)
            => _thumbnails.Show(_squares[index], png);

        private Button BuildTile(int index, ThumbnailTileState state)
        {
            // The index parameter is captured per call, so each tile reports its own position, for
            // example the third tile raises Chosen(2).
            var tile = new Button(() => Chosen?.Invoke(index));
            tile.AddToClassList("picker-tile");

            var square = new VisualElement { pickingMode = PickingMode.Ignore };
            square.AddToClassList("picker-tile__square");
            tile.Add(square);
            _squares.Add(square);
            _thumbnails.Show(square, state.Thumbnail);

            var nameLabel = new Label(state.Name) { pickingMode = PickingMode.Ignore };
            nameLabel.AddToClassList("picker-tile__name");
            tile.Add(nameLabel);

            return tile;
        }
    }
}
