/*
 * Sizes and places dialog buttons and inputs from lengths given at 96 DPI, scaled by a source
 * control's DPI. Buttons get at least a standard width and height but grow to their preferred
 * size, and inputs get a minimum height. CreateInputPanel builds a row with one stretching input
 * and fixed controls packed to its right, and lays it out again whenever the panel resizes or lays
 * out.
 */
namespace LargeFileViewer.Utils;

public static class DialogLayoutHelper
{
    public const int StandardButtonWidth = 75;
    public const int SmallButtonWidth = 72;
    public const int WideButtonWidth = 96;
    public const int SideButtonWidth = 112;
    public const int StandardButtonHeight = 23;
    public const int InputPanelHeight = 28;
    public const int StandardInputHeight = 24;

    /// <summary>
    /// Scales a 96-DPI length: at 120 DPI, 23 becomes 23 × 1.25 = 28.75, which rounds to 29.
    /// </summary>
    public static int Dpi( Control control, int value ) =>
        (int)Math.Round( value * (control.DeviceDpi / 96f) );

    public static void ConfigureButton( Control dpiSource, Button button, int minWidth = StandardButtonWidth )
    {
        button.Padding = Padding.Empty;
        // Padding is cleared before measuring so the preferred size reflects the content alone;
        // AutoSize is then turned off so the size set here is kept.
        var preferred = button.GetPreferredSize( Size.Empty );
        var width = Math.Max( Dpi( dpiSource, minWidth ), preferred.Width );
        var height = Math.Max( Dpi( dpiSource, StandardButtonHeight ), preferred.Height );
        button.AutoSize = false;
        button.Size = new Size( width, height );
        button.MinimumSize = button.Size;
        button.Margin = new Padding( 0, 0, Dpi( dpiSource, 6 ), Dpi( dpiSource, 4 ) );
    }

    public static void ConfigureStackButton( Control dpiSource, Button button, int minWidth = SideButtonWidth )
    {
        button.Padding = Padding.Empty;
        int height = Math.Max( Dpi( dpiSource, StandardButtonHeight ), button.GetPreferredSize( Size.Empty ).Height );
        button.AutoSize = false;
        // Width is fixed at the scaled minimum instead of growing to fit the text, so long
        // captions are cut short with an ellipsis.
        button.Size = new Size( Dpi( dpiSource, minWidth ), height );
        button.MinimumSize = button.Size;
        button.Margin = new Padding( 0, 0, 0, Dpi( dpiSource, 6 ) );
        button.AutoEllipsis = true;
        button.UseVisualStyleBackColor = true;
    }

    public static void ConfigureInput( Control dpiSource, Control input, bool dockFill = true )
    {
        if ( dockFill ) input.Dock = DockStyle.Fill;
        input.Margin = new Padding( 0, Dpi( dpiSource, 1 ), 0, Dpi( dpiSource, 1 ) );

        var height = Math.Max( input.PreferredSize.Height, Dpi( dpiSource, StandardInputHeight ) );
        input.MinimumSize = new Size( 0, height );

        if ( input is TextBox textBox )
        {
            // A single-line TextBox keeps its own height while AutoSize is on, so AutoSize is
            // turned off before the height is set.
            textBox.AutoSize = false;
            textBox.Height = height;
        }
        else if ( input is ComboBox combo )
        {
            combo.IntegralHeight = false;
            combo.ItemHeight = Math.Max( combo.ItemHeight, Dpi( dpiSource, 19 ) );
            combo.Height = height;
        }
    }

    public static Panel CreateInputPanel( Control dpiSource, Control fillControl, params Control[] rightControls )
    {
        ConfigureInput( dpiSource, fillControl, dockFill: false );
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Height = Dpi( dpiSource, InputPanelHeight ),
            MinimumSize = new Size( 0, Dpi( dpiSource, InputPanelHeight ) ),
            Margin = Padding.Empty
        };

        // The fill input is placed by hand instead of docked, because Layout below gives it
        // whatever width the right-side controls leave.
        fillControl.Dock = DockStyle.None;
        fillControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        fillControl.Left = 0;
        fillControl.Top = Dpi( dpiSource, 2 );
        fillControl.Width = panel.Width;
        panel.Controls.Add( fillControl );

        foreach ( var control in rightControls )
        {
            if ( control is Button button )
                ConfigureButton( dpiSource, button );
            else if ( control is TextBox or ComboBox )
                ConfigureInput( dpiSource, control, dockFill: false );

            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.Add( control );
        }

        // The panel is at least its standard height, and at least 4 scaled pixels taller than
        // every control in it.
        var height = Dpi( dpiSource, InputPanelHeight );
        height = Math.Max( height, fillControl.Height + Dpi( dpiSource, 4 ) );
        foreach ( var control in rightControls )
            height = Math.Max( height, control.Height + Dpi( dpiSource, 4 ) );
        panel.Height = height;
        panel.MinimumSize = new Size( 0, height );

        // Places the right-side controls from last to first, moving right to left with 4-pixel
        // gaps, and bottom-aligns them 2 pixels above the panel's bottom edge; the fill input gets
        // the width that is left. At 96 DPI, with a width of 300 and two 75-pixel buttons, the
        // last button sits at 225, the first at 146, and the input gets a width of 142.
        void Layout()
        {
            var spacing = Dpi( dpiSource, 4 );
            int right = panel.ClientSize.Width;
            int centerY = Math.Max( 0, panel.ClientSize.Height - Dpi( dpiSource, 2 ) );
            for ( int i = rightControls.Length - 1; i >= 0; i-- )
            {
                var control = rightControls[ i ];
                control.Top = Math.Max( 0, centerY - control.Height );
                right -= control.Width;
                control.Left = Math.Max( 0, right );
                right -= spacing;
            }

            fillControl.Width = Math.Max( 0, right );
            fillControl.Top = Math.Max( 0, centerY - fillControl.Height );
        }

        panel.SizeChanged += ( _, _ ) => Layout();
        panel.Layout += ( _, _ ) => Layout();
        return panel;
    }
}
