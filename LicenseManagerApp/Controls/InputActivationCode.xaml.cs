/*
 * A dialog that collects an activation code split over five text boxes, cleans each box as it is
 * edited and checks the joined code once every box is full. Each TextChanged handler strips spaces
 * and dashes, cuts its box to five characters and may move focus to the next box, then asks
 * checkActivationCodeAsync to try a lookup. When all five boxes hold exactly five characters, the
 * joined code is passed to a CMActivationCode together with ProxyUser. Its LoadChanged event
 * stores the result, updates the wait indicator and enables or disables OK. The isChecking flag
 * stops a second lookup from starting while one is pending.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;

// ReSharper disable LocalizableElement

namespace LicenseManager.Controls
{
    public partial class InputActivationCode
    {
        /// <summary>
        /// Credentials handed to CMActivationCode for the lookup; these stay null when the
        /// parameterless constructor is used.
        /// </summary>
        public NetworkCredential ProxyUser;

        /// <summary>
        /// Set when a lookup starts and cleared only in the LoadChanged handler once the code
        /// reports loaded; while it is set, checkActivationCodeAsync returns early.
        /// </summary>
        private bool isChecking;

        public InputActivationCode()
        {
            this.InitializeComponent();
            this.WaitCircle.State = WaitCircle.States.Pause;
            this.ProxyUser = null;
        }
        public InputActivationCode(NetworkCredential newProxyUser)
            :this()
        {
            this.ProxyUser = newProxyUser;
        }

        /// <summary>
        /// Holds the checked code after a valid result and is reset to null after an invalid one.
        /// </summary>
        internal Model.CMActivationCode ActivationCode { get; set; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing from the window frame leaves DialogResult unset, so it is forced to false
            // and the caller sees a cancel.
            if (this.DialogResult == null)
            {
                this.DialogResult = false;
            }
        }

        private async void TB1_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A pasted full code such as "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" is split on dashes, and
            // its groups are spread over TB1 to TB5. Groups after the fifth are dropped. Setting
            // TB2 to TB5 here fires their own handlers.
            if (this.TB1.Text.Length > 5)
            {
                var s = this.TB1.Text.Split('-');
                for (var i = 0; i < s.Length; i++)
                {
                    switch (i)
                    {
                        case 0: this.TB1.Text = s[0].Trim(); break;
                        case 1: this.TB2.Text = s[1].Trim(); break;
                        case 2: this.TB3.Text = s[2].Trim(); break;
                        case 3: this.TB4.Text = s[3].Trim(); break;
                        case 4: this.TB5.Text = s[4].Trim(); break;
                    }
                }
            }

            // If TB1 still has more than five characters, they are cut here.
            checkTextBox(this.TB1, this.TB2);
            await this.checkActivationCodeAsync();
        }
        private static void checkTextBox(System.Windows.Controls.TextBox currentTextBox, System.Windows.Controls.TextBox nextTextBox)
        {
            if (currentTextBox.Text.Contains(" "))
            {
                currentTextBox.Text = currentTextBox.Text.Replace(" ", string.Empty);
                currentTextBox.CaretIndex = currentTextBox.Text.Length;
            }
            // Returns right after removing dashes without cutting the text. Setting Text raises
            // TextChanged again, so the cleaned text is checked on that second pass.
            if (currentTextBox.Text.Contains("-"))
            {
                currentTextBox.Text = currentTextBox.Text.Replace("-", string.Empty);
                currentTextBox.CaretIndex = currentTextBox.Text.Length;
                return;
            }
            if (currentTextBox.Text.Length < 5) { return; }
            var caretIndex = currentTextBox.CaretIndex;
            // Keeps only the first five characters and puts the caret back where it was.
            currentTextBox.Text = currentTextBox.Text.Substring(0, 5);
            currentTextBox.CaretIndex = caretIndex;
            // Focus moves on only when the caret is at the end of the group, so an edit in the
            // middle of a full group stays in that box.
            if (currentTextBox.CaretIndex != currentTextBox.Text.Length) { return; }
            nextTextBox.Focus();
            nextTextBox.CaretIndex = nextTextBox.Text.Length;
        }
        private async void TB2_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            checkTextBox(TB2, TB3);
            await this.checkActivationCodeAsync();
        }
        private async void TB3_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            checkTextBox(TB3, TB4);
            await this.checkActivationCodeAsync();
        }
        private async void TB4_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            checkTextBox(TB4, TB5);
            await this.checkActivationCodeAsync();
        }
        private async void TB5_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TB5 passes itself as the next box, so a full fifth group leaves focus where it is.
            checkTextBox(this.TB5, this.TB5);
            await this.checkActivationCodeAsync();
        }

        private async System.Threading.Tasks.Task checkActivationCodeAsync()
        {
            var tb1Ok = this.TB1.Text.Length == 5;
            var tb2Ok = this.TB2.Text.Length == 5;
            var tb3Ok = this.TB3.Text.Length == 5;
            var tb4Ok = this.TB4.Text.Length == 5;
            var tb5Ok = this.TB5.Text.Length == 5;
            if (!tb1Ok || !tb2Ok || !tb3Ok || !tb4Ok || !tb5Ok || this.isChecking) { return; }

            this.isChecking = true;
            this.WaitCircle.State = WaitCircle.States.Working;
            // For example, the groups are joined as "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE".
            var code = string.Format("{0}-{1}-{2}-{3}-{4}", this.TB1.Text, this.TB2.Text, this.TB3.Text, this.TB4.Text, this.TB5.Text);
            var actCode = new Model.CMActivationCode(code, false, this.ProxyUser);
            actCode.LoadChanged += (s, e) =>
            {
                // Notices that come while IsLoaded is false are ignored, so isChecking stays set
                // and the indicator stays on Working.
                if (!actCode.IsLoaded) { return; }
                if (actCode.IsValid)
                {
                    this.ActivationCode = actCode;
                    this.WaitCircle.State = WaitCircle.States.ResultOK;
                    this.B_OK.IsEnabled = true;
                }
                else
                {
                    this.ActivationCode = null;
                    this.WaitCircle.State = WaitCircle.States.ResultNotOK;
                    this.B_OK.IsEnabled = false;
                }
                this.isChecking = false;
            };
            // The result comes through the LoadChanged handler above, not from this awaited call.
            await actCode.LoadActivationCodeAsync(null, null);
        }
    }
}
