/*
 * Defines a toggle button that shows a hand cursor, keeps its checked state fixed when clicked,
 * and holds two image properties, one for the normal and one for the checked look. It only stores
 * these images and draws nothing itself, so a style or template has to use them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media.Animation;

using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace VideoConverter.Controls
{
    public class ListToggleButton : ToggleButton 
    {
        public ListToggleButton() {
            this.Cursor = System.Windows.Input.Cursors.Hand;
        }

        #region dependency properties

        /// <summary>
        /// Both properties default to null and register no change callback, so setting them only
        /// stores the value; CheckedIconProperty is declared the same way.
        /// </summary>
        public static readonly DependencyProperty NormalIconProperty = DependencyProperty.Register("NormalIcon", typeof(ImageSource), typeof(ListToggleButton), new PropertyMetadata(null, null));
        public static readonly DependencyProperty CheckedIconProperty = DependencyProperty.Register("CheckedIcon", typeof(ImageSource), typeof(ListToggleButton), new PropertyMetadata(null, null));

        #endregion


        /// <summary>
        /// An empty OnToggle stops a click from flipping IsChecked, while Click is still raised.
        /// The checked state has to be set from outside, for example by a binding or by code.
        /// </summary>
        protected override void OnToggle() { }



        #region attached and inherited properties

        [Description("Gets or sets the normal icon of the button.")]
        [Category("Layout")]
        public ImageSource NormalIcon
        {
            // Returns null until a value has been set, because of the registered default.
            get { return (ImageSource)GetValue(NormalIconProperty); }
            set { SetValue(NormalIconProperty, value); }
        }

        [Description("Gets or sets the checked icon of the button.")]
        [Category("Layout")]
        public ImageSource CheckedIcon
        {
            get { return (ImageSource)GetValue(CheckedIconProperty); }
            set { SetValue(CheckedIconProperty, value); }
        }


        #endregion
    }
}
