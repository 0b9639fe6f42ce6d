/*
 * A user control that turns a check state into text content: Working shows "...", ResultOK shows
 * "OK", ResultNotOK shows "X", and Pause clears the content.
 */
namespace LicenseManager.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Shows the state of a check: nothing, working, OK or not OK.
    /// </summary>
    public class WaitCircle : UserControl
    {
        public enum States
        {
            Pause,
            Working,
            ResultOK,
            ResultNotOK
        }

        private States state;

        public States State
        {
            get { return state; }
            set
            {
                state = value;
                switch (value)
                {
                    case States.Working: Content = "..."; break;
                    case States.ResultOK: Content = "OK"; break;
                    case States.ResultNotOK: Content = "X"; break;
                    // Pause, and any value cast from outside the enum, leave the control with no
                    // content.
                    default: Content = null; break;
                }
            }
        }
    }
}
