/*
 * A WPF card that shows one LivePresentation snapshot as a circular badge, a heading, a detail
 * line and a retry button that invokes the supplied action. Apply copies the title and detail into
 * the text blocks and derives the visibility of the card, the retry button, the glyph and the
 * spinning arc from Phase, Busy and CanRetry. It also sets the automation name from the text, so
 * assistive tools get the status whether or not anything animates. The spinning flag is shared by
 * Apply and StopAnimation and keeps the rotation from being restarted on repeated busy updates.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>Native progress card. It exposes label and retry semantics independent
/// of animation.</summary>
internal sealed class LiveStatusCard : Border
{
    private readonly Grid badge;
    private readonly TextBlock glyph, heading, detail;
    private readonly System.Windows.Shapes.Path arc;
    private readonly RotateTransform rotation = new(0);
    private readonly Button retry;
    /// <summary>
    /// True while the endless rotation runs, so a second busy Apply does not restart it from zero.
    /// </summary>
    private bool spinning;
    internal bool Spinning => spinning;
    internal LivePresentation Presentation { get; private set; }

    public LiveStatusCard(Action retryAction)
    {
        badge = new Grid { Width = 58, Height = 58, Margin = new Thickness(0, 0, 0, 18) };
        glyph = Ui.Label("!", 25, Ui.Accent, true);
        heading = Ui.Label(string.Empty, 21, Ui.Text, true);
        detail = Ui.Label(string.Empty, 14, Ui.Muted, false);
        MaxWidth = 360;
        Padding = new Thickness(24);
        Margin = new Thickness(18);
        CornerRadius = new CornerRadius(22);
        Background = Ui.Brush("#191E25"); BorderBrush = Ui.Brush("#303945"); BorderThickness = new Thickness(1);
        HorizontalAlignment = HorizontalAlignment.Center; VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = Ui.Brush("#29404A"), StrokeThickness = 4, Margin = new Thickness(6) });
        // Centre (29,29) and radius 21 fit the 58-wide badge; the large clockwise arc from the top
        // point to the left point draws three quarters of a circle, which the shared rotation
        // spins about its own centre.
        arc = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 29,8 A 21,21 0 1 1 8,29"), Stroke = Ui.Accent, StrokeThickness = 4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, RenderTransform = rotation, RenderTransformOrigin = new Point(.5, .5) };
        badge.Children.Add(arc);
        glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(glyph);
        heading.TextAlignment = detail.TextAlignment = TextAlignment.Center;
        heading.TextWrapping = detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 10, 0, 18);
        retry = Ui.Button("Повторить", retryAction, true);
        retry.Tag = "live-status-retry"; retry.HorizontalAlignment = HorizontalAlignment.Center; retry.MinWidth = 136;
        Child = Ui.Stack(badge, heading, detail, retry);
        Tag = "live-status-card";
        // Stops the endless animation when the card leaves the visual tree.
        Unloaded += (_, _) => StopAnimation();
    }

    internal void Apply(LivePresentation presentation)
    {
        Presentation = presentation;
        heading.Text = presentation.Title;
        detail.Text = presentation.Detail;
        // Closed and Connected hide the whole card; every other phase shows it.
        Visibility = presentation.Phase is LivePhase.Closed or LivePhase.Connected ? Visibility.Collapsed : Visibility.Visible;
        retry.Visibility = presentation.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        retry.IsEnabled = presentation.CanRetry;
        // Failed shows "!", Ended shows "✓" and any other phase shows "…"; the glyph appears only
        // when not busy.
        glyph.Text = presentation.Phase == LivePhase.Failed ? "!" : presentation.Phase == LivePhase.Ended ? "✓" : "…";
        glyph.Visibility = presentation.Busy ? Visibility.Collapsed : Visibility.Visible;
        arc.Visibility = presentation.Busy ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(this, $"{presentation.Title}. {presentation.Detail}");
        // Busy while already spinning changes nothing, busy while stopped starts a one-second 0 to
        // 360 loop, and not busy stops it.
        if (presentation.Busy && !spinning)
        {
            spinning = true;
            rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
            { RepeatBehavior = RepeatBehavior.Forever });
        }
        else if (!presentation.Busy) StopAnimation();
    }
    /// <summary>
    /// Passing null removes the animation from the angle, which returns to its base value of 0.
    /// </summary>
    private void StopAnimation()
    { rotation.BeginAnimation(RotateTransform.AngleProperty, null); spinning = false; }
}
