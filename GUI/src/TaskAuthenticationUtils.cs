/*
 * Moves an authentication prompt for a task onto the UI thread. ShowAuthenticationWindow can be
 * called from any thread; off the UI thread it calls itself again, synchronously, through the
 * control's Dispatcher. On the UI thread in limited mode, it stops the task with a Private error,
 * shows an error and calls retryAction. Otherwise it opens a non-modal SetCredentialForm and hands
 * it the task, args, manager and retryAction.
 */
using GUI.Messages;
using Parser.Tasks;
using System;
using System.Windows.Controls;


namespace GUI
{
    public class TaskAuthenticationUtils
    {
        private static object lockObject = new object();

        /// <summary>
        /// Matches the signature of ShowAuthenticationWindow, so that method can be passed as a
        /// delegate to the Dispatcher.
        /// </summary>
        internal delegate void AuthenticateWindowEventHandler(
            Control control,
            Task task,
            TasksManager manager,
            AuthenticationNeededEventArgs args,
            Action retryAction);

        /// <summary>
        /// Shows the authentication window.
        /// </summary>
        /// <param name="control">The control whose dispatcher is used.</param>
        /// <param name="task">The task that needs authentication.</param>
        /// <param name="args">Authentication needed event args.</param>
        /// <param name="manager">The task manager.</param>
        /// <param name="retryAction"> The action performed on ok.</param>
        internal static void ShowAuthenticationWindow(
            Control control,
            Task task,
            TasksManager manager,
            AuthenticationNeededEventArgs args,
            Action retryAction)
        {

            if (!control.Dispatcher.CheckAccess())
            {
                AuthenticateWindowEventHandler auth = ShowAuthenticationWindow;
                // Synchronous: the calling thread waits until the UI thread has run the method,
                // which means until the form is shown, not until it closes.
                CallDelegate(control, auth, true,control, task, manager, args, retryAction);
            }
            else
            {

                if (Configuration.GlobalConfiguration.Instance.Limited)
                {
                    task.Stop(Parser.Tasks.TaskErrors.Private);
                    ((MainWindow)MainWindow.win).ShowError(Messages.Messages.Private);
                    // retryAction still runs after the task has been stopped.
                    retryAction();
                    return;
                }
                
                SetCredentialForm setCredentialForm = new SetCredentialForm(task, args, manager,retryAction);
                setCredentialForm.Show();
            }
        }
        /// <summary>
        /// Invoke returns the delegate's result, while BeginInvoke returns the queued operation. An
        /// InvalidOperationException from the dispatcher is swallowed and null is returned, so the
        /// prompt is skipped without any notice.
        /// </summary>
        private static object CallDelegate(Control control, Delegate dele, bool sync, params object[] args)
        {
            try
            {
                if (sync)
                    return control.Dispatcher.Invoke(dele, args);
                else
                    return control.Dispatcher.BeginInvoke(dele, args);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

    }
}
