/*
 * Builds the row and link controls for item templates in code rather than markup. Each control
 * binds its content and visibility to properties of the item in its DataContext. Its command comes
 * from the DataContext of the nearest ItemsControl ancestor, so clicks reach the list owner's
 * command with the item as parameter. Colours and fonts come from resource lookups that keep
 * following their keys, so they update when those resources change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace Norlelio.App;

public partial class MainWindow : Window
{
    private partial class ListTemplates
    {
        /// <summary>
        /// Returns a button for one node item. The item must expose Node, Flag, HasFlag, Badge,
        /// HasBadge, Title, Note, HasNote, LatencyText, HasLatency and IsSelected.
        /// </summary>
        public static Button BuildNodeRow()
        {
            var row = new Button();
            row.Classes.Add("nodeRow");
            row.Bind(Button.CommandParameterProperty, new Binding("Node"));
            // The command lives on the list owner rather than the item, so the binding climbs to
            // the nearest ItemsControl and reads SelectNodeCommand from its DataContext. Node
            // travels as the parameter.
            row.Bind(Button.CommandProperty, new Binding("DataContext.SelectNodeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });

            var grid = new Grid();
            row.Content = grid;
            // The columns hold a fixed 42 px slot for flag or badge, then title and note taking
            // the remaining width, then latency and the check mark sized to their content.
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(42, GridUnitType.Pixel)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });

            // The border is drawn with the Stroke resource, so a pale flag background still has a
            // visible edge.
            var flag = new Border
            {
                Width = 20,
                Height = 14,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(flag, 0);
            flag.Bind(Border.BackgroundProperty, new Binding("Flag"));
            flag.Bind(Border.BorderBrushProperty, flag.GetResourceObservable("Stroke"));
            flag.Bind(Visual.IsVisibleProperty, new Binding("HasFlag"));
            grid.Children.Add(flag);

            // The badge shares column 0 with the flag. HasFlag and HasBadge decide which one is
            // visible, and if both are true the two overlap.
            var badge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(badge, 0);
            badge.Classes.Add("countryBadge");
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            var badgeText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Muted"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            // The note sits under the title in the star column. It collapses when HasNote is
            // false, leaving only the title centred.
            var texts = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 1);
            var title = new TextBlock
            {
                FontSize = 14
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Text"));
            texts.Children.Add(title);
            var note = new TextBlock
            {
                Margin = new Thickness(0, 1, 0, 0),
                FontSize = 11
            };
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("Muted"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
            texts.Children.Add(note);
            grid.Children.Add(texts);

            // With a minimum width, right alignment and the MonoFont resource, latency figures
            // line up from row to row.
            var latency = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 46,
                TextAlignment = TextAlignment.Right,
                FontSize = 12
            };
            Grid.SetColumn(latency, 2);
            latency.Bind(TextBlock.TextProperty, new Binding("LatencyText"));
            latency.Bind(TextBlock.ForegroundProperty, latency.GetResourceObservable("Muted"));
            latency.Bind(TextBlock.FontFamilyProperty, latency.GetResourceObservable("MonoFont"));
            latency.Bind(Visual.IsVisibleProperty, new Binding("HasLatency"));
            grid.Children.Add(latency);

            // When IsSelected is false the mark collapses, so its Auto column shrinks to zero and
            // the latency moves to the row edge.
            var check = new TextBlock
            {
                Text = "✓",
                Margin = new Thickness(8, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15
            };
            Grid.SetColumn(check, 3);
            check.Bind(TextBlock.ForegroundProperty, check.GetResourceObservable("Accent"));
            check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            grid.Children.Add(check);

            return row;
        }

        public static WrapPanel BuildLanguagePanel()
        {
            var panel = new WrapPanel();
            // Setting the centring at Template priority rather than as a local value lets a local
            // setting on the panel still override it.
            panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            return panel;
        }

        public static Button BuildLanguageLink()
        {
            var button = new Button
            {
                Margin = new Thickness(6, 2, 6, 2),
                FontSize = 12
            };
            button.Bind(ContentControl.ContentProperty, new Binding("Title"));
            button.Classes.Add("link");
            // BindClass adds the "current" style class while IsCurrent is true and removes it when
            // false, so styles can mark the active language.
            button.BindClass("current", new Binding("IsCurrent"), null);
            button.Bind(Button.CommandProperty, new Binding("DataContext.ChooseLanguageCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // A binding with no path passes the whole language item as the parameter to
            // ChooseLanguageCommand.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
