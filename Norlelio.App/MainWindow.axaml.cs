/*
 * Code-behind for the main window: it loads the XAML, registers the EmptyToGone converter as a
 * resource, and gives each list an item template built in code. It also lends the view model a
 * picture file picker and guards closing. OnClosing cancels the close and asks the view model for
 * confirmation, then closes again once the user agrees. OnClosed disposes the view model. Support
 * rows become bubbles that bind by name, through reflection, to row properties such as Body,
 * Attachments and Caption, and each attachment becomes a tile showing either an image or a
 * labelled placeholder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Norlelio.App.ViewModels;

namespace Norlelio.App;

/// <summary>
/// The client window. Support-chat message bubbles and their attachment tiles are built here.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The builders below are the item templates of the lists in MainWindow.axaml. The bubble
        // builder looks the converter up, so it is in place before any list realises.
        Resources["EmptyToGone"] = CreateEmptyToGoneConverter(null!);
        PictureList.ItemTemplate = new FuncDataTemplate<PendingPicture>((_, _) => ListTemplates.BuildPictureCard());
        AccountList.ItemTemplate = new FuncDataTemplate<AccountOption>((_, _) => ListTemplates.BuildAccountRow());
        NodeList.ItemTemplate = new FuncDataTemplate<NodeOption>((_, _) => ListTemplates.BuildNodeRow());
        LanguageList.ItemsPanel = new FuncTemplate<Panel?>(() => ListTemplates.BuildLanguagePanel());
        LanguageList.ItemTemplate = new FuncDataTemplate<LanguageOption>((_, _) => ListTemplates.BuildLanguageLink());
        // BuildMessageBubble is an instance method because it reads the converter through
        // this.FindResource.
        SupportList.ItemTemplate = new FuncDataTemplate<SupportRow>((_, _) => BuildMessageBubble());
    }

    /// <summary>
    /// Set only after the user confirms, so the second Close call re-enters OnClosing and passes
    /// straight through instead of asking again.
    /// </summary>
    bool _exitConfirmed;

    // The view model has no window of its own, so the file picker for support pictures is lent
    // to it here.
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Only a MainViewModel data context receives the picker.
        if (DataContext is MainViewModel vm)
            vm.PickPictureFiles = PickPictureFilesAsync;
    }

    private async Task<string[]?> PickPictureFilesAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });
        // Picked files with no local path make TryGetLocalPath return null, and OfType<string>
        // drops them, so the array can be shorter than the selection. This method never returns
        // null itself.
        return [.. files.Select(f => f.TryGetLocalPath()).OfType<string>()];
    }

    // While the tunnel may be up, closing waits for the confirm dialog and goes ahead only on yes.
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Leaves the close alone if another handler already cancelled it, if the user has already
        // confirmed, or if the view model needs no confirmation.
        if (e.Cancel || _exitConfirmed || DataContext is not MainViewModel { ExitNeedsConfirmation: true } vm)
            return;
        // Cancel is set before the await, because an async void override hands control back to its
        // caller at the first await, and the close decision is read at that point.
        e.Cancel = true;
        if (!await vm.ConfirmExitAsync()) return;
        _exitConfirmed = true;
        Close();
    }

    // The view model disposes the VPN controller, which takes the tunnel down.
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        (DataContext as MainViewModel)?.Dispose();
    }

    /// <summary>
    /// Calls the converter's ProvideValue so that the markup extension can be stored as a resource
    /// from code.
    /// </summary>
    private static object CreateEmptyToGoneConverter(IServiceProvider services) =>
        new EmptyToGoneConverter().ProvideValue(services);

    private Control BuildMessageBubble()
    {
        var bubble = new Border();
        bubble.Classes.Add("bubble");
        // Toggles the style classes mine and announce from the row's flags, and takes the
        // horizontal alignment from its Side value.
        bubble.BindClass("mine", new ReflectionBinding("IsMine"), null);
        bubble.BindClass("announce", new ReflectionBinding("IsAnnouncement"), null);
        bubble.Bind(Layoutable.HorizontalAlignmentProperty, new ReflectionBinding("Side"));

        var body = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19,
        };
        body.Bind(TextBlock.TextProperty, new ReflectionBinding("Body"));
        // Bound through a resource observable, so the colour follows any later change to the Text
        // resource.
        body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("Text"));
        // FindResource walks up from the window, which is why the constructor registers
        // EmptyToGone before any template runs.
        body.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Body")
        {
            Converter = (IValueConverter?)this.FindResource("EmptyToGone"),
        });

        // Attachments wrap horizontally, and every item becomes a tile whatever its type.
        var attachments = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(CreateHorizontalWrapPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAttachmentTile()),
        };
        attachments.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Attachments"));
        attachments.Bind(Layoutable.MarginProperty, new ReflectionBinding("AttachmentsMargin"));
        attachments.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasAttachments"));

        var caption = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 10,
        };
        caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Caption"));
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("Muted"));

        var stack = new StackPanel();
        stack.Children.Add(body);
        stack.Children.Add(attachments);
        stack.Children.Add(caption);

        bubble.Child = stack;
        return bubble;
    }

    private static Panel CreateHorizontalWrapPanel() =>
        new WrapPanel { Orientation = Orientation.Horizontal };

    private static Control BuildAttachmentTile()
    {
        // A fixed 64 by 64 tile with a 6 px gap on the right. UniformToFill makes the image cover
        // both sides, so a 200 by 100 picture scales to 128 by 64, and ClipToBounds cuts off the
        // extra 64 px of width.
        var tile = new Panel
        {
            Width = 64,
            Height = 64,
            Margin = new Thickness(0, 0, 6, 0),
            ClipToBounds = true,
        };

        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new ReflectionBinding("Image"));
        image.Bind(ToolTip.TipProperty, new ReflectionBinding("Label"));
        image.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasImage"));
        tile.Children.Add(image);

        // The image and this placeholder share the panel and stack on top of each other. Their
        // visibility comes from the separate flags HasImage and ShowPlaceholder.
        var placeholder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        placeholder.Bind(Border.BackgroundProperty, placeholder.GetResourceObservable("Surface"));
        placeholder.Bind(Border.BorderBrushProperty, placeholder.GetResourceObservable("Stroke"));
        placeholder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowPlaceholder"));

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 9,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(3),
        };
        // The placeholder shows Label as text, while the image carries the same Label only as its
        // tooltip.
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Muted"));

        placeholder.Child = label;
        tile.Children.Add(placeholder);
        return tile;
    }
}
