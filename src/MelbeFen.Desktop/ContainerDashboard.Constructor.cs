/*
 * Builds the dashboard from a card map and a layout file, then opens editor context menus. The
 * constructor loads the layout and creates the drop preview, edit overlay and status text before
 * views are loaded and handlers attached, and the first Rebuild comes last. OpenEditorMenu works
 * only in edit mode. On empty canvas it offers adding a container in the free space found at the
 * pointer.
 */
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace MelbeFen.Desktop;

public sealed partial class ContainerDashboard
{
    public ContainerDashboard(Dictionary<string, DashboardCard> cards, string layoutPath)
    {
        _cards = cards;
        _path = layoutPath;
        // Taken before ContainerLayout.Load runs, so it reflects whether a saved layout existed.
        _needsLegacyImport = !File.Exists(layoutPath);
        Document = ContainerLayout.Load(layoutPath, cards.Keys);
        _dropPreview = new Border
        {
            BorderBrush = Brushes.DodgerBlue,
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromArgb(36, 30, 144, 255)),
            IsHitTestVisible = false,
            IsVisible = false
        };
        _editOverlay = new LayoutEditOverlay { IsHitTestVisible = false, IsVisible = false };
        _previewStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        Focusable = true;
        Background = Brushes.Transparent;
        LoadViews();
        // Tunnel routing lets the dashboard see presses and keys before its child controls do.
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, OnPointerWheelChanged, RoutingStrategies.Bubble);
        Rebuild();
    }

    /// <summary>Opens an editor context menu at the pointer; on empty canvas it offers a container in the free space there.</summary>
    internal void OpenEditorMenu(ContextMenu menu, Point point, bool emptySpace)
    {
        // Cleared before the edit check, so no earlier menu stays attached when editing is off.
        ClearEditorMenu();
        if (!_editing) return;
        if (emptySpace)
        {
            var space = ContainerSpaceAt(point);
            var add = new MenuItem { Header = "Add container here", IsEnabled = space is not null };
            if (space is null) ToolTip.SetTip(add, "There is no free space for a container at this point.");
            add.Click += (_, _) =>
            {
                // Checked again at click time, because editing or the free space may have changed
                // while the menu was open.
                if (!_editing || ContainerSpaceAt(point) is not { } free) return;
                EnableFreeform();
                if (AddContainerAt(free.Position, free.Width, free.Height) is not null) Rebuild();
            };
            menu.ItemsSource = new object[] { add };
        }
        // The caller's menu is opened as given when the click was not on empty space.
        menu.Placement = PlacementMode.Pointer;
        ContextMenu = menu;
        menu.Open(this);
    }
}
