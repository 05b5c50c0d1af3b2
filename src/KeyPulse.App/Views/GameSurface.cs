/*
 * Draws the arcade games in a fixed 1000×500 logical field that is scaled uniformly and centred
 * within the element's actual size. OnRender draws Aim targets and Invaders words from whichever
 * engines are set. It shows a prompt when no engine is set or Paused is true. GamePoint inverts
 * the same offset and scale to map element coordinates into game coordinates. The property setters
 * do not call InvalidateVisual, so a redraw after a state change depends on the caller.
 */
using System.Windows;
using System.Windows.Media;
using KeyPulse.Core.Arcade;

namespace KeyPulse.App.Views;

public sealed class GameSurface : FrameworkElement
{
    public AimEngine? Aim { get; set; }

    public InvadersEngine? Invaders { get; set; }

    public string Color { get; set; } = "#71DFBF";

    public bool Paused { get; set; }

    public GameSurface()
    {
        Height = 320;
        MinHeight = 140;
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
    }

    /// <summary>
    /// Picks the smaller of the two ratios so the whole field fits: an 800×300 element gives
    /// min(0.8, 0.6) = 0.6. The .01 floor keeps GamePoint from dividing by zero before layout has
    /// given the element a size.
    /// </summary>
    private double Scale => Math.Max(.01, Math.Min(ActualWidth / 1000, ActualHeight / 500));

    public Point GamePoint(Point point)
    {
        // Undoes the render transforms by subtracting the centring offset and then dividing by
        // Scale. For an 800×300 element at scale 0.6, the x offset is (800-600)/2 = 100 and the y
        // offset is 0, so point (400,150) maps to (500,250).
        return new((point.X - (ActualWidth - 1000 * Scale) / 2) / Scale, (point.Y - (ActualHeight - 500 * Scale) / 2) / Scale);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The background is drawn before any transform is pushed, so it fills the whole element
        // rather than only the scaled field.
        dc.DrawRoundedRectangle((Brush)Application.Current.Resources["BackgroundBrush"], new Pen((Brush)Application.Current.Resources["BorderBrush"], 1), new Rect(0,0,ActualWidth,ActualHeight), 12,12);
        dc.PushTransform(new TranslateTransform((ActualWidth - 1000 * Scale) / 2, (ActualHeight - 500 * Scale) / 2));
        dc.PushTransform(new ScaleTransform(Scale, Scale));
        Brush targetFill;
        // Color is parsed again on every render. A string BrushConverter cannot read falls back to
        // Aquamarine.
        try { targetFill = (Brush)new BrushConverter().ConvertFromString(Color)!; }
        catch { targetFill = Brushes.Aquamarine; }
        if (Aim is not null)
        {
            foreach (var target in Aim.Targets)
            {
                dc.DrawEllipse(targetFill, null, new(target.X,target.Y), target.Radius, target.Radius);
                dc.DrawEllipse(null, new Pen(Brushes.Black, 2), new(target.X,target.Y), target.Radius*.38,target.Radius*.38);
                // The bar under each target shrinks from 2×Radius to zero as Age approaches Life,
                // and stays empty once Age reaches or exceeds Life.
                dc.DrawLine(new Pen(Brushes.White,3),
                    new(target.X-target.Radius,target.Y+target.Radius+6),
                    new(target.X-target.Radius+2*target.Radius*Math.Max(0,1-target.Age/target.Life),target.Y+target.Radius+6));
            }
        }
        if (Invaders is not null)
        {
            dc.DrawLine(new Pen(Brushes.IndianRed,2),new(0,475),new(1000,475));
            foreach (var enemy in Invaders.Targets)
            {
                FormattedText formatted = new(enemy.Text,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new("Consolas"),24,targetFill,1);
                // The first Progress characters of the word are recoloured gold.
                if(enemy.Progress>0)formatted.SetForegroundBrush(Brushes.Gold,0,enemy.Progress);
                // Keeps the word inside 8..992 of the field. The Math.Max keeps the clamp range
                // valid when a word is wider than 984 units, pinning it at 8.
                double left = Math.Clamp(enemy.X-formatted.Width/2,8,Math.Max(8,992-formatted.Width));
                dc.DrawRoundedRectangle((Brush)Application.Current.Resources["RaisedBrush"],null,new Rect(left-7,enemy.Y-4,formatted.Width+14,36),6,6);
                dc.DrawText(formatted,new(left,enemy.Y));
            }
        }
        if ((Aim is null && Invaders is null) || Paused)
        {
            FormattedText prompt = new(Paused ? "PAUSED" : "READY WHEN YOU ARE",System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new("Segoe UI"),24,(Brush)Application.Current.Resources["MutedBrush"],1);
            dc.DrawText(prompt,new(500-prompt.Width/2,230));
        }
        // The two Pops match the translate and scale transforms pushed above.
        dc.Pop();
        dc.Pop();
    }
}
