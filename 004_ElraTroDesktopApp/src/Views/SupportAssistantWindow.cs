/*
 * Provides a chat-style help window built entirely in code. Typed questions go to the view model's
 * assistant call, along with up to four earlier questions as context, and each reply appears as a
 * bubble with article buttons and a yes/no feedback row. A separate path runs the view model's
 * check-up and draws the results as a colour-coded card, keeping the latest results in a field.
 * Both paths append to one conversation panel through Add, which also scrolls to the end. Each
 * path disables its own button while its call is pending, and escalation packs the recent
 * questions and the last check-up summary into a new support request before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core.Support;
using ElraTro.Licensing;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The in-product assistant: answers from the knowledge base (typed question) or runs the
/// computer/network/server check-up.
/// </summary>
public sealed class SupportAssistantWindow : Window
{
    private readonly HelpSupportViewModel _vm;
    private readonly StackPanel _conversation;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input;
    private readonly Button _ask;
    private readonly Button _check;
    /// <summary>
    /// Every question asked in this window, in order. It supplies both the context sent with each
    /// new question and the bullet list in the escalation body.
    /// </summary>
    private readonly List<string> _questions = new();
    /// <summary>
    /// Null until a check-up has finished without throwing. While it is set, the problem-word
    /// check-up offer is hidden and the summary is appended to escalations.
    /// </summary>
    private List<CheckResult>? _lastCheckup;
    private string? _lastQuestionId;

    /// <summary>
    /// Whole-word, case-insensitive match on words that suggest a fault report. For example,
    /// "Printing not done" matches through print(ing)? not, while "sprint" does not because of the
    /// leading \b.
    /// </summary>
    private static readonly Regex ProblemWords = new(
        @"\b(not working|error|failed|fail|slow|stuck|hang|crash|cannot|can't|cant|unable|offline|sync|not syncing|not loading|blank|logout|logged out|sign[- ]?in|otp|licen[cs]e|locked|print(ing)? not|network|server)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public SupportAssistantWindow(HelpSupportViewModel vm)
    {
        _vm = vm;
        Title = "ElraTro assistant";
        Width = 720;
        Height = 640;
        MinWidth = 480;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F4F6F9"));

        _conversation = new StackPanel { Spacing = 10 };
        // AcceptsReturn is off, so Enter never adds a newline and can act as the submit key
        // through the KeyDown handler below.
        _input = new TextBox { Watermark = "Type your question… (Enter to ask)", AcceptsReturn = false, MaxLength = 1000 };
        _ask = new Button { Content = "Ask" };
        _check = new Button { Content = "Run a check-up" };
        _ask.Classes.Add("primary");
        _check.Classes.Add("secondary");
        var escalate = new Button { Content = "Not solved - send to support" };
        escalate.Classes.Add("secondary");
        escalate.Click += (_, _) => SendToSupport();

        _ask.Click += async (_, _) => await AskAsync();
        _check.Click += async (_, _) => await CheckupAsync();
        _input.KeyDown += async (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // The key is marked handled before the await, so the TextBox does not also process
                // this Enter while the question is pending.
                e.Handled = true;
                await AskAsync();
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) { Close(); e.Handled = true; }
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DockPanel.SetDock(buttons, Dock.Right);
        buttons.Children.Add(_check);
        buttons.Children.Add(escalate);
        // The buttons are added first and docked right. The title stack, added last and left
        // undocked, fills the remaining width.
        header.Children.Add(buttons);
        header.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "ElraTro assistant", FontSize = 16, FontWeight = FontWeight.Bold },
                new TextBlock
                {
                    Text = "Answers at any hour from ElraTro help articles. Never type passwords or OTPs here.",
                    FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                },
            },
        });

        _scroll = new ScrollViewer { Content = _conversation, Padding = new Thickness(4) };

        var inputRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(_ask, Dock.Right);
        _ask.Margin = new Thickness(8, 0, 0, 0);
        inputRow.Children.Add(_ask);
        inputRow.Children.Add(_input);

        // The header docks top and the input row bottom. The bordered conversation is added last,
        // so it takes all the height left between them.
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(inputRow, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(inputRow);
        root.Children.Add(new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")),
            BorderThickness = new Thickness(1),
            Child = _scroll,
        });
        Content = root;

        // The welcome runs only once the window is shown, so the popular-articles request does not
        // hold up construction.
        Opened += async (_, _) =>
        {
            _input.Focus();
            await WelcomeAsync();
        };
    }

    private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));

    /// <summary>
    /// Builds one chat bubble. The user's own text is blue, right-aligned and white; assistant text
    /// is light grey and left-aligned. Width is capped at 560, and the text is selectable so it can
    /// be copied.
    /// </summary>
    private static Border Bubble(string text, bool mine)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse(mine ? "#1976D2" : "#F1F5F9")),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            MaxWidth = 560,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new SelectableTextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = mine ? Brushes.White : Brushes.Black,
            },
        };
    }

    private void Add(Control c)
    {
        _conversation.Children.Add(c);
        // The scroll is queued at background priority rather than done inline, so it runs after
        // the new child has been measured and the end includes it.
        Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Each button's click captures its own article, so it opens that article's Id even after the
    /// loop has moved on.
    /// </summary>
    private WrapPanel ArticleChips(IEnumerable<SupportArticleDto> articles)
    {
        var wrap = new WrapPanel();
        foreach (var a in articles)
        {
            var chip = new Button
            {
                Content = "📄 " + a.Title,
                Margin = new Thickness(0, 4, 6, 0),
                FontSize = 12,
            };
            chip.Click += async (_, _) => await ShowArticleAsync(a.Id);
            wrap.Children.Add(chip);
        }
        return wrap;
    }

    private async Task WelcomeAsync()
    {
        Add(Bubble("Hello! Ask anything about ElraTro - sign-in, licence, billing, GST, printing, Tally, sync, branches… If something is not working, press \"Run a check-up\" first.", false));
        var popular = await _vm.PopularArticlesAsync();
        // With no popular articles, only the greeting bubble is shown and no heading is added.
        if (popular.Count > 0)
        {
            Add(new TextBlock { Text = "Popular answers", FontSize = 11, Foreground = Muted });
            Add(ArticleChips(popular));
        }
    }

    private async Task AskAsync()
    {
        var q = (_input.Text ?? string.Empty).Trim();
        // The IsEnabled check blocks a second question, from Enter or the button, while one is
        // still pending, because the button is disabled below until the call returns.
        if (q.Length == 0 || !_ask.IsEnabled) return;
        _input.Text = string.Empty;
        Add(Bubble(q, true));

        // The context is taken before the current question is recorded. After six questions,
        // asking the seventh sends questions three to six.
        var context = _questions.TakeLast(4).ToList();
        _questions.Add(q);

        _ask.IsEnabled = false;
        var wait = new TextBlock { Text = "Looking for the answer…", Foreground = Muted, FontSize = 12 };
        Add(wait);

        try
        {
            var answer = await _vm.AskAssistantAsync(q, context);
            _conversation.Children.Remove(wait);

            // A null answer means the call failed. The view model's Error text is shown if
            // present, and the finally block still re-enables Ask.
            if (answer == null)
            {
                Add(Bubble(_vm.Error ?? "The assistant could not be reached. Try again, or send the question to support.", false));
                return;
            }

            _lastQuestionId = answer.QuestionId;
            Add(Bubble(answer.Answer, false));
            if (answer.Articles is { Count: > 0 })
                Add(ArticleChips(answer.Articles));

            var feedback = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            feedback.Children.Add(new TextBlock { Text = "Did this solve it?", Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            var yes = new Button { Content = "👍 Yes", FontSize = 12 };
            var no = new Button { Content = "👎 No", FontSize = 12 };
            // Feedback is tied to the first linked article, or to none when the answer has no
            // articles.
            var articleId = answer.Articles?.FirstOrDefault()?.Id;
            yes.Click += async (_, _) =>
            {
                // Disabling the whole row disables both buttons, so each answer takes only one
                // vote.
                feedback.IsEnabled = false;
                await _vm.AssistantFeedbackAsync(answer.QuestionId, articleId, true);
                Add(new TextBlock { Text = "Glad it helped.", Foreground = Brushes.SeaGreen, FontSize = 12 });
            };
            no.Click += async (_, _) =>
            {
                feedback.IsEnabled = false;
                await _vm.AssistantFeedbackAsync(answer.QuestionId, articleId, false);
                OfferSupport();
            };
            feedback.Children.Add(yes);
            feedback.Children.Add(no);
            Add(feedback);

            // Offer the check-up once the question sounds like a problem report.
            if (ProblemWords.IsMatch(q) && _lastCheckup == null)
            {
                var check = new Button { Content = "Check this computer and the server for the usual causes", FontSize = 12 };
                check.Click += async (_, _) => await CheckupAsync();
                Add(check);
            }
        }
        finally
        {
            _ask.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shown after a "No" vote. It uses the same escalation as the header button but in primary
    /// style.
    /// </summary>
    private void OfferSupport()
    {
        var escalate = new Button { Content = "Not solved - send to support (with the check-up)" };
        escalate.Classes.Add("primary");
        escalate.Click += (_, _) => SendToSupport();
        Add(escalate);
    }

    private async Task CheckupAsync()
    {
        // Both the header button and the in-chat offer land here, so the disabled state stops a
        // second check-up from starting while one is running.
        if (!_check.IsEnabled) return;
        _check.IsEnabled = false;
        var wait = new TextBlock { Text = "Checking the network, server, clock, licence, Tally sync, disk…", Foreground = Muted, FontSize = 12 };
        Add(wait);
        try
        {
            var results = await _vm.RunCheckupAsync();
            _lastCheckup = results;
            _conversation.Children.Remove(wait);
            Add(CheckupCard(results));
        }
        catch (Exception ex)
        {
            _conversation.Children.Remove(wait);
            // GetBaseException unwraps nested exceptions so the innermost message is shown instead
            // of a wrapper's.
            Add(Bubble("The check-up could not finish: " + ex.GetBaseException().Message, false));
        }
        finally
        {
            _check.IsEnabled = true;
        }
    }

    private static Control CheckupCard(List<CheckResult> results)
    {
        // The heading depends on the worst status. Warn and Ok have their own wording; any other
        // value gets the "likely cause" heading.
        var worst = SupportCheckup.Worst(results);
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = worst == CheckStatus.Warn ? "Check-up: a few things to look at."
                 : worst == CheckStatus.Ok ? "Check-up: everything looks fine."
                 : "Check-up: found the likely cause.",
            FontWeight = FontWeight.Bold,
        });
        // Rows sort Fail, Warn, Ok and then everything else. OrderBy is stable, so checks with the
        // same status keep their original order.
        foreach (var r in results.OrderBy(x => x.Status == CheckStatus.Fail ? 0 : x.Status == CheckStatus.Warn ? 1 : x.Status == CheckStatus.Ok ? 2 : 3))
        {
            var (label, bg, fg) = r.Status switch
            {
                CheckStatus.Ok => ("OK", "#E8F5EC", "#067647"),
                CheckStatus.Warn => ("Check", "#FFF4E5", "#B54708"),
                CheckStatus.Fail => ("Problem", "#FDECEC", "#B42318"),
                _ => ("Skipped", "#F2F4F7", "#475467"),
            };
            var row = new StackPanel { Spacing = 2 };
            var head = new WrapPanel();
            head.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse(bg)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1),
                Margin = new Thickness(0, 0, 8, 0),
                MinWidth = 64,
                Child = new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.Parse(fg)), FontWeight = FontWeight.SemiBold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center },
            });
            head.Children.Add(new TextBlock { Text = r.Title + "  ", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new TextBlock { Text = r.Detail, Foreground = Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 460 });
            row.Children.Add(head);
            // A fix is shown only for checks that are not Ok. Its 72-pixel left margin equals the
            // badge's 64 minimum width plus its 8 right margin, which lines it up under the title.
            if (r.Fix != null && r.Status != CheckStatus.Ok)
                row.Children.Add(new TextBlock { Text = "→ " + r.Fix, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(72, 0, 0, 0) });
            stack.Children.Add(row);
        }
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Child = stack,
        };
    }

    private async Task ShowArticleAsync(string id)
    {
        // An unknown or unavailable article does nothing, so no empty window is opened.
        var a = await _vm.ArticleAsync(id);
        if (a == null) return;
        var w = new Window { Title = a.Title, Width = 600, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        w.Content = new ScrollViewer
        {
            Padding = new Thickness(18),
            Content = new SelectableTextBlock { Text = a.Body, TextWrapping = TextWrapping.Wrap },
        };
        // The article opens as a dialog owned by this window and is awaited until it is closed.
        await w.ShowDialog(this);
    }

    private void SendToSupport()
    {
        // With no questions asked yet, whatever is in the input box is used instead. If that is
        // also empty, the subject falls back to "Help needed".
        var question = _questions.LastOrDefault() ?? (_input.Text ?? string.Empty).Trim();
        var subject = question.Length > 0 ? question : "Help needed";
        // The body lists at most the last five questions as "- " bullets. With only typed text it
        // is that text, and the check-up summary follows after a blank line when one exists.
        var body = (_questions.Count > 0
                ? "Asked the assistant:\n" + string.Join("\n", _questions.TakeLast(5).Select(x => "- " + x))
                : question)
            + (_lastCheckup != null ? "\n\n" + SupportCheckup.Summary(_lastCheckup) : string.Empty);
        // The subject is cut to 150 characters, so a long question becomes its first 150
        // characters while the full text stays in the body.
        _vm.NewRequestWith(subject.Length > 150 ? subject[..150] : subject, body.Trim());
        _ = _lastQuestionId;
        Close();
    }
}
