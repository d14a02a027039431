using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Mivovo;

/// Bubble text, uniform across messages and in composer previews
public class MessageTextView : RichTextBox
{
    private readonly Paragraph _paragraph;

    public MessageTextView()
    {
        _paragraph = new Paragraph { Margin = new Thickness(0) };

        IsReadOnly = true;
        IsDocumentEnabled = true;
        IsUndoEnabled = false;
        IsReadOnlyCaretVisible = false;
        AcceptsReturn = false;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        Cursor = Cursors.IBeam;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        FocusVisualStyle = null;
        Document = new FlowDocument(_paragraph) { PagePadding = new Thickness(0) };
        //the default template hosts a ScrollViewer that never auto-hides, drawing a
        //permanent empty scrollbar on the right edge of every bubble
        Template = MakeTemplate();
        //palette blurple, not SystemColors.HighlightBrush -- the theme clears that (black)
        SelectionBrush = new SolidColorBrush(Color.FromRgb(88, 101, 242));
        SelectionOpacity = 0.45;

        //copy the rendered text, inline-code markers stripped
        DataObject.AddCopyingHandler(this, OnCopying);

        //the parent menu only appears late with the visual tree, so apply it on Loaded
        Loaded += OnLoaded;

        //clear the selection when focus leaves, except to a menu opened on this bubble
        LostKeyboardFocus += OnLostKeyboardFocus;
    }

    /// The per-message paragraph, cleared and styled for fresh content
    internal InlineCollection Fresh()
    {
        _paragraph.Inlines.Clear();
        // Fonts and colour are copied from the control on every fill, so later style changes reach
        // the document.
        Document.FontFamily = FontFamily;
        Document.FontSize = FontSize;
        Document.Foreground = Foreground;
        Document.TextAlignment = TextAlignment.Left;
        return _paragraph.Inlines;
    }

    /// Selected text as rendered, markdown markers on inline `code` spans stripped
    public string SelectedPlainText()
    {
        // An empty selection yields "", which makes OnCopying put nothing on the clipboard.
        if (Selection.IsEmpty)
            return "";
        var sb = new System.Text.StringBuilder();
        var end = Selection.End;
        var pos = Selection.Start;
        // A null position means the document ended before the selection end.
        while (pos is not null && pos.CompareTo(end) < 0)
        {
            switch (pos.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.Text:
                    var run = pos.GetTextInRun(LogicalDirection.Forward);
                    var next = pos.GetPositionAtOffset(run.Length, LogicalDirection.Forward);
                    // This run crosses the selection end (or ends the document), so only the part
                    // up to end is taken.
                    if (next is null || next.CompareTo(end) > 0)
                    {
                        sb.Append(new TextRange(pos, end).Text);
                        return sb.ToString();
                    }
                    sb.Append(run);
                    pos = next;
                    break;
                case TextPointerContext.ElementStart:
                case TextPointerContext.EmbeddedElement:
                    //embedded containers carry their copy text in Tag
                    if (pos.GetAdjacentElement(LogicalDirection.Forward) is InlineUIContainer ic && ic.Tag is string raw)
                    {
                        sb.Append(raw);
                        // Jump past the whole container so its inner visuals add no text of their
                        // own.
                        pos = ic.ElementEnd;
                    }
                    else
                        pos = pos.GetNextContextPosition(LogicalDirection.Forward);
                    break;
                default:
                    pos = pos.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }
        return sb.ToString();
    }

    private void OnCopying(object sender, DataObjectCopyingEventArgs e)
    {
        var text = SelectedPlainText();
        // The built-in copy is always cancelled, even for empty text, so raw markers never reach
        // the clipboard.
        e.CancelCommand();
        if (text.Length == 0)
            return;
        //clipboard is exclusive -- instant ctrl+c right after a selection can transiently fail
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
            }
            catch (ExternalException)
            {
                System.Threading.Thread.Sleep(30);
                continue;
            }
            // Success ends the retries.
            break;
        }
    }

    /// No menu of its own: adopt the nearest ancestor's, else an empty collapsed one so
    /// the default text box menu never shows
    private void UseParentMenu()
    {
        // A menu already assigned is left alone.
        if (ContextMenu is not null)
            return;
        for (var anc = VisualTreeHelper.GetParent(this); anc is not null; anc = VisualTreeHelper.GetParent(anc))
            if (anc is FrameworkElement fe && fe.ContextMenu is { } shared)
            {
                ContextMenu = shared;
                return;
            }
        ContextMenu = new ContextMenu { Visibility = Visibility.Collapsed };
    }

    //no inner text scrolling -- when a long message outgrows its bubble the wheel goes
    //to the outer message list instead of scrolling inside the text
    protected override void OnMouseWheel(MouseWheelEventArgs e) { /* let bubbling handle it */ }

    /// ScrollViewer host without scrollbars, unfocusable so it never takes focus itself
    private static ControlTemplate MakeTemplate()
    {
        var template = new ControlTemplate(typeof(RichTextBox));
        var factory = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        factory.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        factory.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        factory.SetValue(MarginProperty, new Thickness(0));
        factory.SetValue(PaddingProperty, new Thickness(0));
        // With an unfocusable host, clicks give focus to the text box, which keeps the selection
        // logic here.
        factory.SetValue(FocusableProperty, false);
        template.VisualTree = factory;
        return template;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UseParentMenu();
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var newFocus = e.NewFocus;
        //opening the menu must keep the selection it acts on
        if (newFocus is ContextMenu || newFocus is MenuItem)
            return;
        // Collapsing to the start clears the selection without changing the content.
        Selection.Select(Document.ContentStart, Document.ContentStart);
    }
}
