/*
 * Builds a TextBlock's inlines from a Format string, splitting at the first "{0}". Text before and
 * after becomes plain runs, and the placeholder becomes a hyperlink showing InlineText. A change
 * to any of the five dependency properties, a load, a theme change or a language change rebuilds
 * the whole inline list through UpdateInlines. The full sentence is also set as the automation
 * name, so a screen reader reads it as one piece.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TapToPairNotice.Helper;

namespace TapToPairNotice.Control
{
    public class FormattedTextBlock : TextBlock
    {
        /// <summary>
        /// All five properties share OnAnyPropertyChanged. Setting any one rebuilds the inlines at
        /// once, even during XAML initialization before Loaded.
        /// </summary>
        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register(
                "Format",
                typeof(string),
                typeof(FormattedTextBlock),
                new PropertyMetadata(null, OnAnyPropertyChanged));

        public static readonly DependencyProperty InlineTextProperty =
            DependencyProperty.Register(
                "InlineText",
                typeof(string),
                typeof(FormattedTextBlock),
                new PropertyMetadata(null, OnAnyPropertyChanged));

        public static readonly DependencyProperty HyperlinkForegroundProperty =
            DependencyProperty.Register(
                "HyperlinkForeground",
                typeof(Brush),
                typeof(FormattedTextBlock),
                new PropertyMetadata(null, OnAnyPropertyChanged));

        /// <summary>
        /// The handler is attached to each newly built hyperlink. Since inlines are rebuilt from
        /// scratch, the old hyperlink and its subscription are discarded rather than unsubscribed.
        /// </summary>
        public static readonly DependencyProperty HyperlinkClickProperty =
            DependencyProperty.Register(
                "HyperlinkClick",
                typeof(RoutedEventHandler),
                typeof(FormattedTextBlock),
                new PropertyMetadata(null, OnAnyPropertyChanged));

        /// <summary>
        /// Defaults to true. When false, the hyperlink leaves the tab order and is also disabled,
        /// so it cannot be clicked either.
        /// </summary>
        public static readonly DependencyProperty IsHyperlinkFocusableProperty =
            DependencyProperty.Register(
                "IsHyperlinkFocusable",
                typeof(bool),
                typeof(FormattedTextBlock),
                new PropertyMetadata(true, OnAnyPropertyChanged));

        public FormattedTextBlock()
        {
            // Static events are only subscribed while the control is loaded, so it can be collected.
            Loaded += FormattedTextBlock_Loaded;
            Unloaded += FormattedTextBlock_Unloaded;
        }

        private void FormattedTextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a repeated Loaded, as after re-parenting, from
            // subscribing the same handler twice.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
            // Rebuilds on load, so a theme or language change made while unloaded still shows.
            UpdateInlines();
        }

        private void FormattedTextBlock_Unloaded(object sender, RoutedEventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
        }


        public bool IsHyperlinkFocusable
        {
            get => (bool)GetValue(IsHyperlinkFocusableProperty);
            set => SetValue(IsHyperlinkFocusableProperty, value);
        }

        private void OnThemeChanged(ProgramTheme Theme)
        {
            UpdateInlines();
        }

        private void LanguageManager_LanguageChanged()
        {
            // The rebuild is queued at DataBind priority instead of run inline, which also brings
            // it onto this control's UI thread if the event is raised on another thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateInlines();
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        public string Format
        {
            get => (string)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        public string InlineText
        {
            get => (string)GetValue(InlineTextProperty);
            set => SetValue(InlineTextProperty, value);
        }

        public Brush HyperlinkForeground
        {
            get => (Brush)GetValue(HyperlinkForegroundProperty);
            set => SetValue(HyperlinkForegroundProperty, value);
        }

        public RoutedEventHandler HyperlinkClick
        {
            get => (RoutedEventHandler)GetValue(HyperlinkClickProperty);
            set => SetValue(HyperlinkClickProperty, value);
        }

        private static void OnAnyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FormattedTextBlock block)
            {
                block.UpdateInlines();
            }
        }

        private void UpdateInlines()
        {
            // Each call starts from nothing. An empty or null Format leaves the block empty and
            // returns before the automation name is touched, so an earlier name stays.
            this.Inlines.Clear();

            if (string.IsNullOrEmpty(Format))
            {
                return;
            }

            const string placeholder = "{0}";
            // Example: Format "Read the {0} first." with InlineText "guide" gives the run "Read
            // the ", the hyperlink "guide" and the run " first.". A second "{0}" would stay
            // literal in the suffix.
            var index = Format.IndexOf(placeholder, StringComparison.Ordinal);

            if (index < 0)
            {
                this.Inlines.Add(new Run(Format));
            }
            else
            {
                var prefix = Format.Substring(0, index);
                var suffix = Format.Substring(index + placeholder.Length);
                if (!string.IsNullOrEmpty(prefix))
                {
                    this.Inlines.Add(new Run(prefix));
                }
                // With empty InlineText the placeholder just vanishes and only prefix and suffix
                // show.
                if (!string.IsNullOrEmpty(InlineText))
                {
                    var hyperlink = new Hyperlink(new Run(InlineText))
                    {
                        Foreground = this.HyperlinkForeground,
                        Focusable = IsHyperlinkFocusable
                    };

                    KeyboardNavigation.SetIsTabStop(hyperlink, IsHyperlinkFocusable);

                    if (!IsHyperlinkFocusable)
                    {
                        hyperlink.IsEnabled = false; 
                    }

                    if (HyperlinkClick != null)
                    {
                        hyperlink.Click += HyperlinkClick;
                    }

                    this.Inlines.Add(hyperlink);
                }
                if (!string.IsNullOrEmpty(suffix))
                {
                    this.Inlines.Add(new Run(suffix));
                }
            }
            // Replace swaps every "{0}", unlike the split above; the example yields the name "Read
            // the guide first.".
            var accName = Format.Replace(placeholder, InlineText ?? "");
            if (!string.IsNullOrWhiteSpace(accName))
            {
                AutomationProperties.SetName(this, accName);
            }
            else
            {
                // A blank result removes the local name, so a stale sentence is not announced.
                this.ClearValue(AutomationProperties.NameProperty);
            }

        }

    }
}
