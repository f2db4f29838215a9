/*
 * Builds the visual tree for one card in a list of pictures: a bordered horizontal row holding a
 * 40x40 thumbnail, a name and size column, and a remove button. Each call returns a new Border, so
 * every item gets its own controls. Displayed values come from data bindings on the item's
 * DataContext, while brushes and the mono font come from resource observables, which update when
 * those resources change. The remove command is read from the enclosing ItemsControl's DataContext
 * rather than from the item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norlelio.App
{
    public partial class MainWindow : Window
    {
        private partial class ListTemplates
        {
            public static Border BuildPictureCard()
            {
                var card = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    Padding = new Thickness(5, 5, 5, 5),
                    Margin = new Thickness(0, 0, 6, 6)
                };
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Surface"));
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Stroke"));

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                card.Child = row;

                // ClipToBounds keeps the UniformToFill image inside the 40x40 frame instead of
                // letting its cropped overflow draw over the text.
                var thumbnailFrame = new Border
                {
                    Width = 40d,
                    Height = 40d,
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    ClipToBounds = true
                };
                row.Children.Add(thumbnailFrame);

                // A Panel places its children in the same cell, so the image and the placeholder
                // overlap. Their visibility is bound to two separate flags, HasImage and
                // ShowNoPreview, so the item has to keep those flags consistent.
                var thumbnailPanel = new Panel();
                thumbnailFrame.Child = thumbnailPanel;

                // UniformToFill scales the picture to cover the whole square. For example, an
                // 80x40 picture gets a scale of max(40/80, 40/40) = 1, so 40 pixels of its width
                // fall outside the frame and are clipped.
                var image = new Image
                {
                    Stretch = Stretch.UniformToFill
                };
                image.Bind(Image.SourceProperty, new Binding("Image"));
                image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
                thumbnailPanel.Children.Add(image);

                var noPreview = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(4, 4, 4, 4)
                };
                noPreview.Bind(Border.BackgroundProperty, noPreview.GetResourceObservable("Bg"));
                noPreview.Bind(Border.BorderBrushProperty, noPreview.GetResourceObservable("Stroke"));
                noPreview.Bind(Visual.IsVisibleProperty, new Binding("ShowNoPreview"));
                thumbnailPanel.Children.Add(noPreview);

                var noPreviewText = new TextBlock
                {
                    Text = "?",
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                noPreviewText.Bind(TextBlock.ForegroundProperty, noPreviewText.GetResourceObservable("Muted"));
                noPreview.Child = noPreviewText;

                // MaxWidth caps the text column at 110, which is what lets the CharacterEllipsis
                // trimming on the name take effect. A long name ends in an ellipsis instead of
                // widening the card.
                var details = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 110,
                    Margin = new Thickness(6, 0, 4, 0)
                };
                row.Children.Add(details);

                var nameText = new TextBlock
                {
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Text"));
                details.Children.Add(nameText);

                var sizeText = new TextBlock
                {
                    FontSize = 10
                };
                // Size is shown exactly as the item supplies it, so any formatting has to happen
                // before binding.
                sizeText.Bind(TextBlock.TextProperty, new Binding("Size"));
                sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("Muted"));
                sizeText.Bind(TextBlock.FontFamilyProperty, sizeText.GetResourceObservable("MonoFont"));
                details.Children.Add(sizeText);

                var removeButton = new Button
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                removeButton.Classes.Add("dangerIcon");
                removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveHint"));
                // An empty Binding passes the item itself as the command parameter, which tells
                // the command which picture to remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                // The button's own DataContext is the item, so the path climbs to the nearest
                // ItemsControl ancestor and reads the command from its DataContext. The command
                // only resolves once the card sits inside an ItemsControl.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveSupportPictureCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                // The geometry draws two diagonals spanning 3 to 11 on both axes, forming an X,
                // and Stretch.None keeps it at that drawn size.
                removeButton.Content = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M 3,3 L 11,11 M 11,3 L 3,11"),
                    Stretch = Stretch.None,
                    StrokeThickness = 1.4
                };
                row.Children.Add(removeButton);

                return card;
            }
        }
    }
}
