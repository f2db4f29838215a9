/*
 * Builds, in code, the visual tree for one saved-account row. The row is an outer two-column grid
 * that holds a full-width select button and a trailing forget button. Item text and flags bind by
 * reflection to the row's own DataContext. The commands and the tooltip text instead bind through
 * FindAncestor to the nearest ItemsControl's DataContext. Colours and the mono font come from
 * resource observables, so they follow resource changes rather than being fixed at build time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norlelio.App;

public partial class MainWindow : Window
{
    private partial class ListTemplates
    {
        /// <summary>
        /// Builds one saved-account row. The row's DataContext is the account item, which must
        /// expose Badge, Display, DetailText, IsActive and CanForget. The enclosing
        /// ItemsControl's DataContext supplies the commands.
        /// </summary>
        public static Grid BuildAccountRow()
        {
            Grid root = new Grid();
            // Column 0 is star-sized and column 1 is Auto, so the forget button keeps its natural
            // width and the select button fills whatever remains.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Button rowButton = new Button();
            root.Children.Add(rowButton);
            Grid.SetColumn(rowButton, 0);
            rowButton.Classes.Add("nodeRow");
            // A ReflectionBinding with no path binds to the DataContext itself, so the command
            // receives the account item as its parameter.
            rowButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            // FindAncestor walks up to the enclosing ItemsControl. Without it, the path would
            // resolve against the item, which has no commands.
            rowButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.SelectAccountCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });

            Grid rowGrid = new Grid();
            rowButton.Content = rowGrid;
            // The fixed 42-pixel badge column keeps the name text aligned across rows whatever the
            // badge text length. The Auto third column holds the check mark.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42, GridUnitType.Pixel) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border badgeBorder = new Border();
            rowGrid.Children.Add(badgeBorder);
            Grid.SetColumn(badgeBorder, 0);
            badgeBorder.Classes.Add("countryBadge");
            // Left alignment lets the badge border size to its content instead of stretching
            // across the whole 42-pixel column.
            badgeBorder.HorizontalAlignment = HorizontalAlignment.Left;

            TextBlock badgeText = new TextBlock();
            badgeBorder.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new ReflectionBinding("Badge"));
            badgeText.HorizontalAlignment = HorizontalAlignment.Center;
            badgeText.VerticalAlignment = VerticalAlignment.Center;
            // The observable resolves "Muted" from this control's resource scope and pushes a new
            // value whenever that resource changes.
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Muted"));
            badgeText.FontSize = 11;
            badgeText.FontWeight = FontWeight.SemiBold;

            StackPanel textPanel = new StackPanel();
            rowGrid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 1);
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            TextBlock displayText = new TextBlock();
            textPanel.Children.Add(displayText);
            displayText.Bind(TextBlock.TextProperty, new ReflectionBinding("Display"));
            displayText.Bind(TextBlock.FontFamilyProperty, displayText.GetResourceObservable("MonoFont"));
            displayText.Bind(TextBlock.ForegroundProperty, displayText.GetResourceObservable("Text"));
            displayText.FontSize = 14;

            TextBlock detailText = new TextBlock();
            textPanel.Children.Add(detailText);
            detailText.Bind(TextBlock.TextProperty, new ReflectionBinding("DetailText"));
            // A 1-pixel top margin separates the detail line from the display line above it.
            detailText.Margin = new Thickness(0, 1, 0, 0);
            detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("Muted"));
            detailText.FontSize = 11;

            TextBlock activeMark = new TextBlock();
            rowGrid.Children.Add(activeMark);
            Grid.SetColumn(activeMark, 2);
            // The mark is always in the tree, and only its visibility toggles. When hidden, it
            // takes no width in the Auto column.
            activeMark.Text = "✓";
            activeMark.Margin = new Thickness(8, 0, 2, 0);
            activeMark.VerticalAlignment = VerticalAlignment.Center;
            activeMark.Bind(TextBlock.ForegroundProperty, activeMark.GetResourceObservable("Accent"));
            activeMark.FontSize = 15;
            // IsActive must be a bool for the visibility binding to take effect.
            activeMark.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsActive"));

            Button forgetButton = new Button();
            root.Children.Add(forgetButton);
            Grid.SetColumn(forgetButton, 1);
            forgetButton.Classes.Add("dangerIcon");
            forgetButton.VerticalAlignment = VerticalAlignment.Center;
            forgetButton.Margin = new Thickness(6, 0, 0, 0);
            // The item has no Strings indexer, so the tooltip reads the list's view model too.
            forgetButton.Bind(ToolTip.TipProperty, new ReflectionBinding("DataContext.Strings[win.tip.forget]")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // As on the row button, the item itself is passed as the parameter, so the forget
            // command knows which account to act on.
            forgetButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            forgetButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ForgetAccountCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // When CanForget is false, the hidden button leaves the Auto column at zero width, so
            // the select button spans the full row.
            forgetButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanForget"));

            Avalonia.Controls.Shapes.Path trashIcon = new Avalonia.Controls.Shapes.Path();
            forgetButton.Content = trashIcon;
            // In the path mini-language, M starts a figure, L draws a line and A draws an arc. All
            // coordinates lie within about 12 by 13.5 units.
            trashIcon.Data = Geometry.Parse("M 2,4 L 12,4                                 M 5.5,4 L 5.5,2.5 A 1,1 0 0 1 6.5,1.5 L 7.5,1.5                                 A 1,1 0 0 1 8.5,2.5 L 8.5,4                                 M 3.5,4 L 4.2,12.3 A 1.3,1.3 0 0 0 5.5,13.5 L 8.5,13.5                                 A 1.3,1.3 0 0 0 9.8,12.3 L 10.5,4                                 M 6,6.5 L 6,11 M 8,6.5 L 8,11");
            // Stretch.None draws the geometry at its own coordinate size instead of scaling it to
            // the button.
            trashIcon.Stretch = Stretch.None;
            trashIcon.StrokeThickness = 1.3;
            // Round joins and caps soften the corners where the arcs and lines of the icon meet.
            trashIcon.StrokeJoin = PenLineJoin.Round;
            trashIcon.StrokeLineCap = PenLineCap.Round;

            return root;
        }
    }
}
