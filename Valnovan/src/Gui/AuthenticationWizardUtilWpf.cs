using System;
using System.Windows;
using System.Windows.Threading;

using static ValnovanUtil;

namespace Valnovan.Gui
{
    /// <summary>
    /// The WPF window's part of <see cref="AuthenticationWizardUtil"/>: kept apart so that the WinForms window
    /// loads no WPF type.
    /// </summary>
    public class AuthenticationWizardUtilWpf : AuthenticationWizardUtil
    {
        private AuthenticationWizardWpf wizardWindowWpf;

        // Constructors
        public AuthenticationWizardUtilWpf(AuthenticationWizardWpf newWizardWindow)
        {
            wizardWindowWpf = newWizardWindow;

            // deal with closing of the window automatically
            wizardDataModel.transaction.PropertyChanged +=
                (sender, args) => wizardWindowWpf.Dispatcher.BeginInvoke(
                    (Action)delegate { CloseWindowOnDone(sender, args); });

            wizardWindowWpf.Loaded += wizardWindowWpf_Loaded;

            wizardDataModel.transaction.NonResultFailure +=
                (failureException) => wizardWindowWpf.Dispatcher.Invoke(
                    (Action)delegate { Transaction_NonResultFailure(failureException); });
            return;
        }

        // Event handlers
        private void wizardWindowWpf_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            OnWindowLoaded();
            return;
        }

        protected override void RegisterSessionNotification()
        {
            RemoteDesktop.WTSRegisterCurrentSessionNotification(wizardWindowWpf, WindowMessageHook);
            wizardDataModel.windowHandle = ValnovanUtil.Gui.GetWindowHandle(wizardWindowWpf);
        }

        protected override void CloseWindow()
        {
            wizardWindowWpf.Close();
        }

        protected override void ShowErrorMessageBox(string messageToDisplay, string captionToDisplay)
        {
            MessageBox.Show(wizardWindowWpf, messageToDisplay, captionToDisplay, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override void BeginHardCancel()
        {
            wizardWindowWpf.Dispatcher.BeginInvoke((Action)delegate { HardCancel(); });
        }

        protected override void CloseWindowForHardCancel()
        {
            wizardWindowWpf.Close();
            return;
        }

        protected override void StartCloseTimer()
        {
            /* Wait enough for the status to deliver (timer based instead of event based). The time depends on
            * if the wizard was cancelled or not.
            */
            DispatcherTimer timer = new DispatcherTimer();

            if (wizardDataModel.transaction.cancelled == false)
            {
                /* Wait to display the badge */
                timer.Interval = TimeSpan.FromMilliseconds(CloseDelay_Normal);
            }
            else
            {
                /* Close the wizard quickly */
                timer.Interval = TimeSpan.FromMilliseconds(CloseDelay_Cancelled);
            }

            timer.Tick += delegate (object source, EventArgs args)
            {
                HardCancel();
                timer.Stop();
            };

            timer.IsEnabled = true;
        }

        protected override AuthenticationDataModel wizardDataModel
        {
            get
            {
                return wizardWindowWpf.dataModel;
            }
        }
    }
}
