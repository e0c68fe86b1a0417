/*
 * Renders one sensor reading as a text label whose color, size, font, weight and shadow style come
 * from a SensorConfig. UpdateItem is the single entry point: it sets visibility, copies the text
 * into MainText and the four Out blocks, and re-applies styling only when the styling fields
 * differ from the snapshot in _currentConfig. Outline mode shows the Out copies and puts a thin
 * shadow on MainText, while Shadow mode hides them and uses a wider, offset shadow. The two
 * effects are static and frozen, so every instance shares the same objects.
 */
using System.Windows.Controls;
using System.Windows.Media;
using BrinoRio.Core.Models;

namespace BrinoRio
{
    public partial class OverlayTextItem : UserControl
    {
        /// <summary>
        /// Snapshot of the styling last applied. It stays null until the first enabled update, so
        /// that call always styles the control. DecimalPlaces is copied in but never compared.
        /// </summary>
        private SensorConfig? _currentConfig;
        private static readonly System.Windows.Media.Effects.DropShadowEffect s_outlineEffect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 2, ShadowDepth = 0, Color = Colors.Black, Opacity = 1.0 };
        private static readonly System.Windows.Media.Effects.DropShadowEffect s_shadowEffect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 2, Direction = 315, Color = Colors.Black, Opacity = 0.95 };

        /// <summary>
        /// Freezing makes the shared effects immutable, which lets one instance be assigned as the
        /// Effect of every OverlayTextItem.
        /// </summary>
        static OverlayTextItem()
        {
            if (s_outlineEffect.CanFreeze) s_outlineEffect.Freeze();
            if (s_shadowEffect.CanFreeze) s_shadowEffect.Freeze();
        }

        public OverlayTextItem()
        {
            InitializeComponent();
        }

        public void UpdateItem(string text, SensorConfig config)
        {
            // A null config leaves the control exactly as it was.
            if (config == null) return;

            System.Windows.Visibility vis = config.Enabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (this.Visibility != vis) this.Visibility = vis;
            // A disabled item is collapsed and returns before the snapshot changes, so styling
            // resumes from the old snapshot once it is re-enabled.
            if (!config.Enabled) return;

            // The text is copied to all five blocks so the Out copies always match MainText.
            // Writing only on change avoids needless relayout.
            if (MainText.Text != text)
            {
                MainText.Text = text;
                Out1.Text = text;
                Out2.Text = text;
                Out3.Text = text;
                Out4.Text = text;
            }

            // Skip visual/style updates if config has not changed
            if (_currentConfig != null &&
                _currentConfig.Color == config.Color &&
                _currentConfig.FontSize == config.FontSize &&
                _currentConfig.FontFamily == config.FontFamily &&
                _currentConfig.FontWeight == config.FontWeight &&
                _currentConfig.ShadowStyle == config.ShadowStyle)
            {
                return;
            }

            // The next call's skip check compares against this copy of the incoming values.
            _currentConfig = new SensorConfig(
                Enabled: config.Enabled,
                Color: config.Color,
                FontSize: config.FontSize,
                ShadowStyle: config.ShadowStyle,
                DecimalPlaces: config.DecimalPlaces,
                FontFamily: config.FontFamily,
                FontWeight: config.FontWeight
            );

            try
            {
                // BrushConverter accepts strings such as "#FF0000" or "Red". A null result or a
                // parse exception falls back to white. Only MainText gets this color.
                var brush = (SolidColorBrush?)new BrushConverter().ConvertFromString(config.Color);
                if (brush != null)
                {
                    if (brush.CanFreeze) brush.Freeze();
                    MainText.Foreground = brush;
                }
                else
                {
                    MainText.Foreground = Brushes.White;
                }
            }
            catch
            {
                MainText.Foreground = Brushes.White;
            }

            // Sizes of 8 or below, including 0, fall back to 14: a size of 8 gives 14, and 9 gives
            // 9.
            double newFontSize = config.FontSize > 8 ? config.FontSize : 14;
            if (MainText.FontSize != newFontSize)
            {
                MainText.FontSize = newFontSize;
                Out1.FontSize = newFontSize;
                Out2.FontSize = newFontSize;
                Out3.FontSize = newFontSize;
                Out4.FontSize = newFontSize;
            }

            // A null or empty family means Segoe UI. Comparing against Source avoids building a
            // new FontFamily when the name is unchanged.
            string newFontFamilyStr = string.IsNullOrEmpty(config.FontFamily) ? "Segoe UI" : config.FontFamily;
            if (MainText.FontFamily?.Source != newFontFamilyStr)
            {
                var fam = new FontFamily(newFontFamilyStr);
                MainText.FontFamily = fam;
                Out1.FontFamily = fam;
                Out2.FontFamily = fam;
                Out3.FontFamily = fam;
                Out4.FontFamily = fam;
            }

            // Bold is the default for null or unrecognised names. Matching ignores case, and
            // "Heavy" is treated the same as "Black".
            System.Windows.FontWeight newWeight = System.Windows.FontWeights.Bold;
            if (string.Equals(config.FontWeight, "Normal", System.StringComparison.OrdinalIgnoreCase)) newWeight = System.Windows.FontWeights.Normal;
            else if (string.Equals(config.FontWeight, "SemiBold", System.StringComparison.OrdinalIgnoreCase)) newWeight = System.Windows.FontWeights.SemiBold;
            else if (string.Equals(config.FontWeight, "Black", System.StringComparison.OrdinalIgnoreCase) || string.Equals(config.FontWeight, "Heavy", System.StringComparison.OrdinalIgnoreCase)) newWeight = System.Windows.FontWeights.Black;

            if (MainText.FontWeight != newWeight)
            {
                MainText.FontWeight = newWeight;
                Out1.FontWeight = newWeight;
                Out2.FontWeight = newWeight;
                Out3.FontWeight = newWeight;
                Out4.FontWeight = newWeight;
            }

            // Any other ShadowStyle, including null, hides the copies and removes the effect.
            if (string.Equals(config.ShadowStyle, "Outline", System.StringComparison.OrdinalIgnoreCase))
            {
                Out1.Visibility = System.Windows.Visibility.Visible;
                Out2.Visibility = System.Windows.Visibility.Visible;
                Out3.Visibility = System.Windows.Visibility.Visible;
                Out4.Visibility = System.Windows.Visibility.Visible;
                MainText.Effect = s_outlineEffect;
            }
            else if (string.Equals(config.ShadowStyle, "Shadow", System.StringComparison.OrdinalIgnoreCase))
            {
                Out1.Visibility = System.Windows.Visibility.Collapsed;
                Out2.Visibility = System.Windows.Visibility.Collapsed;
                Out3.Visibility = System.Windows.Visibility.Collapsed;
                Out4.Visibility = System.Windows.Visibility.Collapsed;
                MainText.Effect = s_shadowEffect;
            }
            else
            {
                Out1.Visibility = System.Windows.Visibility.Collapsed;
                Out2.Visibility = System.Windows.Visibility.Collapsed;
                Out3.Visibility = System.Windows.Visibility.Collapsed;
                Out4.Visibility = System.Windows.Visibility.Collapsed;
                MainText.Effect = null;
            }
        }
    }
}
