using AuthenticationManager;
using Core;
using Parser.Tasks;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GUI.Messages
{
  public partial class SetCredentialForm : Window
  {
    /// <summary>
    /// Asks for a source's login, runs it on a worker thread, and on close reports the outcome to
    /// CoreManager and runs afterAuthenticate.
    /// </summary>
    private Task task;
    private AuthenticatorBase authenticator;
    private Button activeLoginButton;
    private Button activeTryAgainButton;
    private string source;
    private TasksManager tasksManager;
    private Action afterAuthenticate;
    private bool isChrome = true;
    private string userName;
    private string password;
    private string pin;
    private bool saveCredential;
    private bool loggedIn;
    private LoginResult loginResult;

    public bool LoggedIn => this.loggedIn;

    public SetCredentialForm(Task task, AuthenticationNeededEventArgs e, TasksManager tasksManager, Action AfterAuthenticate)
    {
      this.loginResult = e.LoginResult;
      this.tasksManager = tasksManager;
      this.authenticator = e.Authenticator;
      this.isChrome = this.authenticator is GoogleChromeAuthenticator;
      this.task = task;
      this.source = e.Source;
      this.afterAuthenticate = AfterAuthenticate;
      // Only subscribed when there is a task. The handler queues that task and closes the window.
      if (this.task != null)
        e.Authenticator.OnLoggingIn += new EventHandler(authenticator_OnLoggingIn);
      InitializeComponent();
      LanguageManager.Instance.SetLanguage(this.Resources);
      // Only YouTube has its own login and try-again buttons. Every other source uses LoginButton
      // and TryAgainButton and the same title colour.
      if (this.source == "YouTube")
      {
        this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/youtube.png", UriKind.Relative));
        this.activeLoginButton = this.LoginYouTubeButton;
        this.activeTryAgainButton = this.TryAgainYouTubeButton;
      }
      else if (this.source == "Facebook")
      {
        this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/facebook.png", UriKind.Relative));
        this.activeLoginButton = this.LoginButton;
        this.activeTryAgainButton = this.TryAgainButton;
        this.LoginButton.Visibility = Visibility.Visible;
        BrushConverter brushConverter = new BrushConverter();
        this.TitleLabel.Foreground = (Brush) brushConverter.ConvertFrom("#FF3B5997");
      }
      else
      {
        // A source not listed below still gets the facebook image.
        if (this.source == "Niconico")
          this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/niconico.png", UriKind.Relative));
        else if (this.source == "Vimeo")
          this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/vimeo.png", UriKind.Relative));
        else if (this.source == "Instagram")
          this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/instagram.png", UriKind.Relative));
        else if (this.source == "VK")
          this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/vk.png", UriKind.Relative));
        else if (this.source == "TikTok")
          this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/tiktok.png", UriKind.Relative));
        else
          this.SourceImage.Source = new BitmapImage(new Uri("/GUI;component/Images/Screens/Credential/facebook.png", UriKind.Relative));
        this.activeLoginButton = this.LoginButton;
        this.activeTryAgainButton = this.TryAgainButton;
        this.LoginButton.Visibility = Visibility.Visible;
        BrushConverter brushConverter = new BrushConverter();
        this.TitleLabel.Foreground = (Brush) brushConverter.ConvertFrom("#FF3B5997");
      }
      // In password mode StartLogin takes the task's URL as the user name, so this mode needs a
      // non-null task.
      if (this.authenticator.PasswordMode())
      {
        this.RememberCheckBox.Visibility = Visibility.Hidden;
        this.RememberCheckBox.IsChecked = false;
        this.UserNameLabel.Content = "Video";
        this.UserNameTextBox.Visibility = Visibility.Hidden;
      }
      // "XXX" in the resource text stands for the source name.
      this.ExplanationTextBlock.Text = this.FindResource("Requries_Chrome_Explanation").ToString().Replace("XXX", this.source);
      if (e.Reason == AuthenticationNeededReason.ForceAuthenticate)
      {
        if (this.isChrome)
          this.TitleLabel.Content = this.FindResource("Access_chrome").ToString();
        else
          this.TitleLabel.Content = this.FindResource("Please_enter_your").ToString() + " " + this.source.ToLower() + " " + this.FindResource("credential").ToString();
        this.activeLoginButton.Content = this.FindResource("Add").ToString();
        this.RememberCheckBox.Visibility = Visibility.Hidden;
      }
      else if (e.Reason == AuthenticationNeededReason.AskForAuthenticate)
      {
        if (this.isChrome)
          this.TitleLabel.Content = this.FindResource("Access_chrome").ToString();
        else
          this.TitleLabel.Content = this.FindResource("Please_enter_your").ToString() + " " + this.source.ToLower() + " " + this.FindResource("credential").ToString();
        this.UserNameTextBox.Text = CredentialManager.Instance.GetCredential(e.Source).Key;
        this.PasswordTextBox.Password = CredentialManager.Instance.GetCredential(e.Source).Value;
        this.activeLoginButton.Content = this.FindResource("Save").ToString();
        this.RememberCheckBox.Visibility = Visibility.Hidden;
      }
      else if (e.Reason == AuthenticationNeededReason.MustLogin)
      {
        this.TitleLabel.Content = this.FindResource("Access_chrome").ToString();
        this.ExplanationTextBlock.Text = this.FindResource("Requries_Chrome_Explanation2").ToString();
      }
      this.activeLoginButton.Visibility = Visibility.Visible;
      // Widens the window for long label text. With 16 characters the scale is ((16 - 8) / 2 + 10)
      // / 10 = 1.4; with 11 it is 1.15.
      if (this.UserNameLabel.Content.ToString().Length > 10)
      {
        double widthScale = ((this.UserNameLabel.Content.ToString().Length - 8.0) / 2.0 + 10.0) / 10.0;
        this.Width *= widthScale;
        this.MainGrid.Width *= widthScale;
        this.TitleBar.Width *= widthScale;
      }
      // Resuming a login that asked for confirmation: refill the earlier credentials and ask for
      // the PIN that StartLogin then reads.
      if (e.LoginResult.Result == LoginStatus.Confirmation)
      {
        this.UserNameTextBox.Text = e.UserName;
        this.PasswordTextBox.Password = e.Password;
        this.ShowPinInput();
      }
      // Everything below applies to Chrome only. It runs last, so it overrides the title, button
      // text and layout set above.
      if (!this.isChrome)
        return;
      this.TitleLabel.Content = this.FindResource("Access_chrome").ToString();
      this.UserNameLabel.Visibility = Visibility.Hidden;
      this.UserNameTextBox.Visibility = Visibility.Hidden;
      this.PasswordLabel.Visibility = Visibility.Hidden;
      this.PasswordTextBox.Visibility = Visibility.Hidden;
      this.ExplanationTextBlock.Visibility = Visibility.Visible;
      this.RememberCheckBox.Visibility = Visibility.Hidden;
      this.MainGrid.Width += 100.0;
      this.MainGrid.Height += 50.0;
      this.Height += 50.0;
      this.Width += 100.0;
      this.TitleRow.Height = new GridLength(37.0);
      this.HeaderRow.Height = new GridLength(37.0);
      this.ButtonRow.Height = new GridLength(45.0);
      this.LeftColumn.Width = new GridLength(30.0);
      this.ContentTopRow.Height = new GridLength(41.0);
      this.activeLoginButton.Content = this.FindResource("Allow_access").ToString();
      this.activeLoginButton.Width = 150.0;
      this.ErrorTextBlock.Margin = new Thickness(75.0, 23.0, 0.0, 0.0);
      this.ErrorTextBlock.Height = 67.0;
      this.activeLoginButton.Tag = this.LoginButton.Tag;
      this.activeLoginButton.SetValue(Grid.ColumnProperty, 3);
      this.activeLoginButton.SetValue(Grid.ColumnSpanProperty, 3);
      this.activeTryAgainButton.SetValue(Grid.ColumnProperty, 3);
      this.activeTryAgainButton.SetValue(Grid.ColumnSpanProperty, 3);
      this.activeTryAgainButton.Width = 150.0;
    }

    /// <summary>
    /// Removes itself first so it runs at most once. CloseWindow is used because this may be raised
    /// off the UI thread.
    /// </summary>
    private void authenticator_OnLoggingIn(object sender, EventArgs e)
    {
      this.authenticator.OnLoggingIn -= new EventHandler(this.authenticator_OnLoggingIn);
      this.loggedIn = true;
      if (this.task == null)
        return;
      this.tasksManager.AddTaskToQueue(this.task);
      this.CloseWindow();
    }

    /// <summary>
    /// Leaves authenticator, source and task unset, so none of the login or closing logic can work
    /// on an instance built this way.
    /// </summary>
    public SetCredentialForm() => this.InitializeComponent();

    private void StartLogin()
    {
      // If the authenticator raised OnLoggingIn during this login, the handler would queue the
      // task a second time. Removing it first leaves LoginThread as the only path.
      this.authenticator.OnLoggingIn -= new EventHandler(this.authenticator_OnLoggingIn);
      // Stays disabled until a result handler re-enables it or the window closes on success.
      this.IsEnabled = false;
      this.PasswordTextBox.IsEnabled = true;
      this.UserNameTextBox.IsEnabled = true;
      this.PinLabel.Visibility = Visibility.Hidden;
      this.PinTextBox.Visibility = Visibility.Hidden;
      // Control values are copied into fields here on the UI thread because LoginThread runs on
      // another thread and must not read controls.
      if (this.authenticator.PasswordMode())
        this.userName = this.task.ParseResult.Url;
      else if (this.isChrome)
        this.userName = "Google Chrome";
      else
        this.userName = this.UserNameTextBox.Text;
      if (this.isChrome)
        this.password = "Google Chrome";
      else
        this.password = this.PasswordTextBox.Password;
      // An indeterminate check box counts as not ticked.
      this.saveCredential = this.RememberCheckBox.IsChecked.GetValueOrDefault();
      if (this.loginResult.Result == LoginStatus.Confirmation)
        this.pin = this.PinTextBox.Text;
      // A default Thread is a foreground thread, so the process stays alive until Login returns.
      new System.Threading.Thread(new System.Threading.ThreadStart(this.LoginThread)).Start();
    }

    private void LoginThread()
    {
      // A confirmation step continues the previous attempt with its continuation, post parameters
      // and the PIN. Otherwise a fresh login starts.
      if (this.loginResult.Result == LoginStatus.Confirmation)
        this.loginResult = this.authenticator.Login(this.userName, this.password, this.loginResult.Continuation, this.loginResult.PostParams, this.pin);
      else
        this.loginResult = this.authenticator.Login(this.userName, this.password, null, null, null);
      // Credentials are stored only after a successful login, and only if "remember" was ticked.
      if (this.loginResult.Result == LoginStatus.Success)
      {
        if (this.saveCredential)
          CredentialManager.Instance.AddCredential(this.userName, this.password, this.source);
        this.loggedIn = true;
        if (this.task != null)
          this.tasksManager.AddTaskToQueue(this.task);
        this.CloseWindow();
      }
      else if (this.loginResult.Result == LoginStatus.GoogleAuthenticatorNeeded)
        this.OnChromeMustClose();
      else if (this.loginResult.Result == LoginStatus.Confirmation)
      {
        this.OnConfirmationNeeded();
      }
      else
        this.ShowLoginFailed();
    }

    private void OnChromeMustClose()
    {
      // Called from the worker thread. Invoke runs the UI change on the dispatcher thread and
      // waits for it.
      if (!this.Dispatcher.CheckAccess())
        this.Dispatcher.Invoke(new SetCredentialForm.EmptyDelegate(this.ShowCloseChromeMessage));
      else
        this.ShowCloseChromeMessage();
    }

    private void ShowCloseChromeMessage()
    {
      this.IsEnabled = true;
      this.TitleLabel.Content = this.FindResource("close_chrome_title").ToString();
      this.ExplanationTextBlock.Text = this.FindResource("close_chrome_content").ToString();
      this.activeLoginButton.Content = this.FindResource("Try_again").ToString();
    }

    private void OnConfirmationNeeded()
    {
      // Re-enters itself on the UI thread, where CheckAccess then passes.
      if (!this.Dispatcher.CheckAccess())
        this.Dispatcher.Invoke(new SetCredentialForm.EmptyDelegate(this.OnConfirmationNeeded));
      else
        this.ShowPinInput();
    }

    /// <summary>
    /// Locks user name and password so the PIN is entered for the same credentials. Also called
    /// directly from the constructor on the UI thread.
    /// </summary>
    private void ShowPinInput()
    {
      this.IsEnabled = true;
      this.PasswordTextBox.IsEnabled = false;
      this.UserNameTextBox.IsEnabled = false;
      this.PinTextBox.Text = "";
      this.PinLabel.Visibility = Visibility.Visible;
      this.PinTextBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Swaps the inputs for the error text and the try-again button. buttonTryAgainYouTube_Click
    /// swaps them back.
    /// </summary>
    private void ShowLoginFailed()
    {
      if (!this.Dispatcher.CheckAccess())
        this.Dispatcher.Invoke(new SetCredentialForm.EmptyDelegate(this.ShowLoginFailed));
      else
      {
        this.IsEnabled = true;
        this.PasswordTextBox.Password = "";
        this.RememberCheckBox.Visibility = Visibility.Hidden;
        this.UserNameTextBox.Visibility = Visibility.Hidden;
        this.UserNameLabel.Visibility = Visibility.Hidden;
        this.PasswordLabel.Visibility = Visibility.Hidden;
        this.PasswordTextBox.Visibility = Visibility.Hidden;
        this.activeLoginButton.Visibility = Visibility.Hidden;
        this.ExplanationTextBlock.Visibility = Visibility.Hidden;
        this.activeTryAgainButton.Visibility = Visibility.Visible;
        this.ErrorTextBlock.Text = !this.isChrome ? this.FindResource("Cant_login_to").ToString() + " " + this.source + Environment.NewLine + this.FindResource("Incorrect_username_or_password").ToString() : this.FindResource("Cant_read_chorome").ToString() + Environment.NewLine + this.FindResource("chrome_make_sure").ToString().Replace("XXX", this.source);
        this.ErrorTextBlock.Visibility = Visibility.Visible;
      }
    }

    private void CloseWindow()
    {
      if (!this.Dispatcher.CheckAccess())
        this.Dispatcher.Invoke(new SetCredentialForm.EmptyDelegate(this.CloseWindow));
      else
        this.Close();
    }

    private void PasswordTextBox_KeyDown_1(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
        return;
      this.StartLogin();
    }

    private void PinTextBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
        return;
      this.StartLogin();
    }

    private void button1_Click(object sender, RoutedEventArgs e) => this.StartLogin();

    /// <summary>
    /// Restores the input view after a failure. "Remember" is offered only with a task and outside
    /// password mode.
    /// </summary>
    private void buttonTryAgainYouTube_Click(object sender, RoutedEventArgs e)
    {
      if (this.isChrome)
      {
        this.ExplanationTextBlock.Visibility = Visibility.Visible;
        this.RememberCheckBox.Visibility = Visibility.Hidden;
      }
      else
      {
        if (this.task != null && !this.authenticator.PasswordMode())
          this.RememberCheckBox.Visibility = Visibility.Visible;
        if (!this.authenticator.PasswordMode())
          this.UserNameTextBox.Visibility = Visibility.Visible;
        this.UserNameLabel.Visibility = Visibility.Visible;
        this.PasswordLabel.Visibility = Visibility.Visible;
        this.PasswordTextBox.Visibility = Visibility.Visible;
      }
      this.activeLoginButton.Visibility = Visibility.Visible;
      this.activeTryAgainButton.Visibility = Visibility.Hidden;
      this.ErrorTextBlock.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Every close reports to CoreManager. Without a task the report uses UseCase.Subscription.
    /// afterAuthenticate runs whether or not login succeeded.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (this.task != null)
      {
        // Detached so a later OnLoggingIn cannot queue the task from a closed window.
        this.authenticator.OnLoggingIn -= new EventHandler(this.authenticator_OnLoggingIn);
        if (!this.loggedIn)
        {
          // Closing without a successful login stops the waiting task.
          this.task.Stop(TaskErrors.NoGoogleAccess);
          CoreManager.Instance.AddAuth(this.source, UseCase.Login, true, false);
        }
        else
          CoreManager.Instance.AddAuth(this.source, UseCase.Login, false, this.saveCredential);
      }
      else
        CoreManager.Instance.AddAuth(this.source, UseCase.Subscription, !this.loggedIn, true);
      this.afterAuthenticate?.Invoke();
    }

    /// <summary>
    /// Parameterless delegate passed to Dispatcher.Invoke.
    /// </summary>
    public delegate void EmptyDelegate();
  }
}
